/*
 * Builds HttpClient instances that never follow redirects or keep cookies, and marks requests as
 * JSON with caching disabled. It reads response bodies into memory under a byte ceiling and throws
 * ResponseTooLargeException once that ceiling is crossed.
 */
using System.Net;
using System.Net.Http.Headers;
using System.IO;

namespace CalroTor.Core.Services;

/// <summary>Creates fail-closed HTTP clients with bounded compression and response handling.</summary>
internal static class ServiceHttp
{
    public static HttpClient CreateClient(TimeSpan connectTimeout, bool useProxy = true, IWebProxy? proxy = null)
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = useProxy,
            Proxy = proxy,
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = connectTimeout,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        };

        // With no client-wide timeout, a request is bounded only by its connect timeout and the
        // caller's cancellation token.
        return new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public static void SetJsonHeaders(HttpRequestMessage request)
    {
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
    }

    /// <summary>Reads decoded content without allowing decompression to exceed the response ceiling.</summary>
    public static async Task<byte[]> ReadLimitedAsync(HttpContent content, int sizeLimit, CancellationToken cancellationToken)
    {
        // A declared length over the limit fails early. An absent length compares false and falls
        // through to counting.
        if (content.Headers.ContentLength > sizeLimit)
            throw new ResponseTooLargeException();

        await using var source = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var destination = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            var read = await source.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
            if (read is 0)
                return destination.ToArray();
            // Decoded bytes are counted because the declared length describes the compressed body.
            // With limit 1000 and 900 bytes held, a 200-byte read throws before anything is
            // written.
            if (destination.Length + read > sizeLimit)
                throw new ResponseTooLargeException();
            destination.Write(buffer, 0, read);
        }
    }
}

internal sealed class ResponseTooLargeException : Exception;
