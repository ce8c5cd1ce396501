// Stand-in for the hosts the Core talks to over the network (object storage, the panel behind its
// encrypted gateway, the installer download), for running the client on this machine.
// Usage: dotnet run --project stubs/PanelServer -- [port] [certificate.pem] [client data directory]
// The data directory, when given, is provisioned with this run's configuration key.
using CalroTor.Stubs;

var port = args.Length > 0 ? int.Parse(args[0]) : 8443;
await using var server = await StandInServer.StartAsync(port);
if (args.Length > 1)
    await File.WriteAllTextAsync(args[1], server.Certificate.ExportCertificatePem());
if (args.Length > 2)
    server.ProvisionConfigurationKey(args[2]);
Console.WriteLine($"Listening on {server.BaseUrl}");
await server.App.WaitForShutdownAsync();
