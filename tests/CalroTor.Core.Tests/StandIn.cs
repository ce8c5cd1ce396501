using System.Security.Cryptography.X509Certificates;
using CalroTor.Stubs;

namespace CalroTor.Core.Tests;

/// <summary>
/// One stand-in server for the test run. Its certificate is added to the current user's root
/// store, the way a machine trusts a private root, so the Core's own checks stay as they are.
/// </summary>
public sealed class StandIn : IAsyncLifetime
{
    public StandInServer Server { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Server = await StandInServer.StartAsync();
        using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        root.Open(OpenFlags.ReadWrite);
        root.Add(X509CertificateLoader.LoadCertificate(Server.Certificate.RawData));
    }

    public async Task DisposeAsync()
    {
        using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            root.Open(OpenFlags.ReadWrite);
            root.Remove(X509CertificateLoader.LoadCertificate(Server.Certificate.RawData));
        }
        await Server.DisposeAsync();
    }
}

[CollectionDefinition(Name)]
public sealed class StandInCollection : ICollectionFixture<StandIn>
{
    public const string Name = "stand-in";
}
