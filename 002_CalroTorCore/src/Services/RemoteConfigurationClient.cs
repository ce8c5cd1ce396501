/*
 * Gets the service configuration for this Windows account and turns it into typed settings.
 * Loading first reads the account's configuration key, then opens the cached copy, then tries each
 * HTTPS address in order. The first document a server returns is decrypted with AES-GCM and parsed
 * into a RemoteConfiguration, and only then written to the cache file. RemoteConfiguration can
 * then build a PanelClient, taking the gateway key from the document, local key storage or a
 * packaged reader, in that order. Failures reach callers as RemoteConfigurationException, whose
 * Kind selects a Chinese or English message.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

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
    /// The id is trimmed and must be a GUID in the hyphenated "D" form, or the result is null.
    /// Braces or missing hyphens also give null. The URL is rebuilt from the parsed GUID, so only a
    /// canonical lowercase GUID ever reaches the query string.
    /// </summary>
    public static Uri? CreateCrispUrl(string? websiteId)
        => Guid.TryParseExact(websiteId?.Trim(), "D", out var id)
            ? new Uri($"https://go.crisp.chat/chat/embed/?website_id={id:D}")
            : null;

    public PanelClient? CreatePanelClient(string? dataDirectory = null)
        => CreatePanelClient(dataDirectory, null);

    public PanelClient? CreatePanelClient(string? dataDirectory, Func<string?>? readPackagedGatewayKey)
        => CreatePanelClient(dataDirectory, readPackagedGatewayKey, null);

    /// <summary>
    /// Returns null when there are no domains, when Gateway rejects any domain, or when no valid
    /// gateway key is found in any source.
    /// </summary>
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

        // A single domain that Gateway maps to null makes the whole client null; the bad domain is
        // not just dropped.
        var panelBases = Domains.Select(uri => ConfigurationUrls.Gateway(uri.OriginalString))
            .ToArray();
        if (panelBases.Any(uri => uri is null))
        {
            return null;
        }

        var gatewayKey = ValidateGatewaySiteKey(GatewaySiteKey);
        dataDirectory ??= RemoteConfigurationClient.DefaultDataDirectory;
        // The document's key keeps priority through ??=, so the local read only fills in a missing
        // key. On Windows, a legacy key on disk causes the read even when the document already has
        // a key.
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
                when (ConfigurationFiles.IsReadFailure(exception) || exception is CryptographicException)
            {
                // A failed local read with no document key ends here, so the packaged reader is
                // never tried. If the document supplied a key, the failure is ignored.
                if (gatewayKey is null) return null;
            }
        }

        // The packaged key is the last source; a read failure there gives null rather than an
        // exception.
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

        // Distinct drops repeats, so two domains that give the same gateway URL are passed once.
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

    /// <summary>
    /// Trims first, so " abc\n" becomes "abc" and passes. Empty or blank input, more than 512 UTF-8
    /// bytes, or any inner control character such as "a\tb" gives null.
    /// </summary>
    internal static string? ValidateGatewaySiteKey(string? raw)
    {
        var trimmed = raw?.Trim();
        return trimmed is { Length: > 0 }
            && Encoding.UTF8.GetByteCount(trimmed) <= 512
            && !trimmed.Any(char.IsControl)
            ? trimmed
            : null;
    }
}

/// <summary>
/// The base message is null; readable text comes only from LocalizedMessage, chosen by Kind.
/// </summary>
public sealed class RemoteConfigurationException(
    RemoteConfigurationError kind,
    Exception? innerException = null
) : Exception(null, innerException)
{
    public RemoteConfigurationError Kind { get; } = kind;

    public string LocalizedMessage(bool english = false) => GetMessage(Kind, english);

    /// <summary>
    /// The discard arm covers every other kind, including values outside the enum.
    /// </summary>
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

/// <summary>
/// For a cached result, FetchedAt is the cache file's last write time; for a fresh one, it is the
/// moment the server's document was accepted.
/// </summary>
public sealed record RemoteConfigurationResult(
    RemoteConfiguration Configuration,
    bool IsCached,
    DateTimeOffset FetchedAt
);

/// <summary>
/// Loads the service configuration from the first of the brand's addresses that answers. The
/// document is the JSON envelope {"version": 1, "nonce", "ciphertext", "tag"} (Base64 fields):
/// AES-256-GCM under the configuration key provisioned for this Windows account, around the JSON
/// payload that Parse reads. The last good document is kept, still encrypted, in the data
/// directory; its write time is when it was fetched.
/// </summary>
public sealed class RemoteConfigurationClient(string? dataDirectory = null)
{
    private const string CacheFileName = "remote-configuration.json";
    /// <summary>
    /// One cap of 256 KiB applies to both the downloaded body and the cache file read back.
    /// </summary>
    private const int DocumentLimit = 256 * 1024;
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Applies per address and spans headers and body, so a slow server costs at most 20 seconds
    /// before the next one.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    // One client for every load, so that loads share its connection pool.
    private static readonly HttpClient Http = ServiceHttp.CreateClient(ConnectTimeout);

    /// <summary>
    /// With these options, a missing constructor parameter that has no default, or a null in a
    /// non-nullable member, fails deserialization instead of leaving a null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true
    };

    private readonly string dataDirectory = dataDirectory ?? DefaultDataDirectory;

    /// <summary>The per-user local application data folder of the program.</summary>
    public static string DefaultDataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalroTor");

    public Task<RemoteConfigurationResult> LoadAsync(IReadOnlyList<Uri> ossUrls, CancellationToken cancellationToken)
        => LoadAsync(ossUrls, null, cancellationToken);

    /// <summary>A cached copy younger than recentAge is used without asking the servers.</summary>
    public Task<RemoteConfigurationResult> LoadForStartupAsync(
        IReadOnlyList<Uri> ossUrls,
        TimeSpan recentAge,
        CancellationToken cancellationToken)
        => LoadAsync(ossUrls, recentAge, cancellationToken);

    /// <summary>
    /// An update check always asks the servers, since a release may be newer than any copy; when
    /// none answers it gets the cached copy, which the caller shows as such.
    /// </summary>
    public Task<RemoteConfigurationResult> LoadForUpdateAsync(IReadOnlyList<Uri> ossUrls, CancellationToken cancellationToken)
        => LoadAsync(ossUrls, null, cancellationToken);

    /// <summary>
    /// The key must exist before anything else, since both the cache and server documents need it
    /// to open.
    /// </summary>
    private async Task<RemoteConfigurationResult> LoadAsync(
        IReadOnlyList<Uri> ossUrls,
        TimeSpan? recentAge,
        CancellationToken cancellationToken)
    {
        byte[]? key;
        try
        {
            // A key that can't be read gives InvalidKey; a missing key gives MissingKey. Neither
            // falls back to the cache.
            key = LocalKeyStorage.ReadConfigurationKey(dataDirectory);
        }
        catch (Exception exception)
            when (ConfigurationFiles.IsReadFailure(exception) || exception is CryptographicException)
        {
            throw new RemoteConfigurationException(RemoteConfigurationError.InvalidKey, exception);
        }
        if (key is null)
            throw new RemoteConfigurationException(RemoteConfigurationError.MissingKey);

        var cachePath = Path.Combine(dataDirectory, CacheFileName);
        var cached = ReadCache(cachePath, key);
        // A lifted comparison with a null recentAge is false, so plain loads and update checks
        // always ask the servers. Example: with recentAge of one hour, a copy written 20 minutes
        // ago is returned with no network call.
        if (cached is not null && DateTimeOffset.UtcNow - cached.FetchedAt < recentAge)
            return cached;

        foreach (var url in ossUrls)
        {
            // Addresses that ConfigurationUrls.Https rejects are skipped without a request.
            if (ConfigurationUrls.Https(url.OriginalString) is not { } address)
                continue;

            byte[] document;
            try
            {
                // The linked source adds the per-address timeout to the caller's token. The catch
                // filter then tells them apart: a timeout moves on, but cancellation by the caller
                // propagates.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(RequestTimeout);
                using var request = new HttpRequestMessage(HttpMethod.Get, address);
                ServiceHttp.SetJsonHeaders(request);
                // Reading headers only lets ReadLimitedAsync stream the body under the cap. An
                // oversized body throws ResponseTooLargeException, and the next address is tried.
                using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                    .ConfigureAwait(false);
                // A non-success status moves on to the next address without reading the body.
                if (!response.IsSuccessStatusCode)
                    continue;
                document = await ServiceHttp.ReadLimitedAsync(response.Content, DocumentLimit, timeout.Token)
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
                when (exception is HttpRequestException or IOException or ResponseTooLargeException
                    || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            {
                // This server gave no document; the next address is tried.
                continue;
            }

            // The first server that answers decides: a document that fails the check is an error,
            // not a reason to fall back to an older copy.
            var configuration = Open(document, key);
            // Open runs before this block, so a document that fails decryption or parsing never
            // replaces the cached copy.
            try
            {
                Directory.CreateDirectory(dataDirectory);
                // Writing to a uniquely named file and then moving it over the cache means a
                // reader never sees a half-written copy. The move also sets the write time that
                // ReadCache reports as FetchedAt.
                var temporary = cachePath + "." + Guid.NewGuid().ToString("N");
                File.WriteAllBytes(temporary, document);
                File.Move(temporary, cachePath, overwrite: true);
            }
            catch (Exception exception) when (ConfigurationFiles.IsReadFailure(exception))
            {
                // A copy that can't be kept only costs the fallback of a later load.
            }
            // The result is stamped with the current time, not the response's date.
            return new RemoteConfigurationResult(configuration, false, DateTimeOffset.UtcNow);
        }

        // When every address fails, or the list is empty, the cached copy is returned however old
        // it is, with IsCached true. Without one, the error is Unavailable.
        return cached ?? throw new RemoteConfigurationException(RemoteConfigurationError.Unavailable);
    }

    /// <summary>A missing copy, or one that no longer opens with the key, gives null.</summary>
    private static RemoteConfigurationResult? ReadCache(string path, byte[] key)
    {
        try
        {
            var configuration = Open(ConfigurationFiles.ReadLimited(path, DocumentLimit), key);
            // The UTC DateTime converts implicitly to a DateTimeOffset with zero offset.
            return new RemoteConfigurationResult(configuration, true, File.GetLastWriteTimeUtc(path));
        }
        catch (Exception exception)
            when (exception is RemoteConfigurationException || ConfigurationFiles.IsReadFailure(exception))
        {
            return null;
        }
    }

    /// <summary>
    /// Decrypts the envelope and parses the payload; crypto and read failures are rewrapped as
    /// InvalidDocument.
    /// </summary>
    private static RemoteConfiguration Open(byte[] document, byte[] key)
    {
        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(document, Json);
            // A JSON null envelope, or any version other than 1, is refused.
            if (envelope?.Version != 1)
                throw new FormatException();
            // GCM adds no padding, so the plaintext is exactly as long as the ciphertext. A tag
            // mismatch throws a CryptographicException, so a tampered or wrong-key document
            // becomes InvalidDocument.
            var plaintext = new byte[envelope.Ciphertext.Length];
            using (var aes = new AesGcm(key, tagSizeInBytes: 16))
                aes.Decrypt(envelope.Nonce, envelope.Ciphertext, envelope.Tag, plaintext);
            return Parse(JsonSerializer.Deserialize<Payload>(plaintext, Json) ?? throw new FormatException());
        }
        catch (Exception exception)
            when (ConfigurationFiles.IsReadFailure(exception) || exception is CryptographicException)
        {
            throw new RemoteConfigurationException(RemoteConfigurationError.InvalidDocument, exception);
        }
    }

    /// <summary>
    /// Every domain must be an absolute URI, and the website and download URLs must pass the HTTPS
    /// check, or parsing throws. Optional strings become empty strings and missing replacements an
    /// empty dictionary, but absent hidden node ids stay null.
    /// </summary>
    private static RemoteConfiguration Parse(Payload payload)
    {
        var windows = payload.Windows;
        return new RemoteConfiguration(
            payload.Domains.Select(domain => new Uri(domain, UriKind.Absolute)).ToArray(),
            ConfigurationUrls.Https(payload.Website) ?? throw new FormatException(),
            payload.CrispWebsiteId ?? "",
            new NodeVisibility(
                payload.NodeVisibility.ShowShadowsocks,
                payload.NodeVisibility.HiddenNodeIds?.ToHashSet(StringComparer.Ordinal)),
            payload.ServerReplacements ?? new Dictionary<string, string>(),
            new WindowsRelease(
                windows.Version,
                ConfigurationUrls.Https(windows.DownloadUrl) ?? throw new FormatException(),
                windows.ReleaseNotes,
                windows.Required,
                windows.MinimumVersion,
                windows.Sha256?.ToLowerInvariant() ?? ""),
            payload.GatewaySiteKey ?? "");
    }

    /// <summary>
    /// System.Text.Json reads each byte[] member from a Base64 string.
    /// </summary>
    private sealed record Envelope(int Version, byte[] Nonce, byte[] Ciphertext, byte[] Tag);

    /// <summary>
    /// Parameters without defaults are required under the serializer options, so a payload missing
    /// Domains, Website, NodeVisibility or Windows fails to deserialize.
    /// </summary>
    private sealed record Payload(
        string[] Domains,
        string Website,
        NodeVisibilityEntry NodeVisibility,
        WindowsEntry Windows,
        string? CrispWebsiteId = null,
        Dictionary<string, string>? ServerReplacements = null,
        string? GatewaySiteKey = null);

    private sealed record NodeVisibilityEntry(bool ShowShadowsocks, string[]? HiddenNodeIds = null);

    /// <summary>
    /// Version and DownloadUrl are required; Required defaults to false when absent.
    /// </summary>
    private sealed record WindowsEntry(
        string Version,
        string DownloadUrl,
        bool Required = false,
        string? ReleaseNotes = null,
        string? MinimumVersion = null,
        string? Sha256 = null);
}
