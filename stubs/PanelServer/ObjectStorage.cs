// Stand-in for the object storage that serves the service configuration document, and for the host
// that serves the Windows installer it names. The document is sealed with AES-256-GCM under the
// configuration key that a deployment provisions for each Windows account (the protocol of the
// Core's RemoteConfigurationClient); its panel domain and website are this server itself.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalroTor.Stubs;

public sealed partial class StandInServer
{
    private const string InstallerFileName = "calrotor-setup-1.2.0.exe";
    private readonly byte[] installer = RandomNumberGenerator.GetBytes(300 * 1024);
    private int configurationRequests;

    /// <summary>The key the document is sealed with.</summary>
    public byte[] ConfigurationKey { get; } = RandomNumberGenerator.GetBytes(32);
    public Uri ConfigurationUrl => new(BaseUrl, "config/calrotor.json");
    public string CrispWebsiteId { get; } = Guid.NewGuid().ToString("D");
    public Dictionary<string, string> ServerReplacements { get; } = [];
    /// <summary>How many times the document was asked for.</summary>
    public int ConfigurationRequests => configurationRequests;

    /// <summary>Test switch: the storage answers 503, as storage that is down does.</summary>
    public bool ConfigurationOffline { get; set; }
    /// <summary>Test switch: a byte of the sealed document is altered on the way out.</summary>
    public bool TamperConfiguration { get; set; }
    /// <summary>Test switch: the document carries no gateway site key.</summary>
    public bool OmitGatewayKey { get; set; }
    /// <summary>Test switch: a byte of the installer is altered, so it no longer has the published hash.</summary>
    public bool TamperInstaller { get; set; }
    /// <summary>Test switch: this many zero bytes follow the installer (sent only as far as the client reads).</summary>
    public long InstallerPadding { get; set; }

    public void ResetObjectStorage()
    {
        ConfigurationOffline = TamperConfiguration = OmitGatewayKey = TamperInstaller = false;
        InstallerPadding = 0;
        ServerReplacements.Clear();
    }

    /// <summary>
    /// Writes the configuration key into a client's data directory as a deployment provisions it:
    /// Base64 text in "configuration.key", under DPAPI for the current user on Windows.
    /// </summary>
    public void ProvisionConfigurationKey(string dataDirectory)
    {
        var text = Encoding.ASCII.GetBytes(Convert.ToBase64String(ConfigurationKey));
        Directory.CreateDirectory(dataDirectory);
        File.WriteAllBytes(Path.Combine(dataDirectory, "configuration.key"), OperatingSystem.IsWindows()
            ? ProtectedData.Protect(text, null, DataProtectionScope.CurrentUser)
            : text);
    }

    partial void MapConfiguration()
    {
        App.MapGet("/config/calrotor.json", () =>
        {
            Interlocked.Increment(ref configurationRequests);
            return ConfigurationOffline
                ? Results.StatusCode(StatusCodes.Status503ServiceUnavailable)
                : Results.Bytes(SealConfiguration(), "application/json");
        });
        App.MapGet("/downloads/" + InstallerFileName, ServeInstallerAsync);
    }

    private byte[] SealConfiguration()
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            domains = new[] { BaseUrl.AbsoluteUri },
            website = BaseUrl.AbsoluteUri,
            crispWebsiteId = CrispWebsiteId,
            nodeVisibility = new { showShadowsocks = true, hiddenNodeIds = Array.Empty<string>() },
            serverReplacements = ServerReplacements,
            windows = new
            {
                version = "1.2.0",
                downloadUrl = new Uri(BaseUrl, "downloads/" + InstallerFileName).AbsoluteUri,
                releaseNotes = "Fixes and improvements.",
                required = false,
                minimumVersion = "1.0.0",
                sha256 = Convert.ToHexStringLower(SHA256.HashData(installer))
            },
            gatewaySiteKey = OmitGatewayKey ? null : GatewayKey
        });
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ciphertext = new byte[payload.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(ConfigurationKey, tag.Length))
            aes.Encrypt(nonce, payload, ciphertext, tag);
        if (TamperConfiguration)
            ciphertext[^1] ^= 1;
        return JsonSerializer.SerializeToUtf8Bytes(new { version = 1, nonce, ciphertext, tag });
    }

    private async Task ServeInstallerAsync(HttpContext context)
    {
        var body = installer.ToArray();
        if (TamperInstaller)
            body[^1] ^= 1;
        context.Response.ContentType = "application/octet-stream";
        context.Response.ContentLength = body.Length + InstallerPadding;
        await context.Response.Body.WriteAsync(body, context.RequestAborted);
        var zeros = new byte[64 * 1024];
        for (var left = InstallerPadding; left > 0; left -= zeros.Length)
            await context.Response.Body.WriteAsync(zeros.AsMemory(0, (int)Math.Min(left, zeros.Length)), context.RequestAborted);
    }
}
