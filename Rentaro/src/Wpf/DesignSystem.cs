/*
 * Holds the shared Rentaro design tokens and the attached state flags that elements carry.
 * DesignState registers three attached properties, a hover brush and Loading and Error booleans,
 * which code and markup can set on any element. RentaroDesign loads one token dictionary once and
 * hands out typed lookups from it. Apply merges that same dictionary into a window, so a change to
 * an entry such as the accent brush reaches every window passed to Apply. Apply also layers
 * high-contrast system brushes over the tokens and keeps them in step while the window is open.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Rentaro.Wpf;

public static class DesignState
{
    /// <summary>
    /// HoverBrush defaults to null, and Loading and Error default to false; the boolean getters
    /// unbox, so they never return null.
    /// </summary>
    public static readonly DependencyProperty HoverBrushProperty = DependencyProperty.RegisterAttached("HoverBrush", typeof(Brush), typeof(DesignState), new PropertyMetadata(null));
    public static Brush? GetHoverBrush(DependencyObject o) => (Brush?)o.GetValue(HoverBrushProperty);
    public static void SetHoverBrush(DependencyObject o, Brush? v) => o.SetValue(HoverBrushProperty, v);
    public static readonly DependencyProperty LoadingProperty = DependencyProperty.RegisterAttached("Loading", typeof(bool), typeof(DesignState), new PropertyMetadata(false));
    public static bool GetLoading(DependencyObject o) => (bool)o.GetValue(LoadingProperty);
    public static void SetLoading(DependencyObject o, bool v) => o.SetValue(LoadingProperty, v);
    public static readonly DependencyProperty ErrorProperty = DependencyProperty.RegisterAttached("Error", typeof(bool), typeof(DesignState), new PropertyMetadata(false));
    public static bool GetError(DependencyObject o) => (bool)o.GetValue(ErrorProperty);
    public static void SetError(DependencyObject o, bool v) => o.SetValue(ErrorProperty, v);
}

internal static class RentaroDesign
{
    /// <summary>
    /// This field is static, so every caller and every window shares this one instance.
    /// </summary>
    static readonly ResourceDictionary tokens = new() { Source = new Uri("/" + typeof(ProfileWindow).Assembly.GetName().Name + ";component/Themes/Rentaro/Controls.xaml", UriKind.Relative) };
    /// <summary>
    /// This only works for solid brushes because the cast throws otherwise. Color.ToString gives
    /// the #AARRGGBB form, e.g. an opaque brush yields a string starting with #FF.
    /// </summary>
    public static string Hex(string key) => ((SolidColorBrush)Brush(key)).Color.ToString();
    internal static readonly string[] ProfileAccents = ["#5865F2","#438BFF","#2FBDA5","#CC69B4","#C69B54"];
    static string accentHex = "";
    /// <summary>
    /// Setting a colour such as "#2FBDA5" replaces the primary accent in every window; a blank or
    /// unreadable value leaves the current one.
    /// </summary>
    public static string AccentHex
    {
        get => accentHex;
        set
        {
            // Setting the current value again skips rebuilding the brush.
            if (string.IsNullOrWhiteSpace(value) || value == accentHex) return;
            // Freezing makes the brush immutable and shareable between threads. accentHex is
            // updated only after the conversion and the token store succeed, so a FormatException
            // leaves both unchanged.
            try { var brush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(value)); brush.Freeze(); tokens["Accent.Primary"] = brush; accentHex = value; }
            catch (FormatException) { }
        }
    }
    public static Color Color(string key) => (Color)tokens[key];
    public static Brush Brush(string key) => (Brush)tokens[key];
    /// <summary>
    /// An application-level resource with the same key wins over the token; the unboxing cast
    /// throws if the value found is not a double.
    /// </summary>
    public static double Number(string key) => (double)(Application.Current?.TryFindResource(key) ?? tokens[key]);
    public static Style Style(string key) => (Style)tokens[key];
    public static void Apply(Window window)
    {
        // Merging first lets the lookups below and any styles in this window resolve token keys.
        window.Resources.MergedDictionaries.Add(tokens);
        InterfaceAppearance.Apply(window);
        UiMotion.SetRevealOnLoad(window,true);
        window.FontFamily = (FontFamily)tokens["Font.Family"];window.FontSize = Number("Font.Body");window.UseLayoutRounding=true;window.SnapsToDevicePixels=true;
        window.Background=Brush("Background.App");window.Foreground=Brush("Text.Primary");
        void accessibility()
        {
            string[] foregrounds={"Text.Primary","Text.Secondary","Text.Muted","Accent.Foreground","Focus.Ring","Border.Interactive"};
            string[] backgrounds={"Background.App","Background.Navigation","Surface.Default","Surface.Input","Surface.Elevated","Surface.Hover","Accent.Selected"};
            // Entries in the window's own dictionary take precedence over merged ones, so in high
            // contrast these system brushes hide the tokens. Outside high contrast, removing them
            // lets the token values show again.
            foreach(var key in foregrounds)if(SystemParameters.HighContrast)window.Resources[key]=SystemColors.WindowTextBrush;else window.Resources.Remove(key);
            foreach(var key in backgrounds)if(SystemParameters.HighContrast)window.Resources[key]=SystemColors.WindowBrush;else window.Resources.Remove(key);
            foreach(var key in new[]{"Accent.Gradient","Accent.Primary"})if(SystemParameters.HighContrast)window.Resources[key]=SystemColors.HighlightBrush;else window.Resources.Remove(key);
            // Dynamic references replace the fixed brushes set above, so the window background and
            // text follow whatever value these keys resolve to after each switch.
            window.SetResourceReference(Control.BackgroundProperty,"Background.App");window.SetResourceReference(Control.ForegroundProperty,"Text.Primary");
        }
        accessibility();
        // The static event may fire away from this window's thread, so the refresh is marshalled
        // through the window's dispatcher.
        PropertyChangedEventHandler handler=(_,e)=>{if(e.PropertyName=="HighContrast")window.Dispatcher.Invoke(accessibility);};
        // Unsubscribing on close stops the static event from holding on to the window and calling
        // into it after it is gone.
        SystemParameters.StaticPropertyChanged+=handler;window.Closed+=(_,_)=>SystemParameters.StaticPropertyChanged-=handler;
    }
}
