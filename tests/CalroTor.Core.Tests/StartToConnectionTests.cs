/*
 * Each step feeds the next, so the order is fixed. The key is provisioned before the startup load,
 * the panel client comes from that configuration, the profile is parsed with the configuration's
 * node visibility, and the manager gets the profile before ToggleAsync connects and
 * DisconnectAsync ends the connection.
 */
using CalroTor.Core.Connection;
using CalroTor.Core.Services;

namespace CalroTor.Core.Tests;

/// <summary>
/// The parts joined as the program joins them at start: the service configuration, the panel
/// client built from it, the signed-in account's profile, and a connection through the core.
/// </summary>
[Collection(StandInCollection.Name)]
public sealed class StartToConnectionTests(StandIn standIn) : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("calrotor-start-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public async Task ASignedInAccountWithAPlanConnectsThroughItsProfile()
    {
        // The directory is new, so LoadForStartupAsync finds no recent copy and fetches from the
        // server.
        standIn.Server.ProvisionConfigurationKey(directory);
        var configuration = (await new RemoteConfigurationClient(directory).LoadForStartupAsync([standIn.Server.ConfigurationUrl], TimeSpan.FromMinutes(5), default)).Configuration;
        // The client built from this configuration is handed to SignedInAsync, so the sign-in and
        // the profile fetch both run through it.
        var (panel, session, _) = await new PanelAccountTests(standIn).SignedInAsync(planId: 1, configuration.CreatePanelClient(directory)!);
        var ticketed = false;
        var bytes = await panel.ProxyProfileAsync(session, () => ticketed = true, plan => plan?.PlanId is not null, default);
        var profile = MihomoProfile.Parse(bytes!, configuration.NodeVisibility.ShowsShadowsocks, configuration.NodeVisibility.HiddenNodeIds, null, true);

        var proxy = new ConnectionTests.RecordingProxy();
        // await using disposes the manager when the method ends, before the class's Dispose
        // deletes the directory the manager was given.
        await using var manager = new ConnectionManager(proxy, directory, ConnectionTests.CorePath);
        await manager.SetProfileAsync(profile);
        await manager.ToggleAsync();
        Assert.True(ticketed);
        Assert.Equal(ConnectionState.Connected, manager.State);
        // The last call the RecordingProxy saw is enable with the manager's ActivePort.
        Assert.Equal($"enable {manager.ActivePort}", proxy.Calls[^1]);
        await manager.DisconnectAsync();
        Assert.Equal(ConnectionState.Disconnected, manager.State);
    }
}
