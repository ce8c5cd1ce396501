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
    public void GatewayRefusesAddressesOutOfPolicy(string raw)
        => Assert.Null(ConfigurationUrls.Gateway(raw));

    [Fact]
    public void GatewayAcceptsAnHttpsOriginWithOrWithoutItsSlash()
    {
        Assert.Equal(new Uri("https://panel.example/"), ConfigurationUrls.Gateway("https://panel.example/"));
        Assert.Equal(new Uri("https://panel.example/api"), ConfigurationUrls.Gateway(" https://panel.example/api/ "));
    }
}
