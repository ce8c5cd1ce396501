namespace CalroTor.Core.Services;

// SKELETON: filled by the configuration issue.
internal static class LocalKeyStorage
{
    public static bool HasLegacyGatewayKey(string dataDirectory) => throw new NotImplementedException();
    public static string? ReadGatewayKey(string dataDirectory, Func<string?, string?> validate) => throw new NotImplementedException();
}
