using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using CalroTor.Core.Connection;
using Microsoft.Win32;

namespace CalroTor.Windows.Platform;

/// <summary>
/// The current user's WinINet proxy settings. Prepare writes the settings it finds to a file in
/// the data directory, so a later start can still restore them after a crash or a log-off.
/// </summary>
internal sealed class WindowsSystemProxy(string dataDirectory) : ISystemProxy
{
    private const string SettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const int SettingsChanged = 39; // INTERNET_OPTION_SETTINGS_CHANGED
    private const int Refresh = 37; // INTERNET_OPTION_REFRESH
    private readonly string savedPath = Path.Combine(dataDirectory, "system-proxy.json");
    private string? server;

    /// <summary>
    /// A value that was absent is saved as null and deleted again on restore.
    /// </summary>
    private sealed record SavedSettings(int? ProxyEnable, string? ProxyServer, string? ProxyOverride, string? AutoConfigURL);

    public void Prepare()
    {
        // A file that is already there holds the user's own settings from before an earlier
        // connection; taking a new copy now could save this app's proxy in their place.
        if (File.Exists(savedPath)) return;
        using var key = OpenSettings();
        var saved = new SavedSettings(key.GetValue("ProxyEnable") as int?, key.GetValue("ProxyServer") as string,
            key.GetValue("ProxyOverride") as string, key.GetValue("AutoConfigURL") as string);
        Directory.CreateDirectory(dataDirectory);
        // Written beside the destination and moved over it, so a crash never leaves half a file.
        DesktopStorage.WriteAtomically(savedPath, JsonSerializer.SerializeToUtf8Bytes(saved));
    }

    public void Enable(int port)
    {
        server = "127.0.0.1:" + port;
        using (var key = OpenSettings())
        {
            key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
            key.SetValue("ProxyServer", server);
            key.SetValue("ProxyOverride", "localhost;127.*;<local>");
            // A configuration script would take precedence over the proxy server.
            key.DeleteValue("AutoConfigURL", false);
        }
        NotifyChanged();
    }

    public void Restore()
    {
        server = null;
        // Without a saved file this app has changed nothing, so there is nothing to restore.
        if (!File.Exists(savedPath)) return;
        var saved = JsonSerializer.Deserialize<SavedSettings>(File.ReadAllBytes(savedPath))
            ?? throw new InvalidDataException("The saved proxy settings are unreadable.");
        using (var key = OpenSettings())
        {
            Put(key, "ProxyEnable", saved.ProxyEnable);
            Put(key, "ProxyServer", saved.ProxyServer);
            Put(key, "ProxyOverride", saved.ProxyOverride);
            Put(key, "AutoConfigURL", saved.AutoConfigURL);
        }
        NotifyChanged();
        // Deleted only once the settings are back, so a failed restore can be tried again.
        File.Delete(savedPath);
    }

    public bool IsApplied()
    {
        using var key = OpenSettings();
        return server is not null && key.GetValue("ProxyEnable") is 1 &&
               key.GetValue("ProxyServer") as string == server && key.GetValue("AutoConfigURL") is null;
    }

    private static RegistryKey OpenSettings() => Registry.CurrentUser.CreateSubKey(SettingsKey, true);

    private static void Put(RegistryKey key, string name, object? value)
    {
        if (value is null) key.DeleteValue(name, false);
        else key.SetValue(name, value);
    }

    /// <summary>
    /// Tells running programs that use WinINet to read the changed settings.
    /// </summary>
    private static void NotifyChanged()
    {
        InternetSetOption(0, SettingsChanged, 0, 0);
        InternetSetOption(0, Refresh, 0, 0);
    }

    [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool InternetSetOption(nint internet, int option, nint buffer, int length);
}
