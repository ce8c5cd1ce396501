/*
 * Nested private records that bundle related values into immutable units with value-based
 * equality: a home-screen state snapshot, the controls of one node row, and the context an update
 * check runs in.
 */
using System;
using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using CalroTor.Core.Connection;
using CalroTor.Core.Services;

namespace CalroTor.Windows;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// As a record, two snapshots are equal only when all eleven members compare equal, so a change
    /// in any single flag makes them differ.
    /// </summary>
    private sealed record HomeSnapshot(
        ConnectionState State,
        RouteMode Mode,
        ProxyNode? Node,
        string QuickNodesKey,
        bool Updating,
        bool ServiceReady,
        bool RefreshingConfiguration,
        bool SignedIn,
        bool Loading,
        bool LoadingAfterSignIn,
        bool ActionsBlocked);

    /// <summary>
    /// Equality compares these control references, not what the controls display.
    /// </summary>
    private sealed record NodeRow(Button Button, Border Badge, TextBlock Result);

    /// <summary>
    /// A readonly record struct, so it is copied by value.
    /// </summary>
    private readonly record struct UpdateScope(PanelClient Client, AccountSession Account, long Revision);

    /// <summary>
    /// A release found by the background check, waiting to be offered on the overview page.
    /// </summary>
    private sealed record AutomaticUpdate(UpdateScope Scope, UpdateRoute Route, ReleaseVersion Version, WindowsRelease Release);

    /// <summary>
    /// NodeId and LocalProxyPort are nullable, so either may be absent alongside a connection time.
    /// </summary>
    private readonly record struct UpdateRoute(
        DateTimeOffset ConnectedAt,
        string? NodeId,
        int? LocalProxyPort);
}
