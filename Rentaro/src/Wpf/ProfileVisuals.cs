using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using System.Windows.Shell;

namespace Rentaro.Wpf;

/// <summary>
/// Small building blocks shared by the code-built windows and popups. Colours are dynamic resource
/// references, so they follow the theme and high contrast.
/// </summary>
internal static class ProfileVisuals
{
    /// <summary>
    /// A round avatar of the given size: the initial on an accent circle, covered by the image
    /// once it has a source.
    /// </summary>
    public static FrameworkElement Avatar(Image image, string initial, double size)
    {
        var letter = new TextBlock { Text = initial, FontSize = size * 0.42, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        letter.SetResourceReference(TextBlock.ForegroundProperty, "Accent.Foreground");
        image.Width = image.Height = size;
        image.Clip = new EllipseGeometry(new Point(size / 2, size / 2), size / 2, size / 2);
        var circle = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), BorderThickness = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Left };
        circle.SetResourceReference(Border.BackgroundProperty, "Accent.Selected");
        circle.SetResourceReference(Border.BorderBrushProperty, "Surface.Elevated");
        var layers = new Grid();
        layers.Children.Add(letter);
        layers.Children.Add(image);
        circle.Child = layers;
        return circle;
    }

    public static Brush Brush(string key) => RentaroDesign.Brush(key);

    /// <summary>
    /// Replaces the system frame with a borderless one that still resizes and drags by its top
    /// 40 pixels. Buttons placed there need WindowChrome.IsHitTestVisibleInChrome.
    /// </summary>
    public static void Chrome(Window window)
    {
        window.WindowStyle = WindowStyle.None;
        WindowChrome.SetWindowChrome(window, new WindowChrome { CaptionHeight = 40, ResizeBorderThickness = new Thickness(6), GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(12), UseAeroCaptionButtons = false });
        window.BorderThickness = new Thickness(1);
        window.SetResourceReference(Control.BorderBrushProperty, "Border.Subtle");
    }

    /// <summary>
    /// A rounded banner; the accent gradient shows until the image arrives, and stays when there is
    /// none.
    /// </summary>
    public static UIElement Cover(Image image)
    {
        var cover = new Border { CornerRadius = new CornerRadius(12), ClipToBounds = true, Child = image };
        cover.SetResourceReference(Border.BackgroundProperty, "Accent.Gradient");
        return cover;
    }

    public static UIElement FieldLabel(string text)
    {
        var label = Text(text, RentaroDesign.Number("Font.Meta"), "Text.Secondary");
        label.FontWeight = FontWeights.SemiBold;
        label.Margin = new Thickness(0, 12, 0, 6);
        return label;
    }

    public static FrameworkElement Icon(string name, double size)
    {
        var icon = new Path { Data = LucideIcons.Get(name), Width = size, Height = size, Stretch = Stretch.Uniform, StrokeThickness = 1.8, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, VerticalAlignment = VerticalAlignment.Center };
        icon.SetResourceReference(Shape.StrokeProperty, "Text.Secondary");
        return icon;
    }

    /// <summary>An elevated rounded surface with the given inner padding.</summary>
    public static FrameworkElement Panel(UIElement child, double padding)
    {
        var panel = new Border { Child = child, Padding = new Thickness(padding), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1) };
        panel.SetResourceReference(Border.BackgroundProperty, "Surface.Elevated");
        panel.SetResourceReference(Border.BorderBrushProperty, "Border.Subtle");
        return panel;
    }

    public static UIElement SteamLabel(string text)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = Icon("log-in", 16);
        icon.Margin = new Thickness(0, 0, 8, 0);
        row.Children.Add(icon);
        var label = Text(text, RentaroDesign.Number("Font.Body"), "Text.Primary");
        label.Margin = new Thickness(0);
        row.Children.Add(label);
        return row;
    }

    public static TextBlock Text(string text, double size, string brushKey)
    {
        var block = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
        block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return block;
    }
}
