namespace CalroTor.Core.Services;

// SKELETON: filled by the configuration issue.
public sealed class RemoteConfigurationClient
{
    public RemoteConfigurationClient(string? dataDirectory = null) => throw new NotImplementedException();
    public static string DefaultDataDirectory => throw new NotImplementedException();
    public Task<RemoteConfigurationResult> LoadAsync(IReadOnlyList<Uri> ossUrls, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<RemoteConfigurationResult> LoadForStartupAsync(IReadOnlyList<Uri> ossUrls, TimeSpan recentAge, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<RemoteConfigurationResult> LoadForUpdateAsync(IReadOnlyList<Uri> ossUrls, CancellationToken cancellationToken) => throw new NotImplementedException();
}

// SKELETON: filled by the configuration issue.
public static class WindowsUpdateDownloader
{
    internal static void RemoveStage(string directory, string installerPath) => throw new NotImplementedException();
    public static bool CanDownload(WindowsRelease release) => throw new NotImplementedException();
    public static Task<WindowsUpdateDownload> DownloadAsync(WindowsRelease release, IProgress<WindowsUpdateDownloadProgress> progress, CancellationToken cancellationToken, int? localProxyPort, bool direct, string installationId) => throw new NotImplementedException();
}
