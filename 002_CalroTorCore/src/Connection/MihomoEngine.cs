namespace CalroTor.Core.Connection;

// SKELETON: signatures only, filled by the connection issue.
internal sealed class MihomoEngine : IAsyncDisposable
{
    public MihomoEngine(string workRoot, string corePath, string installationId) => throw new NotImplementedException();
    public static bool IsWindowsElevated => throw new NotImplementedException();
    public static string? GetProtectedRunDirectory(string installationId) => throw new NotImplementedException();
    public static void TryDeleteRun(string runDirectory) => throw new NotImplementedException();
    public bool IsRunning => throw new NotImplementedException();
    public Task<int> StartAsync(MihomoProfile profile, string? selectedCoreName, RouteMode mode, int? port, CancellationToken cancellationToken, bool tun) => throw new NotImplementedException();
    public Task<ProbeResult> VerifyAsync(MihomoProfile profile, string nodeId, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task SelectAsync(string resolvedName, bool closeConnections, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task SetModeAsync(RouteMode mode, bool closeConnections, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task EnableTunAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<bool> IsTunActiveAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    public IAsyncEnumerable<TrafficRates> TrafficAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    public ValueTask DisposeAsync() => throw new NotImplementedException();

    internal sealed record ProbeResult(string Resolved, int Delay);
}
