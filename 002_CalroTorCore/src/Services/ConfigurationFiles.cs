/*
 * Loads a configuration file as one bounded byte array, optionally decoded as strict UTF-8 text.
 * It also sorts the exceptions callers should treat as a failed read.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace CalroTor.Core.Services;

/// <summary>Reads the exact configuration bytes that will later be attested or finalized.</summary>
internal static class ConfigurationFiles
{
    internal static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static string ReadText(string path, int limit)
        => StrictUtf8.GetString(ReadLimited(path, limit)).TrimStart('\uFEFF');

    public static byte[] ReadLimited(string path, int limit)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // An empty file, or one longer than limit, is refused before any buffer is allocated.
        if (stream.Length <= 0 || stream.Length > limit)
            throw new FormatException();

        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        // A byte past the measured length means the file grew while it was read, so that snapshot
        // is refused.
        if (stream.ReadByte() is not -1)
            throw new FormatException();
        return bytes;
    }

    public static bool IsReadFailure(Exception error)
        => error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException
            or JsonException or FormatException or InvalidOperationException or KeyNotFoundException or OverflowException;
}
