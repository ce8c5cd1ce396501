/*
 * Runs a ConnectionManager against a real core process and a RecordingProxy, and checks its state,
 * status text, proxy calls and run folders. Each test instance gets a fresh temporary state folder
 * and two loopback echo listeners to act as nodes. InitializeAsync builds a three-node profile
 * from their ports and hands it to the manager before any test runs. A core's run folder under
 * core-runs is expected to exist only while that core runs, so most tests end by asserting that
 * none is left. CoreAsync reads the running core's config.yaml and queries its controller
 * directly, to confirm what the manager changed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CalroTor.Core.Connection;

namespace CalroTor.Core.Tests;

/// <summary>
/// The connection jobs through ConnectionManager, with the core stand-in (stubs/CoreStandIn, built
/// beside the tests) as the proxy core. Nodes a and b are echo listeners; c refuses. It shares
/// StartToConnectionTests' collection, so their cores never run side by side and
/// EndsTheConnectionWhenTheCoreExits finds only its own.
/// </summary>
[Collection(StandInCollection.Name)]
public sealed class ConnectionTests : IAsyncLifetime
{
    internal static readonly string CorePath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "CoreStandIn.exe" : "CoreStandIn");
    /// <summary>
    /// The folder is new for each test instance and is deleted recursively in DisposeAsync.
    /// </summary>
    private readonly string state = Directory.CreateTempSubdirectory("calrotor-").FullName;
    private readonly TcpListener nodeA = Echo(), nodeB = Echo();
    private readonly RecordingProxy proxy = new();
    private readonly ConnectionManager manager;
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test, so null! only covers the
    /// time between the constructor and that call.
    /// </summary>
    private MihomoProfile profile = null!;

    public ConnectionTests() => manager = new ConnectionManager(proxy, state, CorePath);

    private string RunRoot => Path.Combine(state, "core-runs");

    /// <summary>
    /// Gives an empty array when no core has ever created the run root.
    /// </summary>
    private string[] Runs() => Directory.Exists(RunRoot) ? Directory.GetDirectories(RunRoot) : [];

    public async Task InitializeAsync()
    {
        // Node c's port comes from FreePort, whose socket is already closed, so nothing listens
        // there and connecting to it is refused. Node a is listed first, and it is the node the
        // manager connects through by default.
        profile = MihomoProfile.Parse(Encoding.UTF8.GetBytes($$"""
            proxies:
              - { name: a, type: socks5, server: 127.0.0.1, port: {{Port(nodeA)}} }
              - { name: b, type: socks5, server: 127.0.0.1, port: {{Port(nodeB)}} }
              - { name: c, type: socks5, server: 127.0.0.1, port: {{FreePort()}} }
            """));
        await manager.SetProfileAsync(profile);
    }

    public async Task DisposeAsync()
    {
        // The manager is disposed before the listeners stop. The state folder it writes into is
        // deleted last, together with its contents.
        await manager.DisposeAsync();
        nodeA.Stop();
        nodeB.Stop();
        Directory.Delete(state, true);
    }

    [Fact]
    public async Task ConnectsOnTheRequestedPortAndDisconnects()
    {
        int port = FreePort();
        // With a port given, the toggle connects. The second toggle further down, with no port,
        // disconnects. The proxy sees prepare and then enable on connect, and restore on
        // disconnect.
        await manager.ToggleAsync(port);
        Assert.Equal(ConnectionState.Connected, manager.State);
        Assert.Equal(port, manager.ActivePort);
        Assert.Equal(["prepare", $"enable {port}"], proxy.Calls);
        Assert.Equal("Connected to a", manager.StatusMessage);
        Assert.True(manager.SelectedNode!.Latency > 0);
        Assert.Single(Runs());

        await manager.ToggleAsync();
        Assert.Equal(ConnectionState.Disconnected, manager.State);
        Assert.Equal(["prepare", $"enable {port}", "restore"], proxy.Calls);
        Assert.Empty(Runs());
    }

    [Fact]
    public async Task ConnectFailuresEndDisconnectedWithTheirMessage()
    {
        // This manager points at a core path that does not exist. It shares the recording proxy,
        // so the later assertions on proxy.Calls also cover whatever calls it made.
        await using (var missing = new ConnectionManager(proxy, state, Path.Combine(state, "no-core")))
        {
            await missing.SetProfileAsync(profile);
            await missing.ToggleAsync();
            Assert.Equal(new CoreException(CoreFailure.Missing).Message, missing.StatusMessage);
        }
        // Connecting through c fails its probe, so the proxy is restored and never enabled, and no
        // run folder remains.
        await manager.SelectNodeAsync("c");
        await manager.ToggleAsync();
        Assert.Equal(ConnectionState.Disconnected, manager.State);
        Assert.True(manager.HasError);
        Assert.Equal(new CoreException(CoreFailure.NoProbeResponse).Message, manager.StatusMessage);
        Assert.Equal("restore", proxy.Calls[^1]);
        Assert.DoesNotContain(proxy.Calls, call => call.StartsWith("enable"));
        Assert.Empty(Runs());
    }

    [Fact]
    public async Task CancelsAConnectInProgress()
    {
        // RunContinuationsAsynchronously keeps TrySetResult, called inside the manager's Changed
        // handler, from running the test's continuation inline on the manager's own call.
        var connecting = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        manager.Changed += (_, _) => { if (manager.State == ConnectionState.Connecting) connecting.TrySetResult(); };
        // Not awaited yet, so DisconnectAsync can arrive while the connect is still in progress.
        var toggle = manager.ToggleAsync();
        await connecting.Task;
        await manager.DisconnectAsync();
        // Awaiting the toggle after the disconnect makes any exception from the canceled connect
        // fail the test.
        await toggle;
        Assert.Equal(ConnectionState.Disconnected, manager.State);
        Assert.Equal("Connection canceled", manager.StatusMessage);
        Assert.DoesNotContain(proxy.Calls, call => call.StartsWith("enable"));
        Assert.Empty(Runs());
    }

    [Fact]
    public async Task SwitchesNodesWhileConnected()
    {
        await manager.ToggleAsync();
        // A node that does not answer leaves the connection on the one in use.
        await manager.SelectNodeAsync("c");
        Assert.Equal(ConnectionState.Connected, manager.State);
        Assert.Equal("a", manager.SelectedNode!.Id);
        Assert.Equal(new CoreException(CoreFailure.NoProbeResponse).Message, manager.StatusMessage);

        await manager.SelectNodeAsync("b");
        Assert.Equal("Switched to b", manager.StatusMessage);
        Assert.Equal("b", manager.SelectedNode!.Id);
        Assert.True(manager.SelectedNode.Latency > 0);
        // The core's GLOBAL group reports b as its current choice, so the switch reached the core
        // and not only the manager's own state.
        Assert.Equal("b", (await CoreAsync("proxies/GLOBAL")).GetProperty("now").GetString());
    }

    [Fact]
    public async Task SwitchesModeWhileConnected()
    {
        await manager.ToggleAsync();
        await manager.SetModeAsync(RouteMode.Global);
        Assert.Equal(RouteMode.Global, manager.Mode);
        Assert.Equal("Connection mode switched", manager.StatusMessage);
        Assert.Equal("global", (await CoreAsync("configs")).GetProperty("mode").GetString());
        await manager.SetModeAsync(RouteMode.Smart);
        // RouteMode.Smart is written to the core as mode "rule".
        Assert.Equal("rule", (await CoreAsync("configs")).GetProperty("mode").GetString());
        Assert.Equal(ConnectionState.Connected, manager.State);
    }

    [Fact]
    public async Task TestsLatencyOnATemporaryCore()
    {
        // Runs with no connection open. The probes go through a temporary core whose run folder is
        // gone afterwards, and node c, which refuses connections, is counted as timed out.
        await manager.TestLatencyAsync();
        Assert.Equal("2 online · 1 timed out", manager.StatusMessage);
        Assert.Equal(3, manager.LatencyTestsCompleted);
        Assert.Null(manager.Nodes.Single(node => node.Id == "c").Latency);
        Assert.All(manager.Nodes.Where(node => node.Id != "c"), node => Assert.True(node.Latency > 0));
        Assert.Empty(Runs());
    }

    [Fact]
    public async Task PublishesTrafficRelayedThroughTheCore()
    {
        var samples = new List<TrafficRates>();
        // Changed can fire on another thread, so the list is locked both here and in the condition
        // polled below.
        manager.Changed += (_, _) => { if (manager.Traffic is { } traffic) lock (samples) samples.Add(traffic); };
        await manager.ToggleAsync();
        // The core counts the rates from when their stream opens, so nothing is sent before the
        // first sample.
        await Until(() => manager.Traffic is not null);
        // Connects to the core's mixed port and asks, through HTTP CONNECT, for a tunnel to node
        // a's echo listener.
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, manager.ActivePort!.Value);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"CONNECT 127.0.0.1:{Port(nodeA)} HTTP/1.1\r\n\r\n"));
        var head = new StringBuilder();
        // Reads the response head one byte at a time up to the blank line, so no tunneled bytes
        // are consumed along with the head.
        for (var one = new byte[1]; !head.ToString().EndsWith("\r\n\r\n");)
        {
            await stream.ReadExactlyAsync(one);
            head.Append((char)one[0]);
        }
        Assert.StartsWith("HTTP/1.1 200", head.ToString());
        // The 10,000 bytes are echoed back whole. The rates can be spread over several samples, so
        // the wait below sums them until each direction reaches 10,000.
        await stream.WriteAsync(new byte[10_000]);
        await stream.ReadExactlyAsync(new byte[10_000]);
        await Until(() => { lock (samples) return samples.Sum(s => s.UploadBytesPerSecond) >= 10_000 && samples.Sum(s => s.DownloadBytesPerSecond) >= 10_000; });
    }

    [Fact]
    public async Task RecoversAtStartAndRestoresLater()
    {
        // A folder named run- plus a GUID in N format is removed by recovery, while run-other,
        // which does not have that form, is left in place.
        string leftOver = Directory.CreateDirectory(Path.Combine(RunRoot, $"run-{Guid.NewGuid():N}")).FullName;
        string other = Directory.CreateDirectory(Path.Combine(RunRoot, "run-other")).FullName;
        // Restore throws, so recovery ends in RestorationRequired with the restore still pending.
        // Once the flag is cleared, DisconnectAsync retries the restore and succeeds.
        proxy.FailRestore = true;
        await manager.RecoverAsync();
        Assert.Equal(ConnectionState.RestorationRequired, manager.State);
        Assert.True(manager.HasPendingSystemProxyRestore);
        Assert.False(Directory.Exists(leftOver));
        Assert.True(Directory.Exists(other));

        proxy.FailRestore = false;
        await manager.DisconnectAsync();
        Assert.Equal(ConnectionState.Disconnected, manager.State);
        Assert.Equal("System proxy restored", manager.StatusMessage);
        Assert.False(proxy.IsApplied());
    }

    [Fact]
    public async Task EndsTheConnectionWhenTheCoreExits()
    {
        var before = Process.GetProcessesByName("CoreStandIn").Select(process => process.Id).ToHashSet();
        await manager.ToggleAsync();
        // Other runs on this machine start stand-ins of their own, from their own build folders.
        using (var core = Process.GetProcessesByName("CoreStandIn").Single(process => !before.Contains(process.Id) && process.MainModule?.FileName == CorePath))
            core.Kill();
        // Killing the core should move the manager to Disconnected on its own, with the Stopped
        // error, the proxy restored and the run folder removed.
        await Until(() => manager.State == ConnectionState.Disconnected);
        Assert.True(manager.HasError);
        Assert.Equal(new CoreException(CoreFailure.Stopped).Message, manager.StatusMessage);
        Assert.Equal("restore", proxy.Calls[^1]);
        Assert.Empty(Runs());
    }

    /// <summary>
    /// Asks the running core's controller, with the address and secret of its configuration.
    /// </summary>
    private async Task<JsonElement> CoreAsync(string path)
    {
        // Single throws unless exactly one core is running. Value reads a "key: value" line whose
        // value has no spaces, and gives an empty string when the key is missing.
        string configuration = File.ReadAllText(Path.Combine(Runs().Single(), "config.yaml"));
        string Value(string key) => Regex.Match(configuration, $"^{key}: (\\S+)$", RegexOptions.Multiline).Groups[1].Value;
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", Value("secret"));
        return await http.GetFromJsonAsync<JsonElement>($"http://{Value("external-controller")}/{path}");
    }

    private static async Task Until(Func<bool> condition)
    {
        // The condition is checked before the first delay and then every 50 ms, and the test fails
        // once 15 seconds have passed.
        for (var waited = Stopwatch.StartNew(); !condition(); await Task.Delay(50))
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(15), "The condition did not come true in time.");
    }

    private static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>
    /// Binding to port 0 makes the system pick a free loopback port. The socket is released on
    /// return, so the port is free but not reserved.
    /// </summary>
    internal static int FreePort()
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    // Accepts connections and sends back what it receives.
    private static TcpListener Echo()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                // Each connection copies its stream back to itself until the peer closes, and is
                // then disposed. After Stop, AcceptTcpClientAsync throws, which ends the discarded
                // loop task.
                _ = client.GetStream().CopyToAsync(client.GetStream()).ContinueWith(_ => client.Dispose());
            }
        });
        return listener;
    }

    /// <summary>
    /// Records the calls in order, and tracks through port whether Enable is in effect. A failing
    /// Restore throws before port is cleared, so IsApplied stays true until a Restore succeeds.
    /// </summary>
    internal sealed class RecordingProxy : ISystemProxy
    {
        private int? port;
        public List<string> Calls { get; } = [];
        public bool FailRestore { get; set; }

        public void Prepare() => Calls.Add("prepare");

        public void Enable(int port)
        {
            Calls.Add($"enable {port}");
            this.port = port;
        }

        public void Restore()
        {
            Calls.Add("restore");
            if (FailRestore) throw new IOException("The proxy settings could not be restored.");
            port = null;
        }

        public bool IsApplied() => port is not null;
    }
}
