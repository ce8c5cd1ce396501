/*
 * Loads a brand file from a temporary path with BrandConfiguration.Load. A valid file, even one
 * starting with a byte order mark, yields its fields, and the display name " CalroTor " comes back
 * trimmed. An installation id that holds a space fails with RemoteConfigurationException of kind
 * InvalidDocument.
 */
using CalroTor.Core.Services;

namespace CalroTor.Core.Tests;

public class BrandConfigurationTests
{
    [Fact]
    public void LoadsAGoodFileAndRefusesABadOne()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, "\uFEFF{\"installationId\": \"CalroTor\", \"displayName\": \" CalroTor \", \"version\": \"1.2.0-beta\", \"ossUrls\": [\"https://127.0.0.1:8443/config/calrotor.json\"]}");
            var brand = BrandConfiguration.Load(path);
            Assert.Equal(["CalroTor", "CalroTor", "1.2.0-beta"], [brand.InstallationId, brand.DisplayName, brand.Version]);
            Assert.Equal([new Uri("https://127.0.0.1:8443/config/calrotor.json")], brand.OssUrls);

            File.WriteAllText(path, "{\"installationId\": \"Calro Tor\", \"displayName\": \"CalroTor\", \"version\": \"1.0.0\", \"ossUrls\": [\"https://cdn.example/c.json\"]}");
            Assert.Equal(RemoteConfigurationError.InvalidDocument, Assert.Throws<RemoteConfigurationException>(() => BrandConfiguration.Load(path)).Kind);
        }
        finally
        {
            // Runs in the finally block, so the temporary file is removed even when an assertion
            // throws.
            File.Delete(path);
        }
    }
}
