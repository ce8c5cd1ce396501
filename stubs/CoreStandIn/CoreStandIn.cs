// Stands in for the proxy core (mihomo) that MihomoEngine starts, so that the client connects on a
// machine without it. It is started as mihomo is: CoreStandIn -d <run directory> -f <config.yaml>.
// It reads the configuration that MihomoProfile.Configuration writes, listens on the mixed port on
// 127.0.0.1 (HTTP CONNECT and plain HTTP proxying) and serves the external controller's calls that
// MihomoEngine makes, with the secret checked. No node's proxy protocol can be spoken here, so
// traffic "through the node" is relayed straight to its destination; a delay probe is a real TCP
// connect to the node's own server and port.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using YamlDotNet.RepresentationModel;

namespace CalroTor.Stubs;

internal static class CoreStandIn
{
    private static readonly Dictionary<string, (string Server, int Port)> Nodes = new(StringComparer.Ordinal);
    private static readonly List<string> Global = [];
    // Every relayed socket, so that closing the connections can end them.
    private static readonly ConcurrentDictionary<Socket, bool> Relayed = new();
    private static string secret = "", mode = "rule", selected = "";
    private static bool tun;
    private static int mixedPort;
    private static long up, down;

    private static async Task<int> Main(string[] args)
    {
        // -d names mihomo's home directory; the stand-in keeps nothing there.
        int file = Array.IndexOf(args, "-f") + 1;
        if (file == 0 || file >= args.Length)
        {
            Console.Error.WriteLine("Usage: CoreStandIn -d <directory> -f <config.yaml>");
            return 2;
        }
        var yaml = new YamlStream();
        using (var reader = File.OpenText(args[file])) yaml.Load(reader);
        var root = (YamlMappingNode)yaml.Documents[0].RootNode;
        secret = Text(root, "secret") ?? "";
        mode = Text(root, "mode") ?? "rule";
        tun = root.Children.TryGetValue("tun", out var tunSection) && Text((YamlMappingNode)tunSection, "enable") == "true";
        foreach (var proxy in Items(root, "proxies"))
            Nodes[Text(proxy, "name")!] = (Text(proxy, "server")!, int.Parse(Text(proxy, "port")!));
        var group = Items(root, "proxy-groups").First(entry => Text(entry, "name") == "GLOBAL");
        Global.AddRange(((YamlSequenceNode)group.Children["proxies"]).Children.Select(name => ((YamlScalarNode)name).Value!));
        // A select group starts on its first member.
        selected = Global.FirstOrDefault() ?? "";

        // mihomo listens on 127.0.0.1 while allow-lan is off, and keeps running without the mixed
        // listener when its port is taken; the controller then reports the port as 0.
        int port = int.Parse(Text(root, "mixed-port")!);
        try
        {
            var mixed = new TcpListener(IPAddress.Loopback, port);
            mixed.Start();
            mixedPort = port;
            _ = ServeAsync(mixed, ProxyAsync);
        }
        catch (SocketException ex) { Console.Error.WriteLine("Start Mixed(http+socks) server error: " + ex.Message); }
        var controller = new TcpListener(IPEndPoint.Parse(Text(root, "external-controller")!));
        controller.Start();
        await ServeAsync(controller, ControlAsync);
        return 0;
    }

    private static string? Text(YamlMappingNode node, string key)
        => node.Children.TryGetValue(key, out var value) ? (value as YamlScalarNode)?.Value : null;

    private static IEnumerable<YamlMappingNode> Items(YamlMappingNode node, string key)
        => node.Children.TryGetValue(key, out var value) && value is YamlSequenceNode items ? items.Children.OfType<YamlMappingNode>() : [];

    private static async Task ServeAsync(TcpListener listener, Func<NetworkStream, Task> handle)
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(async () =>
            {
                // A failed request ends its own connection only.
                using (client)
                    try { await handle(client.GetStream()); }
                    catch (Exception) { }
            });
        }
    }

    // Reads a request up to its blank line, a byte at a time so that nothing after it is taken.
    private static async Task<string?> ReadHeadAsync(Stream stream)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n")
        {
            if (head.Length > 65_536 || await stream.ReadAsync(one) == 0) return null;
            head.Append((char)one[0]);
        }
        return head.ToString();
    }

    private static Task WriteAsync(Stream stream, string text) => stream.WriteAsync(Encoding.UTF8.GetBytes(text)).AsTask();

    private static async Task ProxyAsync(NetworkStream client)
    {
        if (await ReadHeadAsync(client) is not { } head) return;
        int lineEnd = head.IndexOf("\r\n", StringComparison.Ordinal);
        if (head[..lineEnd].Split(' ') is not [var method, var target, var version]) return;
        // CONNECT names host:port; plain HTTP names an absolute URI, sent on in origin form.
        bool tunnel = method == "CONNECT";
        var destination = new Uri(tunnel ? "tcp://" + target : target);
        using var remote = new TcpClient();
        try { await remote.ConnectAsync(destination.IdnHost, destination.Port); }
        catch (SocketException)
        {
            await WriteAsync(client, "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n");
            return;
        }
        var server = remote.GetStream();
        if (tunnel) await WriteAsync(client, "HTTP/1.1 200 Connection established\r\n\r\n");
        else
        {
            var request = Encoding.UTF8.GetBytes($"{method} {destination.PathAndQuery} {version}{head[lineEnd..]}");
            await server.WriteAsync(request);
            Interlocked.Add(ref up, request.Length);
        }
        Relayed[client.Socket] = Relayed[remote.Client] = true;
        try { await Task.WhenAll(PumpAsync(client, server, true), PumpAsync(server, client, false)); }
        finally
        {
            Relayed.TryRemove(client.Socket, out _);
            Relayed.TryRemove(remote.Client, out _);
        }
    }

    private static async Task PumpAsync(NetworkStream from, NetworkStream to, bool upload)
    {
        var buffer = new byte[16_384];
        try
        {
            int read;
            while ((read = await from.ReadAsync(buffer)) > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, read));
                Interlocked.Add(ref upload ? ref up : ref down, read);
            }
            to.Socket.Shutdown(SocketShutdown.Send);
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            // A broken side ends both, so that the other pump does not wait forever.
            from.Socket.Close();
            to.Socket.Close();
        }
    }

    private static async Task ControlAsync(NetworkStream stream)
    {
        if (await ReadHeadAsync(stream) is not { } head) return;
        var lines = head.Split("\r\n");
        var request = lines[0].Split(' ');
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
            if (line.Split(':', 2) is [var name, var value]) headers[name.Trim()] = value.Trim();
        var body = new byte[int.Parse(headers.GetValueOrDefault("Content-Length", "0"))];
        await stream.ReadExactlyAsync(body);
        var uri = new Uri(new Uri("http://127.0.0.1/"), request[1]);
        var path = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        if (secret.Length > 0 && headers.GetValueOrDefault("Authorization") != "Bearer " + secret)
        {
            await RespondAsync(stream, 401, Message("Unauthorized"));
            return;
        }
        if (request[0] == "GET" && path is ["traffic"])
        {
            await TrafficAsync(stream);
            return;
        }
        (int Status, JsonNode? Answer) result;
        try
        {
            result = (request[0], path) switch
            {
                ("GET", ["configs"]) => (200, new JsonObject { ["mixed-port"] = mixedPort, ["mode"] = mode, ["tun"] = new JsonObject { ["enable"] = tun } }),
                ("PATCH", ["configs"]) => Patch(JsonNode.Parse(body)!),
                ("GET", ["proxies", "GLOBAL"]) => (200, new JsonObject { ["name"] = "GLOBAL", ["type"] = "Selector", ["now"] = selected, ["all"] = new JsonArray(Global.Select(name => JsonValue.Create(name)).ToArray<JsonNode?>()) }),
                ("PUT", ["proxies", var group]) => Select(group, JsonNode.Parse(body)!),
                ("GET", ["proxies", var name, "delay"]) => await DelayAsync(name, uri.Query),
                ("DELETE", ["connections"]) => CloseConnections(),
                _ => (404, Message("Resource not found"))
            };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or ArgumentException)
        {
            result = (400, Message("Body invalid"));
        }
        await RespondAsync(stream, result.Status, result.Answer);
    }

    private static JsonObject Message(string text) => new() { ["message"] = text };

    private static Task RespondAsync(Stream stream, int status, JsonNode? answer)
    {
        string body = answer?.ToJsonString() ?? "";
        return WriteAsync(stream, $"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Type: application/json\r\n" +
            $"Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\nConnection: close\r\n\r\n{body}");
    }

    private static (int, JsonNode?) Patch(JsonNode body)
    {
        if (body["mode"] is { } value)
        {
            var requested = value.GetValue<string>().ToLowerInvariant();
            if (requested is not ("rule" or "global" or "direct")) throw new FormatException();
            mode = requested;
        }
        // No tunnel can be made here; the state is kept as the core would report it.
        if (body["tun"]?["enable"] is { } enable) tun = enable.GetValue<bool>();
        return (204, null);
    }

    private static (int, JsonNode?) Select(string group, JsonNode body)
    {
        if (group != "GLOBAL") return (404, Message("Resource not found"));
        var name = body["name"]!.GetValue<string>();
        if (!Global.Contains(name)) return (400, Message("Selector update error: proxy not exist"));
        selected = name;
        return (204, null);
    }

    private static async Task<(int, JsonNode?)> DelayAsync(string name, string query)
    {
        if (!Nodes.TryGetValue(name, out var node)) return (404, Message("Resource not found"));
        var arguments = query.TrimStart('?').Split('&').Select(pair => pair.Split('=', 2))
            .ToDictionary(pair => Uri.UnescapeDataString(pair[0]), pair => Uri.UnescapeDataString(pair.ElementAtOrDefault(1) ?? ""));
        if (!arguments.ContainsKey("url") || !int.TryParse(arguments.GetValueOrDefault("timeout"), out var timeout)) throw new FormatException();
        using var cancel = new CancellationTokenSource(timeout);
        using var probe = new TcpClient();
        var watch = Stopwatch.StartNew();
        try
        {
            await probe.ConnectAsync(node.Server, node.Port, cancel.Token);
            // mihomo counts whole milliseconds and takes 0 for a failed test, so a fast connect is 1.
            return (200, new JsonObject { ["delay"] = Math.Max(1, (int)watch.ElapsedMilliseconds) });
        }
        catch (OperationCanceledException) { return (504, Message("Timeout")); }
        catch (SocketException) { return (503, Message("An error occurred in the delay test")); }
    }

    private static (int, JsonNode?) CloseConnections()
    {
        foreach (var socket in Relayed.Keys) socket.Close();
        return (204, null);
    }

    // One line a second with the bytes relayed in that second, as mihomo streams its traffic.
    private static async Task TrafficAsync(Stream stream)
    {
        await WriteAsync(stream, "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nConnection: close\r\n\r\n");
        long lastUp = Interlocked.Read(ref up), lastDown = Interlocked.Read(ref down);
        while (true)
        {
            await Task.Delay(1000);
            long nowUp = Interlocked.Read(ref up), nowDown = Interlocked.Read(ref down);
            await WriteAsync(stream, $"{{\"up\":{nowUp - lastUp},\"down\":{nowDown - lastDown}}}\n");
            (lastUp, lastDown) = (nowUp, nowDown);
        }
    }
}
