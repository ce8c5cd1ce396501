/*
 * Invite code record whose Id returns Code; time and link may be null.
 */
namespace CalroTor.Core.Services;

public sealed record PanelInviteCode(
    string Code,
    DateTimeOffset? CreatedAt,
    Uri? ShareUrl)
{
    public string Id
    {
        get
        {
            return this.Code;
        }
    }
}
