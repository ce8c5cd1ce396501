using System.IO;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace CalroTor.Core.Services;

public enum WindowsUpdateDownloadError
{
    Network,
    InstallerTooLarge,
    InvalidPackage,
    Hash,
    DownprtUnavailable,
    UnsupportedArchitecture
}

public sealed class WindowsUpdateDownloadException(WindowsUpdateDownloadError kind, string message) : Exception(message)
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
