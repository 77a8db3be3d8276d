#!/usr/bin/env bash
# Runs the built Setup.exe as a user does: the unattended mode, the window under Xvfb, the
# folder rules, and builds from test payloads for hash and path checks. Last line: N passed, N failed.
set -u
top=$(cd "$(dirname "$0")/.." && pwd)
tmp=$(mktemp -d); trap 'rm -rf "$tmp"' EXIT
cd "$tmp"
build(){ dotnet build "$top/src/Setup.csproj" -c Release -nologo -v q "$@" >"$tmp/build.log" || { cat "$tmp/build.log"; exit 1; }; }
build
exe=$top/src/bin/Release/net48/Setup.exe
passed=0; failed=0
check(){ if "$2"; then passed=$((passed+1)); echo "ok: $1"; else failed=$((failed+1)); echo "FAILED: $1"; fi; }

# Expects `--test $2` of exe $1 to exit 1 with $3 in installer-test-error.txt beside the exe.
refused(){
    rm -f "$(dirname "$1")/installer-test-error.txt"
    mono "$1" --test "$2" && return 1
    grep -q "$3" "$(dirname "$1")/installer-test-error.txt"
}
# Builds a Setup.exe from a payload of logo.ico whose manifest has the line "$1  $2".
payload_exe(){
    mkdir -p "$tmp/$3/payload"; cp "$top/payload/logo.ico" "$tmp/$3/payload/"
    printf '%s  %s\n' "$1" "$2" > "$tmp/$3/payload/package.sha256"
    build -p:PayloadDir="$tmp/$3/payload" -p:IntermediateOutputPath="$tmp/$3/obj/" -o "$tmp/$3/out"
}

unattended(){
    mono "$exe" --test "$tmp/a/dir" && grep -q '^PASS' "$tmp/a/dir/installer-test.txt" || return 1
    (cd "$tmp/a/dir" && sha256sum --quiet -c "$top/payload/package.sha256") || return 1
    # installed-files.sha256 is written as UTF-8 with a byte order mark.
    diff <(sed '1s/^\xEF\xBB\xBF//' "$tmp/a/dir/installed-files.sha256") "$top/payload/package.sha256" || return 1
    rm "$tmp/a/dir/installer-test.txt"; mono "$exe" --test "$tmp/a/dir" && [ -f "$tmp/a/dir/installer-test.txt" ]
}
window(){
    mkdir "$tmp/home"
    HOME="$tmp/home" timeout 120 xvfb-run -a bash -c '
        mono "$1" & pid=$!
        wid=$(timeout 60 xdotool search --sync --onlyvisible --name "Installer Infinity SMP" | head -1)
        xdotool mousemove --window "$wid" 528 350 click 1
        done=$HOME/.local/share/Programs/InfinityLauncher/installed-files.sha256
        for i in $(seq 60); do [ -f "$done" ] && break; sleep 1; done
        kill $pid
        [ -f "$done" ]' _ "$exe"
}
folder_rules(){
    mkdir -p "$tmp/full"; touch "$tmp/full/other.txt"
    refused "$exe" "$tmp/full" "contient déjà des fichiers" && refused "$exe" /x "Choisis un sous-dossier"
}
corrupt_file(){
    payload_exe "$(printf '0%.0s' {1..64})" logo.ico bad
    refused "$tmp/bad/out/Setup.exe" "$tmp/bad/dir" "Fichier corrompu" && ! ls "$tmp/bad/dir/logo.ico"* 2>/dev/null
}
path_out(){
    payload_exe "$(sha256sum < "$top/payload/logo.ico" | cut -c1-64)" ../x climb
    refused "$tmp/climb/out/Setup.exe" "$tmp/climb/dir" "Chemin hors du dossier" && [ ! -e "$tmp/climb/x" ]
}

check "unattended install, then again into the same folder" unattended
check "window: Installer copies the payload into the default folder" window
check "folder rules: non-empty folder without marker, too short a path" folder_rules
check "a file whose manifest hash is wrong" corrupt_file
check "a manifest path out of the folder" path_out
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
