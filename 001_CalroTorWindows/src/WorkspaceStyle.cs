/*
 * Composes Ui helpers into recurring workspace pieces: section headers, icon badges, button labels
 * and metric cards. Colours are resource keys and so follow ApplyTheme, except in the action
 * label, which takes its colour from the enclosing button.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
namespace CalroTor.Windows;
internal static class WorkspaceStyle
{
    /// <summary>
    /// The heading is marked level 2 for assistive technology. The description line appears only
    /// when non-empty, and a third Auto column with a 12 px gap before it exists only when an
    /// action is supplied.
    /// </summary>
    public static Grid WorkspaceSectionHeader(string glyph, string title, string? description = null, UIElement? action = null)
    {
        var heading = Ui.Text(title, 17, "TextBrush", true);
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
        var stack = Ui.Stack(heading);
        if (!string.IsNullOrEmpty(description)) stack.Children.Add(Ui.Gap(Ui.Text(description, 12, "MutedBrush"), 4, 0, 0, 0));
        stack.VerticalAlignment = VerticalAlignment.Center;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Ui.Put(grid, WorkspaceIcon(glyph, true), 0);
        Ui.Put(grid, Ui.Gap(stack, left: 10, right: action is null ? 0 : 12), 1);
        if (action is not null)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Ui.Put(grid, action, 2);
        }
        return grid;
    }
    public static Border WorkspaceIcon(string glyph, bool accent = false, int size = 34)
    {
        // The glyph is half the badge size, e.g. 34 gives a 17 pt glyph, and the zero border
        // leaves a plain filled rounded square.
        var icon = Ui.Icon(glyph, size / 2d, accent ? "AccentTextBrush" : "MutedBrush");
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        var badge = Ui.Card(icon, 0, accent ? "AccentSoftBrush" : "SurfaceAltBrush", 10);
        badge.BorderThickness = new Thickness(0);
        badge.Width = badge.Height = size;
        badge.VerticalAlignment = VerticalAlignment.Center;
        return badge;
    }
    public static StackPanel WorkspaceActionLabel(string glyph, string label)
    {
        var icon = Ui.Icon(glyph, 14, "AccentBrush");
        var text = Ui.Text(label, 13, "TextBrush", true);
        // Binding to the nearest ancestor Button's Foreground replaces the resource references set
        // by Ui.Icon and Ui.Text, so icon and text take whatever colour the button's style gives
        // it.
        var brush = new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1) };
        icon.SetBinding(TextBlock.ForegroundProperty, brush);
        text.SetBinding(TextBlock.ForegroundProperty, brush);
        return Ui.Row(icon, Ui.Gap(text, left: 7));
    }
    public static Border WorkspaceMetric(string glyph, string label, string value, bool emphasized = false)
    {
        var labelPanel = new DockPanel();
        var icon = Ui.Gap(Ui.Icon(glyph, 14, "AccentBrush"), right: 7);
        DockPanel.SetDock(icon, Dock.Left);
        labelPanel.Children.Add(icon);
        labelPanel.Children.Add(Ui.Text(label, 12, "MutedBrush"));
        var stack = Ui.Stack(labelPanel, Ui.Gap(Ui.Text(value, 21, emphasized ? "AccentTextBrush" : "TextBrush", true), top: 7));
        stack.VerticalAlignment = VerticalAlignment.Center;
        var card = Ui.Card(stack, 12, emphasized ? "AccentSoftBrush" : "SurfaceAltBrush", 10);
        // A margin of 4 on every side leaves 8 between neighbouring metric cards.
        card.Margin = new Thickness(4);
        card.MinHeight = 76;
        return card;
    }
}
