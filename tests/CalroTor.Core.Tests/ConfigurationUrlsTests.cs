/*
 * Exercises the two address checks in ConfigurationUrls, each of which gives null for an address
 * it refuses. Gateway accepts only an https address with no user info, backslash, encoded dot or
 * slash segments, query or fragment. Https can resolve a relative address against an optional
 * base, and it enforces the scheme, control characters, a fragment switch and a byte limit.
 */
using CalroTor.Core.Services;

namespace CalroTor.Core.Tests;

public class ConfigurationUrlsTests
{
    [Theory]
    [InlineData("http://panel.example/api")]
    [InlineData("https://user@panel.example")]
    [InlineData("https://panel.example/a\\b")]
    [InlineData("https://panel.example/%2e%2e/x")]
    [InlineData("https://panel.example/a%2Fb")]
    [InlineData("https://panel.example/?q=1")]
    [InlineData("https://panel.example/api#top")]
    public void GatewayRefusesAddressesOutOfPolicy(string raw)
        => Assert.Null(ConfigurationUrls.Gateway(raw));

    [Fact]
    public void GatewayAcceptsAnHttpsOriginWithOrWithoutItsSlash()
    {
        Assert.Equal(new Uri("https://panel.example/"), ConfigurationUrls.Gateway("https://panel.example/"));
        // Surrounding spaces and a trailing slash after a path are dropped, while the bare root
        // keeps its slash.
        Assert.Equal(new Uri("https://panel.example/api"), ConfigurationUrls.Gateway(" https://panel.example/api/ "));
    }

    [Fact]
    public void HttpsKeepsToItsSizeFragmentAndBaseRules()
    {
        var cdn = new Uri("https://cdn.example/config/");
        Assert.Equal("https://cdn.example/config/a.json#v2", ConfigurationUrls.Https("a.json#v2", cdn)?.AbsoluteUri);
        // With no base given, a relative address has nothing to resolve against and is refused.
        Assert.Null(ConfigurationUrls.Https("a.json"));
        Assert.Null(ConfigurationUrls.Https("a.json#v2", cdn, allowFragment: false));
        // An absolute http address is refused even when the base is https.
        Assert.Null(ConfigurationUrls.Https("http://cdn.example/a.json", cdn));
        Assert.Null(ConfigurationUrls.Https("https://cdn.example/a\u0007.json"));
        // The address is 26 bytes long (8 for the scheme, 11 for the host, 7 for the path), so a
        // limit of 26 accepts it and 25 refuses it, which makes the limit inclusive.
        Assert.NotNull(ConfigurationUrls.Https("https://cdn.example/a.json", maxBytes: 26));
        Assert.Null(ConfigurationUrls.Https("https://cdn.example/a.json", maxBytes: 25));
    }
}
