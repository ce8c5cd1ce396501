using System.Net.Http.Headers;

namespace CalroTor.Core.Services;

// SKELETON: filled by the panel issue (part 1).
internal sealed class EncryptedGateway
{
    public EncryptedGateway(Uri[] panelBases, string gatewayKey, IReadOnlyList<ProductInfoHeaderValue>? userAgent = null)
        => throw new NotImplementedException();
}
