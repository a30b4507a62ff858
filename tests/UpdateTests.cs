/*
 * Runs update checks against a test server. Check downloads the pilot manifest and its signature
 * with size caps and verifies them. InstallUpdate installs 1.0.0, then applies the package named
 * by the manifest. The tests expect version 1.0.1, active.txt and previous.txt moving to the new
 * and old versions, and Rollback either swapping the two or throwing when there is no previous
 * version.
 */
using System.IO;
using Xunit;

// Against the origin stand-in that the test command starts (stubs/origin-server.py).
public class UpdateTests
{
    /// <summary>
    /// Check sets these and InstallUpdate reads them, so that Apply gets exactly the bytes Verify
    /// accepted; Check must run first, because xUnit makes a new instance for each test.
    /// </summary>
    byte[] raw, signature;

    Release.Manifest Check()
    {
        raw = Release.Download("windows-updates/pilot/latest.json", 8192);
        signature = Release.Download("windows-updates/pilot/latest.sig", 384);
        return Release.Verify(raw, signature);
    }

    string InstallUpdate(string root)
    {
        Setup.Install(root);
        Release.Manifest release = Check();
        // The package file name comes from the verified manifest's version, and its download is
        // capped at that manifest's packageBytes.
        byte[] package = Release.Download("windows-updates/packages/beauty-os-" + release.version + ".zip", release.packageBytes);
        return Release.Apply(root, raw, signature, package);
    }

    [Fact]
    public void CheckFindsANewerSignedVersion()
    {
        Release.Manifest release = Check();
        Assert.Equal("1.0.1", release.version);
        Assert.True(Release.ParseVersion(release.version) > Release.ParseVersion("1.0.0"));
    }

    [Fact]
    public void InstallUpdateMovesThePointers()
    {
        string root = SetupTests.TemporaryFolder();
        Assert.Equal(Path.Combine(root, "versions", "1.0.1", "BeautyOS.exe"), InstallUpdate(root));
        Assert.Equal("1.0.1", File.ReadAllText(Path.Combine(root, "active.txt")));
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(root, "previous.txt")));
    }

    [Fact]
    public void RollbackSwapsToThePreviousVersionAndBack()
    {
        string root = SetupTests.TemporaryFolder();
        InstallUpdate(root);
        Assert.Equal(Path.Combine(root, "versions", "1.0.0", "BeautyOS.exe"), Release.Rollback(root));
        Assert.Equal("1.0.0", Release.CurrentVersion(root));
        Release.Rollback(root);
        Assert.Equal("1.0.1", Release.CurrentVersion(root));
    }

    [Fact]
    public void RollbackNeedsAPreviousVersion()
    {
        string root = SetupTests.TemporaryFolder();
        Setup.Install(root);
        Assert.Throws<FileNotFoundException>(() => Release.Rollback(root));
        Assert.Equal("1.0.0", Release.CurrentVersion(root));
    }
}
