/*
 * Acts as installer, launcher and uninstaller for a per-user application, and Main picks the mode
 * from the command-line arguments. With no arguments it shows SetupWindow, whose background work
 * calls InstallForUser. InstallForUser unpacks the embedded manifest, signature and package
 * through Release.Apply, copies this executable into the install root as the launcher, and
 * registers shortcuts and an uninstall entry that call the launcher with --launch and --uninstall.
 * Uninstall runs in two processes: the launcher copies itself to the temp folder and starts that
 * copy with --uninstall-cleanup and its own process id, so the copy can delete the install root
 * after the launcher exits. Any exception in Main ends in an error message box.
 */
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

static class Setup
{
    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        Brand.SetWindowsIdentity("Setup");
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            if (args.Length == 1 && args[0] == "--uninstall")
            {
                if (MessageBox.Show("Beauty OS bu bilgisayardan kaldırılsın mı? Sunucudaki işletme kayıtları ve oturum profili korunur.",
                    "Beauty OS Kaldır", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // A running process with this name blocks uninstall only when its executable lies
                // under Release.Root. Processes whose MainModule cannot be read raise
                // Win32Exception and are skipped.
                foreach (Process app in Process.GetProcessesByName("BeautyOS"))
                try
                {
                    if (app.MainModule.FileName.StartsWith(Release.Root + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Önce açık Beauty OS penceresini kapatın.");
                }
                catch (System.ComponentModel.Win32Exception) { }
                // The launcher sits inside Release.Root, which cleanup deletes, so a copy outside
                // the root does the deleting. The GUID in the name keeps repeated uninstalls from
                // colliding.
                string cleaner = Path.Combine(Path.GetTempPath(), "beauty-uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(System.Reflection.Assembly.GetExecutingAssembly().Location, cleaner);
                Release.Start(cleaner, "--uninstall-cleanup " + Process.GetCurrentProcess().Id);
                return;
            }
            if (args.Length == 2 && args[0] == "--uninstall-cleanup")
            {
                int parent;
                if (!int.TryParse(args[1], out parent)) return;
                // Waits up to 30000 ms for the launcher to exit so its file is released. On
                // timeout it returns without deleting anything. ArgumentException means no process
                // has that id, so cleanup goes ahead.
                try { if (!Process.GetProcessById(parent).WaitForExit(30000)) return; }
                catch (ArgumentException) { }
                Release.CheckPath(Release.Root);
                if (Directory.Exists(Release.Root))
                {
                    // Every entry below the root is passed to Release.CheckPath before the
                    // recursive delete begins.
                    CheckTree(Release.Root);
                    Directory.Delete(Release.Root, true);
                }
                foreach (string directory in new[]
                { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                  Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
                {
                    string shortcut = Path.Combine(directory, "MellaFen Beauty OS.lnk");
                    Release.CheckPath(shortcut);
                    if (File.Exists(shortcut)) File.Delete(shortcut);
                }
                // The false argument means a missing uninstall key is not treated as an error.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MellaFen.BeautyOS", false);
                MessageBox.Show("Beauty OS kaldırıldı. İşletme kayıtlarınız sunucuda korunuyor.", "Beauty OS");
                return;
            }
            // The shortcuts use this mode. It starts the executable that Release.VerifyFolder
            // returns for the version folder recorded by Release.CurrentVersion.
            if (args.Length == 1 && args[0] == "--launch")
            {
                string version = Release.CurrentVersion(Release.Root);
                if (version == null) throw new IOException("Beauty OS kurulumu gerekli.");
                string app = Release.VerifyFolder(Path.Combine(Release.Root, "versions", version), version);
                Release.Start(app, "");
                return;
            }
            // Any other argument shape, such as two arguments with an unknown first one, is
            // rejected here and ends in the error box.
            if (args.Length != 0) throw new ArgumentException("Başlatma seçeneği geçersiz.");
            Application.Run(new SetupWindow());
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "Beauty OS Kurulum", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Runs on a worker thread started by SetupWindow and returns the executable path from Install.
    /// The launcher is rewritten only when it is missing or its digest differs from the running
    /// executable. The new copy goes to a file with a random suffix first and is then swapped in
    /// with File.Replace or File.Move. The finally deletes the staged file only if the swap left it
    /// behind.
    /// </summary>
    internal static string InstallForUser()
    {
        string exe = Install(Release.Root);
        string launcher = Path.Combine(Release.Root, "BeautyOS-Launcher.exe");
        Release.CheckPath(launcher);
        string current = System.Reflection.Assembly.GetExecutingAssembly().Location;
        if (!File.Exists(launcher) || Release.Digest(launcher) != Release.Digest(current))
        {
            string staged = launcher + "." + Guid.NewGuid().ToString("N");
            try
            {
                File.Copy(current, staged);
                if (File.Exists(launcher)) File.Replace(staged, launcher, null);
                else File.Move(staged, launcher);
            }
            finally { if (File.Exists(staged)) File.Delete(staged); }
        }
        Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), launcher);
        Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs), launcher);
        using (var uninstall = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MellaFen.BeautyOS"))
        {
            uninstall.SetValue("DisplayName", "MellaFen Beauty OS");
            // This is read after Install, so it reports the version just applied.
            uninstall.SetValue("DisplayVersion", Release.CurrentVersion(Release.Root));
            uninstall.SetValue("Publisher", "MellaFen");
            uninstall.SetValue("InstallLocation", Release.Root);
            uninstall.SetValue("DisplayIcon", launcher + ",0");
            // The launcher path is quoted so that a path containing spaces still parses as one
            // argument.
            uninstall.SetValue("UninstallString", "\"" + launcher + "\" --uninstall");
            uninstall.SetValue("URLInfoAbout", Release.Origin.AbsoluteUri);
            uninstall.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
            uninstall.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
        }
        return exe;
    }

    /// <summary>
    /// Depth-first walk that checks the given directory and each entry under it. It descends only
    /// into entries that are directories.
    /// </summary>
    static void CheckTree(string path)
    {
        Release.CheckPath(path);
        foreach (string entry in Directory.GetFileSystemEntries(path))
        {
            Release.CheckPath(entry);
            if (Directory.Exists(entry)) CheckTree(entry);
        }
    }

    internal static string Install(string root)
    {
        // Each resource has its own size cap passed to Release.Read: 8 KiB for the manifest, 384
        // bytes for the signature and Release.MaxPackage for the package.
        byte[] manifest = Resource("manifest", 8 * 1024);
        byte[] signature = Resource("signature", 384);
        byte[] package = Resource("package", Release.MaxPackage);
        return Release.Apply(root, manifest, signature, package);
    }

    static byte[] Resource(string name, int limit)
    {
        using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            if (stream == null) throw new InvalidDataException("Kurulum kaynağı eksik.");
            return Release.Read(stream, limit);
        }
    }

    static void Shortcut(string directory, string launcher)
    {
        // A special folder can resolve to an empty path, and then that shortcut is skipped.
        if (string.IsNullOrWhiteSpace(directory)) return;
        string path = Path.Combine(directory, "MellaFen Beauty OS.lnk");
        Release.CheckPath(path);
        // The shortcut is built through the WScript.Shell COM object using dynamic binding, which
        // is why RuntimeBinder is imported. The true argument makes the call throw if the ProgID
        // is not registered.
        Type type = Type.GetTypeFromProgID("WScript.Shell", true);
        dynamic shell = Activator.CreateInstance(type);
        dynamic shortcut = shell.CreateShortcut(path);
        shortcut.TargetPath = launcher;
        shortcut.Arguments = "--launch";
        shortcut.WorkingDirectory = Release.Root;
        shortcut.Description = "MellaFen Beauty OS";
        shortcut.IconLocation = launcher + ",0";
        shortcut.Save();
    }
}
