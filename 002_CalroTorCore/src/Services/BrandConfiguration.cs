using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalroTor.Core.Services;

/// <summary>
/// The brand's own settings, read from config.json beside the program.
/// </summary>
public sealed partial class BrandConfiguration
{
    private const int SizeLimit = 64 * 1024;

    private BrandConfiguration(string installationId, string displayName, string version, IReadOnlyList<Uri> ossUrls)
    {
        InstallationId = installationId;
        DisplayName = displayName;
        Version = version;
        OssUrls = ossUrls;
    }

    /// <summary>Names the install folder, the executable, the data folder and the kernel objects.</summary>
    public string InstallationId { get; }
    public string DisplayName { get; }
    public string Version { get; }
    /// <summary>The addresses of the service configuration document, tried in order.</summary>
    public IReadOnlyList<Uri> OssUrls { get; }

    public static bool IsValidInstallationId(string installationId)
        => InstallationIdPattern().IsMatch(installationId);

    /// <summary>
    /// Every failure, from a missing file to a field out of policy, is an InvalidDocument error.
    /// </summary>
    public static BrandConfiguration Load(string path)
    {
        try
        {
            using var document = JsonDocument.Parse(ConfigurationFiles.ReadText(path, SizeLimit));
            var root = document.RootElement;
            var installationId = root.GetProperty("installationId").GetString() ?? "";
            var displayName = root.GetProperty("displayName").GetString()?.Trim() ?? "";
            var version = root.GetProperty("version").GetString()?.Trim() ?? "";
            var ossUrls = root.GetProperty("ossUrls").EnumerateArray()
                .Select(url => ConfigurationUrls.Https(url.GetString() ?? "") ?? throw new FormatException())
                .ToArray();
            if (!IsValidInstallationId(installationId) || displayName.Length == 0 || displayName.Any(char.IsControl)
                || !System.Version.TryParse(version.Split('-', '+')[0], out _) || ossUrls.Length == 0)
                throw new FormatException();
            return new BrandConfiguration(installationId, displayName, version, ossUrls);
        }
        catch (Exception exception) when (ConfigurationFiles.IsReadFailure(exception))
        {
            throw new RemoteConfigurationException(RemoteConfigurationError.InvalidDocument, exception);
        }
    }

    [GeneratedRegex("^[A-Za-z0-9_-]{1,64}$")]
    private static partial Regex InstallationIdPattern();
}
