using System.IO;

namespace CalroTor.Windows;

/// <summary>
/// Where this installation keeps its files for the current user.
/// </summary>
internal static class AppInstallation
{
    /// <summary>
    /// The proxy core's state: the connection keeps its run directories below it.
    /// </summary>
    public static string MihomoStateDirectory => Path.Combine(App.UserDataDirectory, "mihomo");
}
