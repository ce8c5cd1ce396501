using CalroTor.Core.Connection;
using CalroTor.Core.Services;

namespace CalroTor.Windows;

/// <summary>
/// Turns the panel's subscription profile into the core's profile, leaving out the nodes that the
/// service configuration hides.
/// </summary>
internal static class MihomoProfileTransformer
{
    /// <summary>
    /// The panel client returns the profile already decrypted from the gateway, so it is parsed as
    /// it is. The state directory is where the core keeps its files; parsing writes nothing there.
    /// </summary>
    public static MihomoProfile CreateProfile(byte[] profile, NodeVisibility visibility, string stateDirectory) =>
        MihomoProfile.Parse(profile, visibility.ShowsShadowsocks, visibility.HiddenNodeIds, null, true);
}
