/*
 * Tests Setup against a fresh temporary root. Install lays out versions/1.0.0, writes active.txt
 * and returns its BeautyOS.exe, and Release.VerifyFolder accepts that folder until one byte of
 * WebView2Loader.dll changes. The setup assembly, started with --uninstall-cleanup and the id of
 * an ended process, must remove both the install folder and its uninstall registry entry under a
 * HOME made for the test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class SetupTests
{
    /// <summary>
    /// The folder is named with a GUID, so parallel tests and reruns never share one; nothing here
    /// deletes it afterwards.
    /// </summary>
    internal static string TemporaryFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "beauty-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void InstallThenLaunchVerifiesTheInstalledFiles()
    {
        string root = TemporaryFolder();
        string folder = Path.Combine(root, "versions", "1.0.0");
        Assert.Equal(Path.Combine(folder, "BeautyOS.exe"), Setup.Install(root));
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(root, "active.txt")));
        foreach (string file in Release.Files) Assert.True(File.Exists(Path.Combine(folder, file)));
        Assert.Equal(Path.Combine(folder, "BeautyOS.exe"), Release.VerifyFolder(folder, "1.0.0"));

        string loader = Path.Combine(folder, "WebView2Loader.dll");
        byte[] changed = File.ReadAllBytes(loader);
        changed[0] ^= 1;
        File.WriteAllBytes(loader, changed);
        Assert.Throws<InvalidDataException>(() => Release.VerifyFolder(folder, "1.0.0"));
    }

    [Fact]
    public void UninstallCleanupRemovesTheInstallAndItsEntry()
    {
        string home = TemporaryFolder();
        string root = Path.Combine(home, ".local", "share", "Programs", "MellaFen", "BeautyOS");
        string entry = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft",
            "windows", "currentversion", "uninstall", "mellafen.beautyos");
        Directory.CreateDirectory(Path.Combine(root, "versions", "1.0.0"));
        File.WriteAllText(Path.Combine(root, "active.txt"), "1.0.0");
        Directory.CreateDirectory(entry);
        File.WriteAllText(Path.Combine(entry, "values.xml"),
            "<values><value name=\"DisplayName\" type=\"string\">MellaFen Beauty OS</value></values>");
        // Starting true and waiting for it gives the id of a process that has already exited,
        // which is passed to the cleanup run.
        Process exited = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
        exited.WaitForExit();

        var start = new ProcessStartInfo(typeof(Setup).Assembly.Location, "--uninstall-cleanup " + exited.Id)
        { UseShellExecute = false };
        // Both paths above are built under HOME, the Mono registry and the default XDG data
        // folder, so pointing HOME at the test folder and removing XDG_DATA_HOME keeps the cleanup
        // on these files.
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        using (Process cleanup = Process.Start(start))
        {
            // It ends on the "Beauty OS kaldırıldı" box, which no one closes here.
            for (int i = 0; i < 300 && (Directory.Exists(root) || Directory.Exists(entry)); i++) Thread.Sleep(100);
            if (!cleanup.HasExited) cleanup.Kill();
        }
        Assert.False(Directory.Exists(root));
        Assert.False(Directory.Exists(entry));
    }
}
