using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace CalroTor.Core.Services;

public sealed record RemoteConfiguration(
    IReadOnlyList<Uri> Domains,
    Uri WebsiteUrl,
    string CrispWebsiteId,
    NodeVisibility NodeVisibility,
    IReadOnlyDictionary<string, string> ServerReplacements,
    WindowsRelease WindowsUpdate,
    string GatewaySiteKey
)
{
    public Uri? CrispUrl => CreateCrispUrl(CrispWebsiteId);

    /// <summary>
    /// Only the hyphenated 36-character GUID form is accepted after trimming. Null, empty or other
    /// forms give null.
    /// </summary>
    public static Uri? CreateCrispUrl(string? websiteId)
        => Guid.TryParseExact(websiteId?.Trim(), "D", out var id)
            ? new Uri($"https://go.crisp.chat/chat/embed/?website_id={id:D}")
            : null;

    public PanelClient? CreatePanelClient(string? dataDirectory = null)
        => CreatePanelClient(dataDirectory, null);

    public PanelClient? CreatePanelClient(string? dataDirectory, Func<string?>? readPackagedGatewayKey)
        => CreatePanelClient(dataDirectory, readPackagedGatewayKey, null);

    public PanelClient? CreatePanelClient(
        string? dataDirectory,
        Func<string?>? readPackagedGatewayKey,
        IReadOnlyList<ProductInfoHeaderValue>? userAgent
    )
    {
        if (Domains.Count == 0)
        {
            return null;
        }

        var panelBases = Domains.Select(uri => ConfigurationUrls.Gateway(uri.OriginalString))
            .ToArray();
        // If any domain fails to map to a gateway base, no client is built at all rather than one
        // with a partial list.
        if (panelBases.Any(uri => uri is null))
        {
            return null;
        }

        var gatewayKey = ValidateGatewaySiteKey(GatewaySiteKey);
        dataDirectory ??= RemoteConfigurationClient.DefaultDataDirectory;
        // The stored key is read when the configuration has no usable key, or on Windows when a
        // legacy key is present. A valid configuration key still takes precedence over the stored
        // one.
        if (
            gatewayKey is null
            || (
                OperatingSystem.IsWindows()
                && LocalKeyStorage.HasLegacyGatewayKey(dataDirectory)
            )
        )
        {
            try
            {
                var localKey = LocalKeyStorage.ReadGatewayKey(
                    dataDirectory,
                    ValidateGatewaySiteKey
                );
                gatewayKey ??= localKey;
            }
            catch (Exception exception)
                when ((ConfigurationFiles.IsReadFailure(exception) || exception is CryptographicException)
                )
            {
                // A stored-key read or decryption failure only aborts when the configuration
                // supplied no key of its own.
                if (gatewayKey is null) return null;
            }
        }

        // The packaged key is the last fallback. A read failure here yields no client.
        if (gatewayKey is null && readPackagedGatewayKey is not null)
        {
            try
            {
                gatewayKey = ValidateGatewaySiteKey(readPackagedGatewayKey());
            }
            catch (Exception exception)
                when (ConfigurationFiles.IsReadFailure(exception) || exception is CryptographicException)
            {
                return null;
            }
        }

        return gatewayKey is null
            ? null
            : new PanelClient(
                new EncryptedGateway(
                    panelBases.Select(uri => uri!).Distinct().ToArray(),
                    gatewayKey,
                    userAgent: userAgent
                ),
                WebsiteUrl
            );
    }

    internal static string? ValidateGatewaySiteKey(string? raw)
    {
        var trimmed = raw?.Trim();
        // A key must be non-empty after trimming, have no control characters, and fit in 512 UTF-8
        // bytes. For example, 200 Chinese characters take 600 bytes and are rejected.
        return trimmed is { Length: > 0 }
            && Encoding.UTF8.GetByteCount(trimmed) <= 512
            && !trimmed.Any(char.IsControl)
            ? trimmed
            : null;
    }
}

/// <summary>
/// The base message is null, so callers should show LocalizedMessage instead.
/// </summary>
public sealed class RemoteConfigurationException(
    RemoteConfigurationError kind,
    Exception? innerException = null
) : Exception(null, innerException)
{
    public RemoteConfigurationError Kind { get; } = kind;

    /// <summary>
    /// Chinese is returned unless english is set.
    /// </summary>
    public string LocalizedMessage(bool english = false) => GetMessage(Kind, english);

    private static string GetMessage(RemoteConfigurationError kind, bool english)
        => kind switch
        {
            RemoteConfigurationError.MissingKey
                => english
                    ? "Service configuration hasn't been provisioned for this Windows account. Contact your deployment administrator, then try again after setup."
                    : "当前 Windows 账户尚未部署服务配置。请联系部署方，完成后重试。",
            RemoteConfigurationError.MissingGatewayKey
                => english
                    ? "The gateway setup is incomplete. Contact your deployment administrator, then try again after setup."
                    : "网关配置尚未部署完整。请联系部署方，完成后重试。",
            RemoteConfigurationError.InvalidKey
                => english
                    ? "Couldn't read the provisioned service configuration key. Contact your deployment administrator."
                    : "当前账户的服务配置密钥无法读取或无效。请联系部署方。",
            RemoteConfigurationError.Unavailable
                => english
                    ? "Couldn't connect to the configuration server. Check your network and try again."
                    : "无法连接配置服务器，请检查网络后重试。",
            RemoteConfigurationError.InvalidDocument
                => english
                    ? "Couldn't verify the service configuration. Contact technical support."
                    : "无法验证服务配置，请联系技术支持。",
            _ => english
                ? "Couldn't load the service configuration. Try again later."
                : "暂时无法加载服务配置，请稍后重试。",
        };
}

public sealed record RemoteConfigurationResult(
    RemoteConfiguration Configuration,
    bool IsCached,
    DateTimeOffset FetchedAt
);
