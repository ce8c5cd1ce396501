/*
 * Checks that ServiceHttp.ReadLimitedAsync returns a body only when it fits within a byte limit
 * and otherwise throws ResponseTooLargeException. The size may be known in advance from
 * Content-Length or only found while decoding.
 */
using System.IO.Compression;
using CalroTor.Core.Services;

namespace CalroTor.Core.Tests;

public class ServiceHttpTests
{
    private const int Limit = 1000;

    // A gzip body read the way the handler decodes it: no declared length, only decoded bytes.
    private static HttpContent Gzip(byte[] data)
    {
        var packed = new MemoryStream();
        using (var gzip = new GZipStream(packed, CompressionMode.Compress, leaveOpen: true))
            gzip.Write(data);
        packed.Position = 0;
        // StreamContent over a decompressing stream cannot compute its length, so the limit can
        // only be enforced on the decoded bytes as they arrive.
        return new StreamContent(new GZipStream(packed, CompressionMode.Decompress));
    }

    /// <summary>
    /// The cases are exactly at the limit, one byte over, and a small compressed body that decodes
    /// to 100,000 bytes.
    /// </summary>
    [Theory]
    [InlineData(Limit, false, false)]
    [InlineData(Limit + 1, false, true)]
    [InlineData(100_000, true, true)]
    public async Task ReadsNoMoreThanTheLimit(int size, bool compressed, bool refused)
    {
        var data = new byte[size];
        // Only the first Limit bytes are random and the rest are zero, so the 100,000-byte case
        // compresses small while decoding far past the limit.
        Random.Shared.NextBytes(data.AsSpan(0, Math.Min(size, Limit)));
        using var content = compressed ? Gzip(data) : new ByteArrayContent(data);
        var read = ServiceHttp.ReadLimitedAsync(content, Limit, CancellationToken.None);
        if (refused)
            await Assert.ThrowsAsync<ResponseTooLargeException>(() => read);
        else
            Assert.Equal(data, await read);
    }

    [Fact]
    public async Task RefusesADeclaredLengthBeforeReading()
    {
        // The body is no valid gzip, so reading it would throw something else.
        using var content = new StreamContent(new GZipStream(new MemoryStream([1, 2, 3]), CompressionMode.Decompress));
        // The declared length alone exceeds the limit, so the refusal has to come before any read.
        content.Headers.ContentLength = Limit + 1;
        await Assert.ThrowsAsync<ResponseTooLargeException>(() => ServiceHttp.ReadLimitedAsync(content, Limit, CancellationToken.None));
    }
}
