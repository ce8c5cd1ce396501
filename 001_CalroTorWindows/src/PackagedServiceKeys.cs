using System.Security.Cryptography;

namespace CalroTor.Windows;

/// <summary>Reads service keys packaged with the release.</summary>
internal static partial class PackagedServiceKeys
{
    private const string EnvelopeResource = "CalroTor.Windows.Release.ServiceKeyEnvelope";
    private const string MaterialResource = "CalroTor.Windows.Release.ServiceKeyMaterial";
    /// <summary>
    /// All lengths are counted in bytes. 32 bytes is 256 bits.
    /// </summary>
    private const int MaterialLength = 32;
    private const int NonceLength = 12;
    private const int TagLength = 16;
    private const int EnvelopeHeaderLength = 29;
    private const int MaxEnvelopeLength = 8192;

    /// <summary>
    /// Each accessor reads one named entry and may return null.
    /// </summary>
    public static string? ReadMasterKey() => Read("master_key");
    public static string? ReadGatewayKey() => Read("gateway_site_key");

    /// <summary>
    /// This build embeds neither the key envelope nor its material, so every entry reads as
    /// absent and the callers fall back to their other keys.
    /// </summary>
    private static string? Read(string entryName) => null;
}
