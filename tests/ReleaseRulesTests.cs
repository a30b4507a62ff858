using System.IO;
using Xunit;

public class ReleaseRulesTests
{
    [Fact]
    public void ParseVersionTakesOnlyThreePartVersions()
    {
        Assert.Equal(new System.Version(1, 0, 1), Release.ParseVersion("1.0.1"));
        foreach (string refused in new[] { "1.0", "1.0.0.0", "01.0.0", "1.0.0 ", "v1.0.0", "", null })
            Assert.Throws<InvalidDataException>(() => Release.ParseVersion(refused));
    }
}
