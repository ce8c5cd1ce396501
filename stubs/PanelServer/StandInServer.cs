// Stand-in for the service's hosts: one HTTPS server on 127.0.0.1 with its own certificate. Each
// area (configuration storage, panel) maps its routes and keeps its state in its own part.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CalroTor.Stubs;

public sealed partial class StandInServer : IAsyncDisposable
{
    private StandInServer(WebApplication app, X509Certificate2 certificate)
    {
        App = app;
        Certificate = certificate;
    }

    public WebApplication App { get; }
    public X509Certificate2 Certificate { get; }
    public Uri BaseUrl { get; private set; } = null!;

    /// <summary>Starts on the port, or on a free one when it is 0.</summary>
    public static async Task<StandInServer> StartAsync(int port = 0)
    {
        var certificate = CreateCertificate();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options =>
            options.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        var server = new StandInServer(builder.Build(), certificate);
        server.MapConfiguration();
        server.MapPanel();
        await server.App.StartAsync();
        var address = server.App.Urls.First();
        server.BaseUrl = new Uri(address.Replace("[::1]", "127.0.0.1").TrimEnd('/') + "/");
        return server;
    }

    partial void MapConfiguration();
    partial void MapPanel();

    private static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=CalroTor stand-in", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // Re-imported so that Kestrel on every platform can use the private key.
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
        Certificate.Dispose();
        panelKey.Dispose();
    }
}
