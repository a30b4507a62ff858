/*
 * Checks that Release.SameOrigin accepts a path under Release.Origin but refuses another scheme,
 * port, host or user info, and that the desktop assembly's DeviceIdentity.Load returns the same
 * 64-character lowercase hex string on repeated calls.
 */
extern alias desktop;
using System;
using System.Text.RegularExpressions;
using Xunit;

public class DesktopTests
{
    [Fact]
    public void NavigationStaysOnTheOrigin()
    {
        Assert.True(Release.SameOrigin(new Uri(Release.Origin, "beauty-license.php?acilis=1")));
        foreach (string refused in new[] { "http://beauty-demo.example/", "https://other.example/",
            "https://beauty-demo.example:8443/", "https://user@beauty-demo.example/" })
            Assert.False(Release.SameOrigin(new Uri(refused)));
    }

    [Fact]
    public void DeviceIdentityIsStable()
    {
        string first = desktop::DeviceIdentity.Load();
        Assert.Matches(new Regex("^[0-9a-f]{64}$"), first);
        Assert.Equal(first, desktop::DeviceIdentity.Load());
    }
}
