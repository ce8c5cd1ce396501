/*
 * Builds WPF elements in code through small factory helpers, so views can be written as nested
 * expressions such as Row(Icon(...), Gap(Text(...))). Colours and styles are attached with
 * SetResourceReference, which makes them dynamic resource lookups by key. ApplyTheme later
 * replaces those keys in the application resources, and elements already built pick up the new
 * brushes without being rebuilt. Icons use a glyph font and are hidden from UI Automation, while
 * text and buttons remain visible to it.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalroTor.Windows;

internal static class Ui
{
    /// <summary>
    /// A trimmed text stays on one line and ends in an ellipsis when it runs out of width;
    /// otherwise it wraps. Bold maps to SemiBold.
    /// </summary>
    public static TextBlock Text(string value, double size = 13, string brush = "TextBrush", bool bold = false, bool trim = false)
    {
        var text = new TextBlock
        {
            Text = value,
            FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = trim ? TextWrapping.NoWrap : TextWrapping.Wrap,
            TextTrimming = trim ? TextTrimming.CharacterEllipsis : TextTrimming.None,
            VerticalAlignment = VerticalAlignment.Center
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return text;
    }

    public static TextBlock Icon(string glyph, double size = 16, string brush = "AccentBrush")
    {
        // DecorativeGlyph reports no automation peer, so screen readers skip the glyph, and
        // Focusable false keeps it out of keyboard focus; any meaning must come from text placed
        // beside it.
        var icon = new DecorativeGlyph
        {
            Text = glyph,
            FontSize = size,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            VerticalAlignment = VerticalAlignment.Center,
            Focusable = false
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return icon;
    }

    public static Border Card(UIElement item, double padding = 16, string brush = "SurfaceBrush", double radius = 16)
    {
        var b = new Border
        {
            Child = item,
            Padding = new Thickness(padding),
            CornerRadius = new CornerRadius(radius),
            BorderThickness = new Thickness(1),
            SnapsToDevicePixels = true
        };
        b.SetResourceReference(Border.BackgroundProperty, brush);
        b.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        return b;
    }

    /// <summary>
    /// Style and automation name are optional. The name becomes the label announced for the button,
    /// which matters when content is an icon or panel. Each call attaches its own Click handler
    /// that runs action.
    /// </summary>
    public static Button Button(object content, Action action, string? style = null, string? name = null)
    {
        var button = new Button { Content = content };
        if (style is not null) button.SetResourceReference(FrameworkElement.StyleProperty, style);
        if (name is not null) System.Windows.Automation.AutomationProperties.SetName(button, name);
        button.Click += (_, _) => action();
        return button;
    }
    /// <summary>
    /// A button in the primary style; isDefault lets Enter press it.
    /// </summary>
    public static Button Primary(string label, Action action, bool isDefault) => Button(label, action, "PrimaryButton").With(button => button.IsDefault = isDefault);
    /// <summary>
    /// Configures an element inside an expression and returns it.
    /// </summary>
    public static T With<T>(this T value, Action<T> configure) { configure(value); return value; }
    public static StackPanel Stack(params UIElement[] children) { var p = new StackPanel(); foreach (UIElement c in children) p.Children.Add(c); return p; }
    public static StackPanel Row(params UIElement[] children) { var p = Stack(children); p.Orientation = Orientation.Horizontal; return p; }
    /// <summary>
    /// Arguments run top, left, right, bottom, unlike Thickness's left, top, right, bottom; for
    /// example Gap(x, 4, 0, 0, 0) gives x a top margin of 4. Any existing Margin is replaced.
    /// </summary>
    public static T Gap<T>(T item, double top = 0, double left = 0, double right = 0, double bottom = 0) where T : FrameworkElement { item.Margin = new Thickness(left, top, right, bottom); return item; }
    public static ScrollViewer Scroll(UIElement content) => new()
    {
        Content = content,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Focusable = false
    };

    /// <summary>
    /// Each proportion becomes a star width, so Columns(2, 1) gives the first column two thirds of
    /// the width; no rows are defined.
    /// </summary>
    public static Grid Columns(params double[] proportions)
    {
        var grid = new Grid();
        foreach (double width in proportions) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
        return grid;
    }

    public static T Put<T>(Grid grid, T element, int column = 0, int row = 0) where T : UIElement
    {
        Grid.SetColumn(element, column);
        Grid.SetRow(element, row);
        grid.Children.Add(element);
        return element;
    }

    public static UIElement LabeledIcon(string glyph, string value, string brush = "TextBrush") => Row(Icon(glyph, 15, "AccentBrush"), Gap(Text(value, brush: brush, bold: true), left: 8));

    public static Ellipse Dot(string brush, double size = 7)
    {
        var ellipse = new Ellipse { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        ellipse.SetResourceReference(Shape.FillProperty, brush);
        return ellipse;
    }
    public static Ellipse UnreadDot() => Dot("DangerBrush");

    public static Border Divider(double height = 1)
    {
        var border = new Border { Height = height };
        border.SetResourceReference(Border.BackgroundProperty, "BorderBrush");
        return border;
    }

    /// <summary>
    /// Parses a colour string such as #RRGGBB into a new brush on every call; ConvertFromString
    /// throws on text it cannot parse.
    /// </summary>
    public static SolidColorBrush Color(string value)
    {
        return new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(value));
    }
    /// <summary>
    /// Returns the brush current at call time, so unlike the resource references elsewhere it does
    /// not follow later theme changes; FindResource throws when the key is absent.
    /// </summary>
    public static Brush Brush(string key) => (Brush)Application.Current.FindResource(key);

    /// <summary>
    /// Any theme other than blue or violet, including null, takes the default palette.
    /// </summary>
    public static void ApplyTheme(string theme)
    {
        string[] values = theme switch
        {
            "blue" => ["#F1F6FB", "#E7F0F9", "#F4F8FC", "#DCE7F2", "#142B40", "#485F76", "#DDEBF8", "#25557D", "#3976A4", "#D3E5F6", "#EFF7FE", "#DDECF9", "#E6F1FB"],
            "violet" => ["#F7F3FA", "#F1EAF7", "#F8F5FB", "#E9DFF0", "#2C1C3E", "#645475", "#EDE2F6", "#573D7D", "#7956A2", "#E8DBF3", "#F8F2FC", "#EFE1F8", "#F3EAF9"],
            _ => ["#F2F6EF", "#E8F0E5", "#F4F7F2", "#DFE9DF", "#162C23", "#50685B", "#DDEDE2", "#254D3B", "#4C8C65", "#D2E7D6", "#EEF6EB", "#DDEEDF", "#E8F1E3"]
        };
        // The first ten values map in order onto these names plus a Brush suffix, e.g. values[4]
        // becomes TextBrush; values 10 to 12 feed the hero gradient.
        string[] names = ["Window", "Sidebar", "SurfaceAlt", "Border", "Text", "Muted", "AccentSoft", "Accent", "Signal", "Selection"];
        ResourceDictionary resources = Application.Current.Resources;
        for (int i = 0; i < names.Length; i++) resources[names[i] + "Brush"] = Color(values[i]);
        // Shares the brush object just stored under AccentBrush, so it has to run after the loop.
        resources["AccentTextBrush"] = resources["AccentBrush"];
        resources["HeroBrush"] = new LinearGradientBrush(new GradientStopCollection([
            new GradientStop(Color(values[10]).Color, 0),
            new GradientStop(Color(values[11]).Color, .56),
            new GradientStop(Color(values[12]).Color, 1)
        ]), new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
    }

    private sealed class DecorativeGlyph : TextBlock
    {
        protected override AutomationPeer? OnCreateAutomationPeer() => null;
    }
}
