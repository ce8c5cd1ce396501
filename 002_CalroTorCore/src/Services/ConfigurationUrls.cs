/*
 * Validates configuration URLs as absolute or base-relative HTTPS addresses. Gateway builds on
 * Https and also forbids queries, fragments, encoded separators and dot segments in the path. Both
 * return null on any rejected input instead of throwing.
 */
namespace CalroTor.Core.Services;

/// <summary>Strict configuration URL policy parsing.</summary>
internal static class ConfigurationUrls
{
    /// <summary>Accepts only network-free HTTPS configuration addresses.</summary>
    public static Uri? Https(string raw, Uri? baseUri = null, bool allowFragment = true, int maxBytes = 2048)
    {
        var value = raw.Trim();
        if (value.Length == 0 || System.Text.Encoding.UTF8.GetByteCount(value) > maxBytes
            || value.Any(c => char.IsControl(c) || c == '\\'))
            return null;

        // A relative value is resolved against baseUri. The result must still be HTTPS with a
        // host, no user info and a port from 1 to 65535.
        var parsed = (baseUri is null ? Uri.TryCreate(value, UriKind.Absolute, out var absolute) : Uri.TryCreate(baseUri, value, out absolute))
            && absolute is not null && absolute.Scheme == Uri.UriSchemeHttps && absolute.Host.Length > 0
            && absolute.UserInfo.Length == 0 && absolute.Port is >= 1 and <= 65_535;
        if (!parsed || (!allowFragment && value.Contains('#')))
            return null;

        // Any '@' left in the authority is refused, even when UserInfo came back empty.
        var authority = absolute!.AbsoluteUri.AsSpan("https://".Length);
        var end = authority.IndexOfAny('/', '?', '#');
        if (end >= 0)
            authority = authority[..end];
        return authority.Contains('@') ? null : absolute;
    }

    /// <summary>Returns a network-free HTTPS API origin with no query or traversal suffix.</summary>
    public static Uri? Gateway(string raw)
    {
        var value = raw.Trim().TrimEnd('/');
        var uri = Https(value, allowFragment: false);
        if (uri is null || value.Contains('?'))
            return null;

        var pathStart = value.IndexOf('/', value.IndexOf("://", StringComparison.Ordinal) + 3);
        if (pathStart < 0)
            return uri;

        var suffix = value[pathStart..];
        // Reject traversal and encoded path separators before HttpClient can normalize or resend them.
        if (suffix.Contains("%2f", StringComparison.OrdinalIgnoreCase)
            || suffix.Contains("%5c", StringComparison.OrdinalIgnoreCase)
            || Uri.UnescapeDataString(suffix).Split('/').Any(part => part is "." or ".."))
            return null;
        return uri;
    }
}
