using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using CalroTor.Core.Connection;

namespace CalroTor.Core.Services;

public enum WindowsUpdateDownloadError
{
    Network,
    InstallerTooLarge,
    InvalidPackage,
    Hash,
    DownprtUnavailable,
    UnsupportedArchitecture,
    StorageFailed
}

public sealed class WindowsUpdateDownloadException(WindowsUpdateDownloadError kind, string? message = null) : Exception(message)
{
    public WindowsUpdateDownloadError Kind { get; } = kind;
}

public readonly record struct WindowsUpdateDownloadProgress(long BytesReceived, long? TotalBytes);

/// <summary>
/// Owns a downloaded installer while the retained UI may apply a staged update.
/// </summary>
public sealed class WindowsUpdateDownload : IDisposable
{
    private readonly string directory;
    private FileStream? lease;

    internal WindowsUpdateDownload(string directory, FileStream lease, string installerFileName, string sha256)
    {
        this.directory = directory;
        this.lease = lease;
        // The path comes from the open stream, so it names the file this object holds.
        InstallerPath = lease.Name;
        InstallerFileName = installerFileName;
        Sha256 = sha256;
    }

    public string InstallerPath { get; }
    public string InstallerFileName { get; }
    public string Sha256 { get; }

    /// <summary>
    /// This closes the handle but keeps the stage directory, so the installer survives; a later
    /// Dispose then does nothing.
    /// </summary>
    public void PreserveForInstallation() =>
        Interlocked.Exchange(ref lease, null)?.Dispose();

    public void Dispose()
    {
        // The exchange lets only the first caller of Dispose or PreserveForInstallation release
        // the handle, so the stage is removed at most once.
        var retained = Interlocked.Exchange(ref lease, null);
        if (retained is null)
            return;

        retained.Dispose();
        WindowsUpdateDownloader.RemoveStage(directory, InstallerPath);
    }
}

/// <summary>
/// Downloads a release's installer as "update.exe" into a stage directory
/// "CalroTor-WindowsUpdate-&lt;guid&gt;", where WindowsUpdateInstaller and its helper look for it: in
/// the user's temp folder, or in the install root (the parent of the executable's folder) when the
/// app runs elevated.
/// </summary>
public static class WindowsUpdateDownloader
{
    private const string StagePrefix = "CalroTor-WindowsUpdate-";
    private const string StageFileName = "update.exe";
    // The install helper refuses a larger installer as well.
    private const long SizeLimit = 256L * 1024 * 1024;

    /// <summary>Only an HTTPS download with a SHA-256 to check it against is installed in-app.</summary>
    public static bool CanDownload(WindowsRelease release)
        => ConfigurationUrls.Https(release.DownloadUrl.OriginalString) is not null
            && release.Sha256.Length == 64 && release.Sha256.All(char.IsAsciiHexDigitLower);

    /// <summary>
    /// The request goes through the local proxy on 127.0.0.1 when a port is given, straight out
    /// when direct, and through the system proxy otherwise. The returned download holds the
    /// checked installer open for reading.
    /// </summary>
    public static async Task<WindowsUpdateDownload> DownloadAsync(
        WindowsRelease release,
        IProgress<WindowsUpdateDownloadProgress> progress,
        CancellationToken cancellationToken,
        int? localProxyPort,
        bool direct,
        string installationId)
    {
        if (!CanDownload(release))
            throw new WindowsUpdateDownloadException(WindowsUpdateDownloadError.DownprtUnavailable);

        var root = ConnectionManager.IsRunningElevated
            ? Path.GetDirectoryName(Path.GetDirectoryName(Environment.ProcessPath))
            : Path.GetTempPath();
        var directory = Path.Combine(
            root ?? throw new WindowsUpdateDownloadException(WindowsUpdateDownloadError.StorageFailed),
            StagePrefix + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(directory, StageFileName);
        FileStream? lease = null;
        WindowsUpdateDownload? download = null;
        try
        {
            var proxy = localProxyPort is { } port && !direct ? new WebProxy("127.0.0.1", port) : null;
            using var http = ServiceHttp.CreateClient(TimeSpan.FromSeconds(15), useProxy: !direct, proxy);
            using var request = new HttpRequestMessage(HttpMethod.Get, release.DownloadUrl);
            request.Headers.UserAgent.Add(new ProductInfoHeaderValue(installationId, null));
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            if (total > SizeLimit)
                throw new WindowsUpdateDownloadException(WindowsUpdateDownloadError.InstallerTooLarge);

            Directory.CreateDirectory(directory);
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                progress.Report(new WindowsUpdateDownloadProgress(0, total));
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    // Counted as well, since a declared length may be absent or untrue.
                    received += read;
                    if (received > SizeLimit)
                        throw new WindowsUpdateDownloadException(WindowsUpdateDownloadError.InstallerTooLarge);
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    progress.Report(new WindowsUpdateDownloadProgress(received, total));
                }
            }

            // The hash is taken through the lease, which lets no one write to the file, so the
            // bytes checked are the bytes that get installed.
            lease = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(lease, cancellationToken).ConfigureAwait(false));
            if (sha256 != release.Sha256)
                throw new WindowsUpdateDownloadException(WindowsUpdateDownloadError.Hash);
            lease.Position = 0;
            var name = Uri.UnescapeDataString(Path.GetFileName(release.DownloadUrl.AbsolutePath));
            return download = new WindowsUpdateDownload(directory, lease, name, sha256);
        }
        catch (Exception exception)
            when (exception is HttpRequestException or HttpIOException || exception.InnerException is SocketException)
        {
            throw new WindowsUpdateDownloadException(WindowsUpdateDownloadError.Network);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new WindowsUpdateDownloadException(WindowsUpdateDownloadError.StorageFailed);
        }
        finally
        {
            if (download is null)
            {
                lease?.Dispose();
                RemoveStage(directory, path);
            }
        }
    }

    /// <summary>A stage that can't be removed stays behind; it is never run from there.</summary>
    internal static void RemoveStage(string directory, string installerPath)
    {
        try
        {
            File.Delete(installerPath);
            Directory.Delete(directory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
