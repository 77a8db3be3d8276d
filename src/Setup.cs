/*
 * A per-user Windows installer that unpacks a zip embedded in its own executable into a chosen
 * folder, checking each file against a SHA-256 manifest. The form collects the folder and shortcut
 * choice, then runs Install on a worker thread, which reports progress back to the form. Install
 * relies on SafePath and the reparse-point checks to keep every write inside the target folder.
 * Hash produces the digests compared with the manifest. With registration on, Shortcut writes
 * Start menu and desktop links, and an uninstall entry is added under the current user's registry
 * hive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

public static class Setup {
    /// <summary>
    /// Under HKEY_CURRENT_USER, so writing the uninstall entry needs no administrator rights.
    /// </summary>
    private const string RegPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\InfinitySMPLauncher";
    /// <summary>
    /// Written into the install folder so a later run accepts that folder even when it is no longer
    /// empty.
    /// </summary>
    private const string Marker = ".infinity-launcher-install";
    private static Form form;
    private static TextBox folder;
    private static Label status;
    private static ProgressBar progress;
    private static Button install;
    private static CheckBox desktop;
    /// <summary>
    /// True while an install runs; the FormClosing handler reads it to refuse closing the window.
    /// </summary>
    private static bool busy;

    [STAThread]
    public static int Main(string[] args) {
        // Headless test mode, for example "--test C:\tmp\x". It installs without shortcuts or
        // registry entries and returns exit code 0 or 1. A success file goes into the target
        // folder; an error file goes next to the executable.
        if (args.Length == 2 && args[0] == "--test") {
            try {
                Install(args[1], false, false, delegate(int n,int t,string s){});
                File.WriteAllText(Path.Combine(args[1], "installer-test.txt"), "PASS: installation and SHA256 verification completed");
                return 0;
            } catch(Exception ex) {
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),"installer-test-error.txt"), ex.ToString());
                return 1;
            }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        form = new Form{Text="Installer Infinity SMP", Width=660, Height=430, StartPosition=FormStartPosition.CenterScreen, FormBorderStyle=FormBorderStyle.FixedDialog, MaximizeBox=false, BackColor=Color.FromArgb(18,20,31), ForeColor=Color.White};
        form.Icon=Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        var title=new Label{Text="INFINITY SMP", Left=30,Top=25,Width=560,Height=40,Font=new Font("Segoe UI",24,FontStyle.Bold)};
        var subtitle=new Label{Text="Minecraft 1.21.1 · Create Aeronautics · Combat", Left=32,Top=76,Width=560,Height=30};
        var details=new Label{Text="Le launcher et les mods sont inclus.\nMinecraft sera préparé au premier lancement.", Left=32,Top=113,Width=560,Height=45};
        folder=new TextBox{Left=32,Top=177,Width=455,Text=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","InfinityLauncher")};
        var browse=new Button{Left=500,Top=175,Width=115,Height=28,Text="Parcourir…"}; browse.Click+=delegate{using(var d=new FolderBrowserDialog()){d.Description="Choisir le dossier du launcher";d.SelectedPath=folder.Text;if(d.ShowDialog(form)==DialogResult.OK)folder.Text=d.SelectedPath;}};
        desktop=new CheckBox{Left=32,Top=218,Width=550,Text="Créer un raccourci sur le Bureau",Checked=true};
        progress=new ProgressBar{Left=32,Top=258,Width=582,Height=20}; status=new Label{Left=32,Top=288,Width=582,Height=35,Text="Prêt à installer. Aucun droit administrateur nécessaire."};
        install=new Button{Left=442,Top=332,Width=172,Height=36,Text="Installer",BackColor=Color.FromArgb(154,45,174),ForeColor=Color.White,FlatStyle=FlatStyle.Flat};
        install.Click+=async delegate{
            // After a successful install the same button is relabelled and then just closes the
            // form.
            if(install.Text=="Terminer"){form.Close();return;}
            busy=true; install.Enabled=false; folder.Enabled=false; browse.Enabled=false; desktop.Enabled=false;
            // Both values are read here on the UI thread, because Install runs on the thread pool.
            var path=folder.Text; var shortcut=desktop.Checked;
            try{
                // BeginInvoke moves each progress update onto the UI thread. The long multiply
                // avoids overflow, and t == 0 gives 0. For example, n=3 and t=8 gives 300/8 = 37.
                await Task.Run(delegate{Install(path,shortcut,true,delegate(int n,int t,string s){form.BeginInvoke((Action)delegate{progress.Value=t==0?0:(int)(n*100L/t);status.Text=s;});});});
                status.Text="Installation terminée. Lance Infinity SMP depuis le menu Démarrer.";install.Text="Terminer";
            }catch(Exception ex){
                // Only a failure re-enables the inputs. The finally block re-enables the button as
                // well, so the user can retry.
                MessageBox.Show(form,ex.Message,"Installation interrompue",MessageBoxButtons.OK,MessageBoxIcon.Error);status.Text="Installation interrompue. Tu peux réessayer.";folder.Enabled=true;browse.Enabled=true;desktop.Enabled=true;
            }finally{busy=false;install.Enabled=true;}
        };
        form.FormClosing+=delegate(object sender,FormClosingEventArgs e){if(busy){e.Cancel=true;MessageBox.Show(form,"L’installation est en cours. Attends la fin de la copie.");}};
        form.Controls.AddRange(new Control[]{title,subtitle,details,folder,browse,desktop,progress,status,install});
        Application.Run(form); return 0;
    }

    /// <summary>
    /// Turns a manifest path into a full path under root. Rooted paths and paths containing a colon
    /// are rejected. After GetFullPath resolves "..", the result must start with root plus a
    /// separator. With root C:\A\L, "../x" becomes C:\A\x and is rejected, and "." is rejected
    /// because it resolves to root itself.
    /// </summary>
    private static string SafePath(string root, string relative) {
        if(Path.IsPathRooted(relative)||relative.Contains(":")) throw new IOException("Chemin de fichier invalide.");
        string full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
        if(!full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new IOException("Chemin hors du dossier d’installation.");
        return full;
    }
    /// <summary>
    /// Returns the digest as 64 lowercase hex characters with no dashes. It hashes from the
    /// stream's current position.
    /// </summary>
    private static string Hash(Stream stream){
        using(SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
    }
    private static void Install(string requested,bool desktopShortcut,bool register,Action<int,int,string> report){
        // The trailing separator is trimmed so root has one canonical form for the prefix and
        // equality checks below.
        string root=Path.GetFullPath(requested).TrimEnd(Path.DirectorySeparatorChar);
        // Drive roots are rejected: "C:\" trims to "C:", which matches its own trimmed path root.
        // Any path under six characters is also refused.
        if(root.Length<6||root.Equals(Path.GetPathRoot(root).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase)) throw new IOException("Choisis un sous-dossier dédié au launcher.");
        // A non-empty folder is accepted only if it carries the marker from an earlier run.
        if(Directory.Exists(root)&&Directory.EnumerateFileSystemEntries(root).Any()&&!File.Exists(Path.Combine(root,Marker))) throw new IOException("Ce dossier contient déjà des fichiers. Choisis un dossier vide dédié à Infinity SMP.");
        Directory.CreateDirectory(root);
        if((File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0) throw new IOException("Choisis un dossier local standard.");
        // The marker is written before extraction. A failed, partly filled folder can then be
        // retried.
        File.WriteAllText(Path.Combine(root,Marker),"Infinity SMP Launcher 1.4.0");
        var hashes=new List<string>();
        using(Stream raw=Assembly.GetExecutingAssembly().GetManifestResourceStream("Payload"))
        using(var zip=new ZipArchive(raw,ZipArchiveMode.Read)){
            var manifestEntry=zip.GetEntry("package.sha256"); if(manifestEntry==null) throw new IOException("Archive incomplète.");
            var manifest=new Dictionary<string,string>(StringComparer.Ordinal);
            // Each line is 64 hex characters, two separator characters, then the path from
            // character 66 on. Lines of 66 characters or fewer are skipped. A repeated path makes
            // Add throw, which aborts the install.
            using(var r=new StreamReader(manifestEntry.Open())){string line;while((line=r.ReadLine())!=null)if(line.Length>66)manifest.Add(line.Substring(66),line.Substring(0,64));}
            int count=0;
            // Only entries listed in the manifest are extracted; any other zip entries are
            // ignored.
            foreach(var item in manifest){
                string path=SafePath(root,item.Key); var entry=zip.GetEntry(item.Key); if(entry==null)throw new IOException("Fichier manquant : "+item.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Walks up from the file's folder to root, refusing any junction or symlink on the
                // way, and stops once root is checked.
                for(var parent=Path.GetDirectoryName(path);parent.Length>=root.Length;parent=Path.GetDirectoryName(parent)){if((File.GetAttributes(parent)&FileAttributes.ReparsePoint)!=0)throw new IOException("Lien de dossier non autorisé.");if(parent.Equals(root,StringComparison.OrdinalIgnoreCase))break;}
                // The entry goes to a side file first, so a corrupt copy never replaces the
                // target.
                string tmp=path+".installing";
                using(Stream input=entry.Open())using(var fs=new FileStream(tmp,FileMode.Create,FileAccess.Write))input.CopyTo(fs);
                // Hash returns lowercase hex, so manifest hashes must also be lowercase or they
                // never match.
                // The hash is taken and the file closed before a mismatch deletes it, as an open
                // file can't be deleted on Windows.
                string actual; using(var verify=File.OpenRead(tmp)) actual=Hash(verify);
                if(actual!=item.Value){File.Delete(tmp);throw new IOException("Fichier corrompu : "+item.Key);}
                // An existing target must not be a link. It is deleted first because File.Move
                // fails when the destination exists.
                if(File.Exists(path)){if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Lien de fichier non autorisé.");File.Delete(path);}
                File.Move(tmp,path);hashes.Add(item.Value+"  "+item.Key);count++;report(count,manifest.Count,"Installation : "+item.Key);
            }
        }
        // Written in the same "hash  path" layout as the manifest, listing the files placed by
        // this run.
        File.WriteAllLines(Path.Combine(root,"installed-files.sha256"),hashes,Encoding.UTF8);
        // False in test mode, which skips shortcuts and registry writes.
        if(register){
            string startMenu=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Infinity SMP");
            Directory.CreateDirectory(startMenu);
            Shortcut(Path.Combine(startMenu,"Infinity SMP.lnk"),Path.Combine(root,"combat-launcher.exe"),root);
            Shortcut(Path.Combine(startMenu,"Désinstaller.lnk"),Path.Combine(root,"Uninstall.exe"),root);
            if(desktopShortcut)Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Infinity SMP.lnk"),Path.Combine(root,"combat-launcher.exe"),root);
            using(var key=Registry.CurrentUser.CreateSubKey(RegPath)){
                // The uninstaller path is quoted so a folder containing spaces still runs.
                // NoModify and NoRepair are set to 1.
                key.SetValue("DisplayName","Infinity SMP Launcher");key.SetValue("DisplayVersion","1.4.0");key.SetValue("Publisher","Infinity SMP");key.SetValue("InstallLocation",root);key.SetValue("DisplayIcon",Path.Combine(root,"logo.ico"));key.SetValue("UninstallString","\""+Path.Combine(root,"Uninstall.exe")+"\"");key.SetValue("NoModify",1);key.SetValue("NoRepair",1);
            }
        }
    }
    /// <summary>
    /// Creates a .lnk file through the late-bound WScript.Shell COM object. It sets the target, the
    /// working folder and logo.ico from that folder as icon, then calls Save to write the file.
    /// </summary>
    private static void Shortcut(string file,string target,string directory){
        Type t=Type.GetTypeFromProgID("WScript.Shell"); object shell=Activator.CreateInstance(t); object link=t.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{file});
        var lt=link.GetType(); lt.InvokeMember("TargetPath",BindingFlags.SetProperty,null,link,new object[]{target}); lt.InvokeMember("WorkingDirectory",BindingFlags.SetProperty,null,link,new object[]{directory}); lt.InvokeMember("IconLocation",BindingFlags.SetProperty,null,link,new object[]{Path.Combine(directory,"logo.ico")}); lt.InvokeMember("Save",BindingFlags.InvokeMethod,null,link,null);
    }
}
