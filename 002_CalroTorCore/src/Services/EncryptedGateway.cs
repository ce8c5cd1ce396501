using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace CalroTor.Core.Services;

/// <summary>
/// Carries the panel's user API through the service's gateways. Each request is sealed with
/// AES-256-GCM under a key derived from the gateway key, and each answer is sealed to that request
/// (its nonce is bound in) and signed by the panel, so a replayed, altered or foreign answer fails.
/// </summary>
/// <remarks>
/// Request: POST {base}/gateway, body = nonce(12) ‖ ciphertext ‖ tag(16) of the JSON
/// {method, path, form, authorization, time}. Answer: nonce(12) ‖ ciphertext ‖ tag(16) of the JSON
/// {status, time, body, signature}, sealed with the request nonce as associated data. The panel
/// signs "status\ntime\nrequest nonce (base64)\n" followed by the body with ECDSA P-256/SHA-256.
/// </remarks>
internal sealed class EncryptedGateway
{
    internal const string ConfigurationPath = "/api/v1/guest/comm/config";
    // The profile travels as base64 inside the envelope, so the ceiling sits well above its 2 MiB.
    private const int ResponseLimit = 4 << 20;
    private static readonly TimeSpan AttemptTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan AllowedSkew = TimeSpan.FromMinutes(5);
    private static readonly byte[] RequestLabel = "calrotor-gateway/1 request"u8.ToArray();
    private static readonly byte[] ResponseLabel = "calrotor-gateway/1 response"u8.ToArray();

    private readonly Uri[] bases;
    private readonly byte[] key;
    private readonly HttpClient http = ServiceHttp.CreateClient(TimeSpan.FromSeconds(10));
    private AsymmetricKeyParameter? panelKey;

    public EncryptedGateway(Uri[] panelBases, string gatewayKey, IReadOnlyList<ProductInfoHeaderValue>? userAgent = null)
    {
        if (panelBases.Length == 0) throw new ArgumentException("No gateway base.", nameof(panelBases));
        bases = panelBases;
        key = DeriveKey(gatewayKey);
        // Every request carries the same user agent, so the client sends it by default.
        if (userAgent is not null)
            foreach (var product in userAgent) http.DefaultRequestHeaders.UserAgent.Add(product);
    }

    /// <summary>
    /// The origin of the first base. Every base fronts the same panel, so this names it whichever
    /// base answers, and a session saved under it survives a failover.
    /// </summary>
    public Uri Origin => new(bases[0].GetLeftPart(UriPartial.Authority));

    /// <summary>The gateway and the panel derive the same AES key from the site key.</summary>
    private static byte[] DeriveKey(string gatewayKey)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(gatewayKey), 32,
            "calrotor-gateway"u8.ToArray(), "aes-256-gcm"u8.ToArray());

    /// <summary>
    /// Sends one panel call and returns the panel's status and body once both are verified. GET
    /// calls carry their query in the path; POST calls carry the form.
    /// </summary>
    public async Task<(int Status, byte[] Body)> SendAsync(HttpMethod method, string path, string? authorization,
        IReadOnlyDictionary<string, string>? form, CancellationToken cancellationToken)
    {
        // The panel's key is pinned before the first call: the configuration answer, which only a
        // holder of the gateway key can seal, is checked against the key it carries, and every
        // later answer against that key.
        var signingKey = panelKey ?? await PinAsync(cancellationToken).ConfigureAwait(false);
        var answer = await ExchangeAsync(method, path, authorization, form, cancellationToken).ConfigureAwait(false);
        Verify(answer, signingKey);
        return (answer.Status, answer.Body);
    }

    private async Task<AsymmetricKeyParameter> PinAsync(CancellationToken cancellationToken)
    {
        var answer = await ExchangeAsync(HttpMethod.Get, ConfigurationPath, null, null, cancellationToken).ConfigureAwait(false);
        if (answer.Status != 200)
            throw new PanelException(PanelErrorKind.Unavailable, null, null, answer.Status);
        AsymmetricKeyParameter? signingKey;
        try
        {
            // The public configuration carries the panel's key (PanelPublicConfiguration.PublicKeyPem).
            using var document = JsonDocument.Parse(answer.Body);
            var pem = document.RootElement.GetProperty("data").GetProperty("public_key").GetString() ?? "";
            signingKey = new PemReader(new StringReader(pem)).ReadObject() as AsymmetricKeyParameter;
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or IOException
            or ArgumentException or SecurityUtilityException)
        {
            throw new PanelException(PanelErrorKind.UntrustedResponse, null, null, answer.Status, exception);
        }
        if (signingKey is null or { IsPrivate: true })
            throw new PanelException(PanelErrorKind.UntrustedResponse, null, null, answer.Status);
        Verify(answer, signingKey);
        // A concurrent first call may have pinned already; a different key then is not trusted.
        if (Interlocked.CompareExchange(ref panelKey, signingKey, null) is { } earlier && !earlier.Equals(signingKey))
            throw new PanelException(PanelErrorKind.UntrustedResponse, null, null, answer.Status);
        return signingKey;
    }

    private static void Verify(Answer answer, AsymmetricKeyParameter signingKey)
    {
        bool valid;
        try
        {
            var signer = SignerUtilities.GetSigner("SHA-256withECDSA");
            signer.Init(false, signingKey);
            var header = Encoding.UTF8.GetBytes($"{answer.Status}\n{answer.Time}\n{Convert.ToBase64String(answer.RequestNonce)}\n");
            signer.BlockUpdate(header, 0, header.Length);
            signer.BlockUpdate(answer.Body, 0, answer.Body.Length);
            valid = signer.VerifySignature(answer.Signature);
        }
        catch (Exception exception) when (exception is CryptoException or ArgumentException or InvalidCastException)
        {
            valid = false;
        }
        if (!valid || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - answer.Time) > AllowedSkew.TotalSeconds)
            throw new PanelException(PanelErrorKind.UntrustedResponse, null, null, answer.Status);
    }

    /// <summary>Tries each gateway in turn; a network failure, timeout or 5xx moves on to the next.</summary>
    private async Task<Answer> ExchangeAsync(HttpMethod method, string path, string? authorization,
        IReadOnlyDictionary<string, string>? form, CancellationToken cancellationToken)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var sealedRequest = Seal(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["method"] = method.Method,
            ["path"] = path,
            ["form"] = form,
            ["authorization"] = string.IsNullOrEmpty(authorization) ? null : authorization,
            ["time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        }), nonce, RequestLabel);

        Exception? failure = null;
        int? failedStatus = null;
        foreach (var gatewayBase in bases)
        {
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            attempt.CancelAfter(AttemptTimeout);
            byte[] body;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(gatewayBase.AbsoluteUri.TrimEnd('/') + "/gateway"))
                {
                    Content = new ByteArrayContent(sealedRequest),
                };
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attempt.Token).ConfigureAwait(false);
                if ((int)response.StatusCode >= 500)
                {
                    failedStatus = (int)response.StatusCode;
                    continue;
                }
                // A gateway that refuses the envelope itself refuses it for every base alike.
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new PanelException(PanelErrorKind.InvalidRequest, null, null, (int)response.StatusCode);
                body = await ServiceHttp.ReadLimitedAsync(response.Content, ResponseLimit, attempt.Token).ConfigureAwait(false);
            }
            catch (ResponseTooLargeException exception)
            {
                throw new PanelException(PanelErrorKind.ResponseTooLarge, null, null, 200, exception);
            }
            catch (Exception exception) when (exception is HttpRequestException or IOException
                || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            {
                failure = exception;
                continue;
            }
            return Open(body, nonce);
        }
        throw new PanelException(PanelErrorKind.Unavailable, null, null, failedStatus, failure);
    }

    private Answer Open(byte[] sealedAnswer, byte[] requestNonce)
    {
        try
        {
            var plain = Unseal(sealedAnswer, [.. ResponseLabel, .. requestNonce]);
            using var document = JsonDocument.Parse(plain);
            var root = document.RootElement;
            return new Answer(root.GetProperty("status").GetInt32(), root.GetProperty("time").GetInt64(),
                root.GetProperty("body").GetBytesFromBase64(), root.GetProperty("signature").GetBytesFromBase64(), requestNonce);
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or KeyNotFoundException
            or InvalidOperationException or FormatException)
        {
            throw new PanelException(PanelErrorKind.UntrustedResponse, null, null, 200, exception);
        }
    }

    private byte[] Seal(byte[] plain, byte[] nonce, byte[] associatedData)
    {
        var output = new byte[12 + plain.Length + 16];
        nonce.CopyTo(output, 0);
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, plain, output.AsSpan(12, plain.Length), output.AsSpan(12 + plain.Length), associatedData);
        return output;
    }

    private byte[] Unseal(byte[] sealedData, byte[] associatedData)
    {
        if (sealedData.Length < 28) throw new CryptographicException("The envelope is too short.");
        var plain = new byte[sealedData.Length - 28];
        using var aes = new AesGcm(key, 16);
        aes.Decrypt(sealedData.AsSpan(0, 12), sealedData.AsSpan(12, plain.Length), sealedData.AsSpan(^16), plain, associatedData);
        return plain;
    }

    private sealed record Answer(int Status, long Time, byte[] Body, byte[] Signature, byte[] RequestNonce);
}
