using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace CalroTor.Core.Connection;

/// <summary>
/// One run of the proxy core (mihomo): its process, its run directory and its external controller,
/// which listens on 127.0.0.1 and takes the run's secret as a bearer token.
/// </summary>
internal sealed class MihomoEngine : IAsyncDisposable
{
    /// <summary>
    /// The address the core fetches through a node to measure its delay, and how long it may take.
    /// </summary>
    private const string ProbeUrl = "https://www.gstatic.com/generate_204";
    private const int ProbeTimeout = 5000;
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(10);
    private readonly string workRoot;
    private readonly string corePath;
    private readonly string installationId;
    // The controller is local, so no proxy (perhaps the one this core serves) may stand between.
    private readonly HttpClient controller = new(new SocketsHttpHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(15) };
    private Process? process;
    private string? runDirectory;

    public MihomoEngine(string workRoot, string corePath, string installationId)
    {
        this.workRoot = workRoot;
        this.corePath = corePath;
        this.installationId = installationId;
    }

    public static bool IsWindowsElevated => OperatingSystem.IsWindows() && Environment.IsPrivilegedProcess;

    /// <summary>
    /// An elevated core reads its configuration from the install location that the installer
    /// registered under HKLM, which standard users cannot change. Null off Windows or when the
    /// client is not installed.
    /// </summary>
    public static string? GetProtectedRunDirectory(string installationId)
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
            Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
        using var uninstall = machine.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{installationId}");
        return uninstall?.GetValue("InstallLocation", null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string location
            && Path.IsPathFullyQualified(location) ? Path.Combine(location, "core-runs") : null;
    }

    /// <summary>
    /// A directory that cannot be deleted now is left for the next start's recovery.
    /// </summary>
    public static void TryDeleteRun(string runDirectory)
    {
        try { Directory.Delete(runDirectory, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public bool IsRunning => process is { HasExited: false };

    /// <summary>
    /// Starts the core on the requested local port, or on a free one, and returns that port once the
    /// core listens on it. selectedCoreName, when given, is chosen in the GLOBAL group.
    /// </summary>
    public async Task<int> StartAsync(MihomoProfile profile, string? selectedCoreName, RouteMode mode, int? port, CancellationToken cancellationToken, bool tun)
    {
        if (string.IsNullOrEmpty(corePath) || !File.Exists(corePath)) throw new CoreException(CoreFailure.Missing);
        int localPort = port ?? FreePort(), controllerPort = FreePort();
        string secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        string root = (IsWindowsElevated ? GetProtectedRunDirectory(installationId) : null) ?? workRoot;
        runDirectory = Path.Combine(root, $"run-{Guid.NewGuid():N}");
        Directory.CreateDirectory(runDirectory);
        string configuration = Path.Combine(runDirectory, "config.yaml");
        // The tunnel adapter is named after the installation.
        await File.WriteAllTextAsync(configuration,
            profile.Configuration(localPort, controllerPort, secret, mode, tun ? installationId : null), cancellationToken);
        controller.BaseAddress = new Uri($"http://127.0.0.1:{controllerPort}/");
        controller.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", secret);
        var start = new ProcessStartInfo(corePath) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = runDirectory };
        foreach (string argument in new[] { "-d", runDirectory, "-f", configuration }) start.ArgumentList.Add(argument);
        try { process = Process.Start(start); }
        catch (Win32Exception ex) { throw new CoreException(CoreFailure.StartFailed, ex); }

        // The controller can answer before the listeners are up, so the core is ready once it
        // reports the mixed port it was given. It reports 0 while that port could not be bound.
        var waited = Stopwatch.StartNew();
        while (true)
        {
            if (!IsRunning || waited.Elapsed > StartTimeout) throw new CoreException(CoreFailure.StartFailed);
            try
            {
                using var response = await controller.GetAsync("configs", cancellationToken);
                if (response.IsSuccessStatusCode &&
                    (await response.Content.ReadFromJsonAsync<CoreConfigs>(cancellationToken))?.MixedPort == localPort) break;
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException ||
                ex is TaskCanceledException && !cancellationToken.IsCancellationRequested) { }
            await Task.Delay(100, cancellationToken);
        }
        if (selectedCoreName is not null) await SelectAsync(selectedCoreName, false, cancellationToken);
        return localPort;
    }

    /// <summary>
    /// Measures the node's delay through the core. A node whose host was replaced falls back to
    /// its original host when the replacement does not answer; Resolved is the core's name of the
    /// one that answered.
    /// </summary>
    public async Task<ProbeResult> VerifyAsync(MihomoProfile profile, string nodeId, CancellationToken cancellationToken)
    {
        foreach (string? name in new[] { profile.CoreName(nodeId), profile.OriginalName(nodeId) })
        {
            if (name is null) continue;
            using var response = await SendAsync(HttpMethod.Get,
                $"proxies/{Uri.EscapeDataString(name)}/delay?url={Uri.EscapeDataString(ProbeUrl)}&timeout={ProbeTimeout}",
                cancellationToken, probe: true);
            if (response.IsSuccessStatusCode &&
                (await response.Content.ReadFromJsonAsync<DelayAnswer>(cancellationToken))?.Delay is > 0 and var delay)
                return new ProbeResult(name, delay);
        }
        throw new CoreException(CoreFailure.NoProbeResponse);
    }

    /// <summary>
    /// closeConnections ends the connections opened through the previous choice, so that clients
    /// reconnect through the new one.
    /// </summary>
    public async Task SelectAsync(string resolvedName, bool closeConnections, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Put, "proxies/GLOBAL", cancellationToken,
            new { name = resolvedName }, CoreFailure.ProcessChangeFailed);
        if (closeConnections) await CloseConnectionsAsync(cancellationToken);
    }

    public async Task SetModeAsync(RouteMode mode, bool closeConnections, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Patch, "configs", cancellationToken,
            new { mode = mode == RouteMode.Global ? "global" : "rule" }, CoreFailure.ProcessChangeFailed);
        if (closeConnections) await CloseConnectionsAsync(cancellationToken);
    }

    private async Task CloseConnectionsAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Delete, "connections", cancellationToken,
            failure: CoreFailure.ProcessChangeFailed);
    }

    public async Task EnableTunAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Patch, "configs", cancellationToken, new { tun = new { enable = true } });
    }

    public async Task<bool> IsTunActiveAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, "configs", cancellationToken);
        return (await response.Content.ReadFromJsonAsync<CoreConfigs>(cancellationToken))?.Tun?.Enable is true;
    }

    /// <summary>
    /// The core writes one JSON line a second with the bytes sent and received in it. The stream
    /// ends when the core closes it.
    /// </summary>
    public async IAsyncEnumerable<TrafficRates> TrafficAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, "traffic", cancellationToken,
            completion: HttpCompletionOption.ResponseHeadersRead);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken));
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
            if (line.Length > 0 && JsonSerializer.Deserialize<TrafficAnswer>(line, JsonSerializerOptions.Web) is { } sample)
                yield return new TrafficRates(sample.Up, sample.Down);
    }

    /// <summary>
    /// A call that the core cannot take or refuses ends in CoreException with the given failure,
    /// or Stopped once the core has exited. A probe's answer that the node did not respond (503 or
    /// 504) is returned for the caller to read.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, CancellationToken cancellationToken,
        object? body = null, CoreFailure failure = CoreFailure.ControllerFailed, bool probe = false,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        using var request = new HttpRequestMessage(method, path)
        {
            // A sized body rather than a chunked one, which every controller reads.
            Content = body is null ? null : new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        HttpResponseMessage response;
        try { response = await controller.SendAsync(request, completion, cancellationToken); }
        catch (Exception ex) when (ex is HttpRequestException ||
            ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            throw new CoreException(IsRunning ? failure : CoreFailure.Stopped, ex);
        }
        if (response.IsSuccessStatusCode ||
            probe && response.StatusCode is HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout) return response;
        response.Dispose();
        throw new CoreException(IsRunning ? failure : CoreFailure.Stopped);
    }

    private static int FreePort()
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Stops the core and deletes its run directory. Throws when the process cannot be stopped,
    /// and may then be called again.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (process is not null)
        {
            if (!process.HasExited) process.Kill(true);
            using (var wait = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                await process.WaitForExitAsync(wait.Token);
            process.Dispose();
            process = null;
        }
        controller.Dispose();
        if (runDirectory is not null) TryDeleteRun(runDirectory);
        runDirectory = null;
    }

    internal sealed record ProbeResult(string Resolved, int Delay);

    private sealed record CoreConfigs([property: JsonPropertyName("mixed-port")] int MixedPort, TunState? Tun);

    private sealed record TunState(bool Enable);

    private sealed record DelayAnswer(int Delay);

    private sealed record TrafficAnswer(long Up, long Down);
}
