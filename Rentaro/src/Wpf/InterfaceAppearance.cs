namespace Rentaro.Wpf;

/// <summary>
/// Applies the saved density, chat text size and reduced motion. Configure takes the settings and
/// updates every open window; RentaroDesign.Apply calls Apply for each new one.
/// </summary>
internal static class InterfaceAppearance
{
    private static bool comfortable;
    private static double chatFontSize = 13;

    public static void Configure(Settings settings)
    {
        comfortable = settings.InterfaceDensity == "comfortable";
        // The same range the settings slider offers; anything else falls back to 13.
        chatFontSize = Math.Clamp(double.IsFinite(settings.ChatFontSize) ? settings.ChatFontSize : 13, 12, 18);
        UiMotion.Configure(settings.ReduceMotion);
        if (Application.Current is { } application)
            foreach (Window window in application.Windows) Apply(window);
    }

    /// <summary>
    /// Window-level entries shadow the tokens: the comfortable density makes controls 6 pixels
    /// taller, and "Font.Chat" carries the message text size.
    /// </summary>
    public static void Apply(Window window)
    {
        window.Resources["Control.Height"] = RentaroDesign.Number("Control.Height") + (comfortable ? 6 : 0);
        window.Resources["Font.Chat"] = chatFontSize;
    }
}
