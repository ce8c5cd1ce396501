using System.Text.RegularExpressions;

namespace CalroTor.Windows;

/// SemVer-2 without an external package (.NET has no built-in comparer).
/// Build metadata is ignored entirely (SemVer says so); a prerelease ranks
/// below the release with the same numeric core.
internal sealed partial record ReleaseVersion(Version Number, string[] Prerelease) : IComparable<ReleaseVersion>
{
    public static ReleaseVersion? Parse(string? text)
    {
        var match = Pattern().Match(text ?? "");
        if (!match.Success) return null;
        var parts = match.Groups["number"].Value.Split('.');
        var fields = new int[4];
        // A field too large for int makes the whole parse return null instead of overflowing.
        for (var i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out fields[i])) return null;
        var suffix = match.Groups["prerelease"].Value;
        var tokens = suffix.Length == 0 ? [] : suffix.Split('.');
        // SemVer 2.0 makes a leading zero on a multi-digit numeral invalid.
        if (tokens.Any(identifier => identifier.Length >= 2 && identifier[0] == '0' && Numeric(identifier)))
            return null;
        return new(new(fields[0], fields[1], fields[2], fields[3]), tokens);
    }

    public int CompareTo(ReleaseVersion? other)
    {
        if (other is null) return 1;
        var core = Number.CompareTo(other.Number);
        if (core != 0) return core;
        if (Prerelease.Length == 0 || other.Prerelease.Length == 0)
            return (Prerelease.Length == 0).CompareTo(other.Prerelease.Length == 0);
        for (var i = 0; i < Math.Min(Prerelease.Length, other.Prerelease.Length); i++)
        {
            var a = Prerelease[i];
            var b = other.Prerelease[i];
            int identifier;
            if (Numeric(a))
            {
                // Numeric identifiers rank below alphanumeric ones.
                if (!Numeric(b)) identifier = -1;
                else if (a.Length != b.Length) identifier = a.Length.CompareTo(b.Length);
                else identifier = string.CompareOrdinal(a, b);
            }
            else
            {
                identifier = Numeric(b) ? 1 : string.CompareOrdinal(a, b);
            }
            if (identifier != 0) return identifier;
        }
        // When all shared identifiers are equal, the longer list ranks higher: "alpha" <
        // "alpha.1".
        return Prerelease.Length.CompareTo(other.Prerelease.Length);
    }

    // Record equality would compare the prerelease array by reference; the same identifiers are equal.
    public bool Equals(ReleaseVersion? other) => CompareTo(other) == 0;

    public override int GetHashCode() => HashCode.Combine(Number, string.Join('.', Prerelease));

    private static bool Numeric(string identifier) => identifier.All(char.IsAsciiDigit);

    /// <summary>
    /// Build metadata is matched but not captured, so "1.0+a" and "1.0+b" compare equal.
    /// </summary>
    [GeneratedRegex(@"\A[vV]?(?<number>[0-9]+(?:\.[0-9]+){0,3})(?:-(?<prerelease>[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?\z", RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();
}
