/*
 * Declares two COM-visible, IUnknown-based interfaces with fixed GUIDs. PreserveSig makes each
 * method return its HRESULT as an int instead of turning it into an exception.
 */
using System.Runtime.InteropServices;

namespace CalroTor.Windows.Platform;

[ComVisible(true)]
[Guid("7307055C-B24A-486B-9F25-163E597A28A9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ITicketNotificationContinuation
{
    [PreserveSig]
    int QueryContinue();
}

[ComVisible(true)]
[Guid("19108294-0441-4AFF-8013-FA0A730B0BEA")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ITicketNotificationClick
{
    [PreserveSig]
    int OnBalloonUserClick(nint point);
    [PreserveSig]
    int OnLeftClick(nint point);
    [PreserveSig]
    int OnContextMenu(nint point);
}
