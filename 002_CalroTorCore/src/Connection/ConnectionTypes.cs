namespace CalroTor.Core.Connection;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    /// <summary>
    /// A proxy setting or core process could not be released; only a restore may follow.
    /// </summary>
    RestorationRequired
}

/// <summary>
/// Smart routes by the profile's rules; Global sends everything through the node, by TUN on Windows.
/// </summary>
public enum RouteMode
{
    Smart,
    Global
}

/// <summary>
/// One node of the subscription profile. Id is the subscription's name for it.
/// </summary>
public sealed record ProxyNode(
    string Id,
    string Name,
    string Region,
    string? Code,
    int? Latency,
    IReadOnlyList<string>? Tags)
{
    /// <summary>
    /// The two-letter country code for the flag sprite, or null when Code is not one.
    /// </summary>
    public string? FlagCode => Code?.Trim() is { Length: 2 } code && code.All(char.IsAsciiLetter)
        ? code.ToUpperInvariant()
        : null;
}

/// <summary>
/// Bytes per second through the core, as its traffic stream reports them.
/// </summary>
public sealed record TrafficRates(long UploadBytesPerSecond, long DownloadBytesPerSecond);

/// <summary>
/// The Windows system proxy (or any other) that the connection points at the core's local port.
/// </summary>
public interface ISystemProxy
{
    /// <summary>Remembers the current settings so that Restore can bring them back.</summary>
    void Prepare();

    void Enable(int port);

    void Restore();

    /// <summary>Tells whether the settings still point at the port given to Enable.</summary>
    bool IsApplied();
}

public enum CoreFailure
{
    Missing,
    StartFailed,
    Stopped,
    ControllerFailed,
    NoProbeResponse,
    ProcessChangeFailed
}

/// <summary>
/// Its message is shown to users as it is.
/// </summary>
public sealed class CoreException(CoreFailure failure, Exception? innerException = null)
    : Exception(Describe(failure), innerException)
{
    public CoreFailure Failure { get; } = failure;

    private static string Describe(CoreFailure failure) => failure switch
    {
        CoreFailure.Missing => "The proxy core is missing. Reinstall the client.",
        CoreFailure.StartFailed => "The proxy core could not start.",
        CoreFailure.Stopped => "The proxy core stopped unexpectedly. Reconnect to continue.",
        CoreFailure.ControllerFailed => "The proxy core did not respond.",
        CoreFailure.NoProbeResponse => "The node did not respond. Choose another node and try again.",
        CoreFailure.ProcessChangeFailed => "The proxy core could not apply the change. Reconnect to continue.",
        _ => "The proxy core failed."
    };
}

/// <summary>
/// The addresses that the Windows tunnel routes: every IPv4 and IPv6 address, split in halves so
/// that the routes take precedence over the default route without replacing it.
/// </summary>
public static class WindowsTun
{
    public static IReadOnlyList<string> RoutePrefixes { get; } =
        ["0.0.0.0/1", "128.0.0.0/1", "::/1", "8000::/1"];
}
