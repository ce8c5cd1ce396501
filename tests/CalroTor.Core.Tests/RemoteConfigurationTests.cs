/*
 * Checks RemoteConfigurationClient loading the service configuration from a list of URLs, keeping
 * a copy in a directory and falling back to it, refusing documents it cannot verify, and building
 * a panel client from the result. It also drives WindowsUpdateDownloader against the release the
 * configuration names. Each test gets a fresh temporary directory, which the constructor
 * provisions with the configuration key through the shared StandInServer. Every use of Client
 * builds a new client over that directory. Tests flip server flags to take it offline, tamper with
 * the document or pad the installer, and Dispose cleans up after them.
 */
using CalroTor.Core.Services;
using CalroTor.Stubs;

namespace CalroTor.Core.Tests;

[Collection(StandInCollection.Name)]
public sealed class RemoteConfigurationTests : IDisposable
{
    private readonly StandInServer server;
    private readonly string directory = Directory.CreateTempSubdirectory("calrotor-configuration-").FullName;

    public RemoteConfigurationTests(StandIn standIn)
    {
        server = standIn.Server;
        // The key must be in the directory before any load; a client over a directory without it
        // fails with MissingKey, as a test below shows.
        server.ProvisionConfigurationKey(directory);
    }

    private Uri[] Urls => [server.ConfigurationUrl];

    /// <summary>
    /// Every read builds a new client on the same directory, so a cached result later on comes from
    /// what the directory holds, not from an earlier client object.
    /// </summary>
    private RemoteConfigurationClient Client => new(directory);

    public void Dispose()
    {
        // The server is shared by the whole collection and the tests here change its state, so
        // ResetObjectStorage runs before the directory and its stored copy are deleted.
        server.ResetObjectStorage();
        Directory.Delete(directory, true);
    }

    [Fact]
    public async Task LoadsFromTheFirstServerThatAnswersAndBuildsThePanelClient()
    {
        server.ServerReplacements["node.example"] = "127.0.0.1";
        // The first URL is missing, so the load moves on to the second; the result is not cached
        // because it came from a server.
        var result = await Client.LoadAsync([new Uri(server.BaseUrl, "config/missing.json"), server.ConfigurationUrl], default);

        var configuration = result.Configuration;
        Assert.False(result.IsCached);
        Assert.Equal([server.BaseUrl], configuration.Domains);
        Assert.Equal(server.BaseUrl, configuration.WebsiteUrl);
        // The ServerReplacements entry set on the server above comes through in the loaded
        // document.
        Assert.Equal("127.0.0.1", configuration.ServerReplacements["node.example"]);
        Assert.Equal(server.GatewayKey, configuration.GatewaySiteKey);
        // CreatePanelClient with only the directory succeeds because the document carries the
        // gateway key.
        Assert.Equal(server.BaseUrl, configuration.CreatePanelClient(directory)?.WebsiteUrl);
    }

    [Fact]
    public async Task StartupUsesARecentCopyWithoutAskingTheServers()
    {
        await Client.LoadAsync(Urls, default);
        // The request count is taken after the first load so the test can show that the startup
        // load made no request.
        var requests = server.ConfigurationRequests;

        // A copy younger than five minutes is used without asking the servers; with TimeSpan.Zero
        // no copy counts as recent, so the servers are asked again.
        var recent = await Client.LoadForStartupAsync(Urls, TimeSpan.FromMinutes(5), default);
        Assert.True(recent.IsCached);
        Assert.Equal(requests, server.ConfigurationRequests);
        Assert.False((await Client.LoadForStartupAsync(Urls, TimeSpan.Zero, default)).IsCached);
    }

    [Fact]
    public async Task ServersDownGiveTheCachedCopyOrUnavailable()
    {
        server.ConfigurationOffline = true;
        // With the servers down and nothing stored yet, LoadAsync throws Unavailable.
        var error = await Assert.ThrowsAsync<RemoteConfigurationException>(() => Client.LoadAsync(Urls, default));
        Assert.Equal(RemoteConfigurationError.Unavailable, error.Kind);

        server.ConfigurationOffline = false;
        var fetched = await Client.LoadAsync(Urls, default);
        server.ConfigurationOffline = true;
        // After one good fetch, LoadForUpdateAsync with the servers down returns the stored copy,
        // marked IsCached, with the same WindowsUpdate.
        var cached = await Client.LoadForUpdateAsync(Urls, default);
        Assert.True(cached.IsCached);
        Assert.Equal(fetched.Configuration.WindowsUpdate, cached.Configuration.WindowsUpdate);
    }

    [Fact]
    public async Task NoProvisionedKeyOrATamperedDocumentIsRefused()
    {
        var unprovisioned = new RemoteConfigurationClient(Path.Combine(directory, "other-account"));
        var missing = await Assert.ThrowsAsync<RemoteConfigurationException>(() => unprovisioned.LoadAsync(Urls, default));
        Assert.Equal(RemoteConfigurationError.MissingKey, missing.Kind);

        // A tampered document is refused even with a good copy at hand.
        await Client.LoadAsync(Urls, default);
        server.TamperConfiguration = true;
        var tampered = await Assert.ThrowsAsync<RemoteConfigurationException>(() => Client.LoadAsync(Urls, default));
        Assert.Equal(RemoteConfigurationError.InvalidDocument, tampered.Kind);
    }

    [Fact]
    public async Task NoGatewayKeyAnywhereGivesNoClientUntilOneIsStored()
    {
        server.OmitGatewayKey = true;
        var configuration = (await Client.LoadAsync(Urls, default)).Configuration;
        // The document has no key and the fallback returns null, so no client is built.
        Assert.Null(configuration.CreatePanelClient(directory, () => null));

        // The plain-text key file that older deployments left.
        File.WriteAllText(Path.Combine(directory, "gateway-key.txt"), server.GatewayKey);
        // Once gateway-key.txt holds the key, the same configuration yields a client.
        Assert.NotNull(configuration.CreatePanelClient(directory, () => null));
    }

    [Fact]
    public async Task DownloadsTheUpdateWithProgressIntoAStageAndChecksItsHash()
    {
        var release = (await Client.LoadForUpdateAsync(Urls, default)).Configuration.WindowsUpdate;
        Assert.True(WindowsUpdateDownloader.CanDownload(release));
        var reports = new Reports();
        string path;
        using (var download = await WindowsUpdateDownloader.DownloadAsync(release, reports, default, null, true, "CalroTor"))
        {
            path = download.InstallerPath;
            Assert.Equal(release.Sha256, download.Sha256);
            // The installer lands in its own directory, named CalroTor-WindowsUpdate- plus 32 hex
            // digits, as update.exe.
            Assert.Matches("^CalroTor-WindowsUpdate-[0-9a-f]{32}$", Path.GetFileName(Path.GetDirectoryName(path)));
            Assert.Equal("update.exe", Path.GetFileName(path));
            // The last progress report matches the file's length and the total, so progress ends
            // complete.
            Assert.Equal(new FileInfo(path).Length, reports[^1].BytesReceived);
            Assert.Equal(reports[^1].BytesReceived, reports[^1].TotalBytes);
        }
        // Disposing the download removes its directory along with the installer.
        Assert.False(Directory.Exists(Path.GetDirectoryName(path)));

        server.TamperInstaller = true;
        var hash = await Assert.ThrowsAsync<WindowsUpdateDownloadException>(
            () => WindowsUpdateDownloader.DownloadAsync(release, reports, default, null, true, "CalroTor"));
        // A changed installer fails the SHA-256 comparison with Hash.
        Assert.Equal(WindowsUpdateDownloadError.Hash, hash.Kind);

        server.TamperInstaller = false;
        // 256 × 1024 × 1024 = 268,435,456 bytes of padding make the installer too large to accept.
        server.InstallerPadding = 256L * 1024 * 1024;
        var large = await Assert.ThrowsAsync<WindowsUpdateDownloadException>(
            () => WindowsUpdateDownloader.DownloadAsync(release, reports, default, null, true, "CalroTor"));
        Assert.Equal(WindowsUpdateDownloadError.InstallerTooLarge, large.Kind);
    }

    /// <summary>
    /// Report appends at once, unlike Progress&lt;T&gt;, which posts to a captured context or the
    /// thread pool, so every report is in the list when the download returns.
    /// </summary>
    private sealed class Reports : List<WindowsUpdateDownloadProgress>, IProgress<WindowsUpdateDownloadProgress>
    {
        public void Report(WindowsUpdateDownloadProgress value) => Add(value);
    }
}
