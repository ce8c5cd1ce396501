using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using CalroTor.Core.Services;

namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews
{
    /// <summary>
    /// Button content: the label, led by a small running bar while busy. Without client-area
    /// animations the label stands alone, as in LoadingView.
    /// </summary>
    private static object Busy(string label, bool busy)
    {
        if (!busy || !SystemParameters.ClientAreaAnimation) return label;
        var progress = new ProgressBar { Width = 18, Height = 4, IsIndeterminate = true, Focusable = false };
        AutomationProperties.SetName(progress, label);
        // A plain TextBlock takes the button's own foreground.
        return Ui.Row(progress, new TextBlock { Text = label, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
    }

    /// <summary>
    /// True when the error, or a sign-in change since the dialog opened, means its account is gone.
    /// </summary>
    private bool AccountUnavailable(PanelClient activeClient, AccountSession activeSession, Exception error) =>
        error is PanelException { Kind: PanelErrorKind.SignInRequired } ||
        !MayOpenSupportTicket(activeClient, activeSession, CancellationToken.None);
}
