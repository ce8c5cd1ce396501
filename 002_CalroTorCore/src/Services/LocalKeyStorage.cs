using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CalroTor.Core.Services;

/// <summary>
/// Reads the keys that a deployment provisions for this Windows account into the data directory:
/// "configuration.key" holds the 256-bit key of the service configuration document as Base64
/// text, "gateway.key" the gateway site key as UTF-8 text, and "gateway-key.txt" a gateway site key
/// left in plain text, as older deployments did. On Windows the first two are protected with DPAPI
/// for the current user (no extra entropy); elsewhere there is no DPAPI, so the same files are read
/// as they are.
/// </summary>
internal static class LocalKeyStorage
{
    private const string ConfigurationKeyFile = "configuration.key";
    private const string GatewayKeyFile = "gateway.key";
    private const string LegacyGatewayKeyFile = "gateway-key.txt";
    private const int SizeLimit = 8 * 1024;

    public static bool HasLegacyGatewayKey(string dataDirectory)
        => File.Exists(Path.Combine(dataDirectory, LegacyGatewayKeyFile));

    /// <summary>
    /// Null when no key is stored or the stored one fails validate. A legacy key, when present, is
    /// the one read.
    /// </summary>
    public static string? ReadGatewayKey(string dataDirectory, Func<string?, string?> validate)
    {
        var path = Path.Combine(dataDirectory, GatewayKeyFile);
        var legacy = Path.Combine(dataDirectory, LegacyGatewayKeyFile);
        if (!File.Exists(legacy))
            return ReadProtected(path) is { } stored ? validate(ConfigurationFiles.StrictUtf8.GetString(stored)) : null;

        var key = validate(ConfigurationFiles.ReadText(legacy, SizeLimit));
        // On Windows a valid legacy key is moved under DPAPI, so that it no longer stays on disk in
        // plain text.
        if (key is not null && OperatingSystem.IsWindows())
        {
            File.WriteAllBytes(path, ProtectedData.Protect(ConfigurationFiles.StrictUtf8.GetBytes(key), null, DataProtectionScope.CurrentUser));
            File.Delete(legacy);
        }
        return key;
    }

    /// <summary>
    /// Null when no key is provisioned; a file that holds no 256-bit key throws FormatException.
    /// </summary>
    public static byte[]? ReadConfigurationKey(string dataDirectory)
    {
        if (ReadProtected(Path.Combine(dataDirectory, ConfigurationKeyFile)) is not { } text)
            return null;
        var key = Convert.FromBase64String(Encoding.ASCII.GetString(text));
        return key.Length == 32 ? key : throw new FormatException();
    }

    private static byte[]? ReadProtected(string path)
    {
        if (!File.Exists(path))
            return null;
        var bytes = ConfigurationFiles.ReadLimited(path, SizeLimit);
        return OperatingSystem.IsWindows()
            ? ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser)
            : bytes;
    }
}
