/*
 * Tests Release's input rules on the manifest, signature and package embedded in the setup
 * assembly. ParseVersion must take only a bare three-part version. Apply must throw
 * InvalidDataException when any of the three inputs differs by a single bit, or when the active
 * version is already newer, and must leave no versions/1.0.0 folder behind.
 */
using System.IO;
using Xunit;

public class ReleaseRulesTests
{
    /// <summary>
    /// Reads a resource embedded in the assembly that holds Setup through Release.Read, with
    /// Release.MaxPackage as the size cap.
    /// </summary>
    static byte[] Embedded(string name)
    {
        using (Stream stream = typeof(Setup).Assembly.GetManifestResourceStream(name))
            return Release.Read(stream, Release.MaxPackage);
    }

    static byte[] Changed(byte[] data, int at)
    {
        byte[] copy = (byte[])data.Clone();
        // XOR with 1 flips the lowest bit of one byte, for example 0x41 to 0x40, so the copy
        // differs from the signed bytes by one bit and the caller's array is left unchanged.
        copy[at] ^= 1;
        return copy;
    }

    [Fact]
    public void ParseVersionTakesOnlyThreePartVersions()
    {
        Assert.Equal(new System.Version(1, 0, 1), Release.ParseVersion("1.0.1"));
        foreach (string refused in new[] { "1.0", "1.0.0.0", "01.0.0", "1.0.0 ", "v1.0.0", "", null })
            Assert.Throws<InvalidDataException>(() => Release.ParseVersion(refused));
    }

    [Fact]
    public void ApplyRefusesChangedReleasesAndDowngrades()
    {
        byte[] manifest = Embedded("manifest"), signature = Embedded("signature"), package = Embedded("package");
        string root = SetupTests.TemporaryFolder();
        Assert.Throws<InvalidDataException>(() => Release.Apply(root, Changed(manifest, 20), signature, package));
        Assert.Throws<InvalidDataException>(() => Release.Apply(root, manifest, Changed(signature, 100), package));
        Assert.Throws<InvalidDataException>(() => Release.Apply(root, manifest, signature, Changed(package, 100)));
        // Marking 2.0.0 as active turns the intact release into a downgrade, so this Apply call
        // must fail for that reason alone.
        File.WriteAllText(Path.Combine(root, "active.txt"), "2.0.0");
        Assert.Throws<InvalidDataException>(() => Release.Apply(root, manifest, signature, package));
        Assert.False(Directory.Exists(Path.Combine(root, "versions", "1.0.0")));
    }
}
