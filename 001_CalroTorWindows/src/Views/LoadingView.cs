/*
 * Builds a loading indicator: an indeterminate progress bar above a centred status message, either
 * bare or inside a card. The message is a polite live region, so screen readers announce it when
 * it appears.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CalroTor.Windows.Views;

internal static class LoadingView
{
    public static Border Create(string message)
    {
        var card = Ui.Card(CreateContent(message), 20, "SurfaceBrush", 14);
        card.MinHeight = 160;
        return card;
    }

    public static StackPanel CreateContent(string message)
    {
        // When the system turns client-area animation off, the progress bar is collapsed and the
        // status loses its top gap, leaving only the message.
        bool showProgress = SystemParameters.ClientAreaAnimation;
        var progress = new ProgressBar
        {
            Width = 56,
            Height = 5,
            IsIndeterminate = true,
            Focusable = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed
        };
        progress.SetResourceReference(Control.BackgroundProperty, "AccentSoftBrush");
        progress.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
        var status = Ui.Text(message, 13, "MutedBrush");
        status.TextAlignment = TextAlignment.Center;
        AutomationProperties.SetLabeledBy(progress, status);
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        status.Loaded += (_, _) =>
        {
            // The live-region event is raised on Loaded only when some automation client is
            // listening; the peer can be null, hence the null-conditional call.
            if (AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
                UIElementAutomationPeer.CreatePeerForElement(status)
                    ?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        };
        var panel = Ui.Stack(progress, Ui.Gap(status, top: showProgress ? 8 : 0));
        panel.VerticalAlignment = VerticalAlignment.Center;
        return panel;
    }
}
