/*
 * Handles the connection settings controls and a layout that stacks actions under their label.
 * PortSettingsPanel checks the typed proxy port, stores it through SavePreferences, and reports
 * the result in portStatus; Enter in the box saves as well. It also forwards disconnect and update
 * requests and shows the restore button only in the RestorationRequired state.
 * ResponsiveActionsLayout moves the actions between row 0, column 1 and row 1 of a two-column
 * grid, depending on the width.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using CalroTor.Core.Connection;

namespace CalroTor.Windows;

internal sealed partial class MainWindow
{
    private sealed class PortSettingsPanel
    {
        public TextBox port = null!;
        public TextBlock portStatus = null!;
        public MainWindow Window = null!;
        public Button restore = null!;

        internal void SavePort()
        {
            // An empty field returns to the default port; an invalid, non-empty
            // value is rejected before any preference is written.
            string typed = port.Text.Trim();
            int? selectedPort = null;
            if (typed.Length > 0)
            {
                // NumberStyles.None accepts only digits, so "+80" or "8,080" is rejected, and 0 or
                // 70000 fails the range check.
                bool invalid = !int.TryParse(typed, NumberStyles.None, CultureInfo.InvariantCulture, out int value)
                    || value is < 1 or > 65535;
                if (invalid)
                {
                    portStatus.SetResourceReference(TextBlock.ForegroundProperty, "WarningBrush");
                    SetSettingsStatus(portStatus, Window.Localize("请输入 1–65535 之间的整数。", "Enter a whole number from 1 to 65535."), true);
                    port.Focus();
                    return;
                }
                selectedPort = value;
            }

            // Passing false means a failed write leaves preferences unchanged.
            Window.SavePreferences(Window.preferences with { ProxyPort = selectedPort }, false);
            // Confirms the value took effect; after a failed write no success message is shown.
            if (Window.preferences.ProxyPort == selectedPort)
            {
                // Rewrites the box in canonical form, so "0080" becomes "80".
                port.Text = selectedPort?.ToString(CultureInfo.InvariantCulture) ?? "";
                portStatus.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                SetSettingsStatus(portStatus, Window.Localize("端口设置已保存。", "Port setting saved."), true);
            }
        }

        internal void OnPortKeyDown(object sender, KeyEventArgs args)
        {
            if (args.Key == Key.Enter)
            {
                // Marking the key handled stops Enter from travelling further once it has saved.
                args.Handled = true;
                SavePort();
            }
        }

        internal async void DisconnectClicked()
        {
            await Window.RunConnectionAsync(Window.connection.DisconnectAsync);
        }

        internal async void ShowUpdateDialog()
        {
            await Window.ShowUpdateDialogAsync(null, null);
        }

        internal void UpdateRestoreButton()
        {
            // The button appears only in the RestorationRequired state. Its label depends on whether a
            // system proxy restore is pending.
            restore.Visibility = Window.connection.State == ConnectionState.RestorationRequired ? Visibility.Visible : Visibility.Collapsed;
            if (restore.Visibility == Visibility.Visible)
            {
                Window.UpdateRestoreButton(restore);
            }
        }
    }

    private sealed class ResponsiveActionsLayout
    {
        public StackPanel label = null!;
        public FrameworkElement actions = null!;

        internal void ApplyStackedLayout(bool stacked)
        {
            // When stacked, the label spans both columns, and the actions drop to row 1, aligned
            // left with a top gap. Otherwise the actions sit right-aligned in column 1 of row 0.
            Grid.SetColumnSpan(label, stacked ? 2 : 1);
            Grid.SetColumn(actions, stacked ? 0 : 1);
            Grid.SetColumnSpan(actions, stacked ? 2 : 1);
            Grid.SetRow(actions, stacked ? 1 : 0);
            actions.HorizontalAlignment = stacked ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            actions.Margin = stacked ? new Thickness(0, 9, 0, 0) : new Thickness(12, 0, 0, 0);
        }

        internal void OnSizeChanged(object sender, SizeChangedEventArgs args)
        {
            // Widths under 420 stack, so 400 stacks and 420 stays side by side.
            ApplyStackedLayout(args.NewSize.Width < 420);
        }
    }
}
