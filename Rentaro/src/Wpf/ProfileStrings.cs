namespace Rentaro.Wpf;

/// <summary>Strings of the profile card and the own-profile popup in each supported language.</summary>
internal static class ProfileStrings
{
    private static readonly Dictionary<string, (string Ru, string Uk, string En)> entries = new()
    {
        ["copied"] = ("Ник скопирован", "Нік скопійовано", "Username copied"),
    };

    /// <summary>
    /// As in SettingsStrings, an unknown key throws, and any language but "uk" or "en" gives
    /// Russian.
    /// </summary>
    internal static string Get(string key)
    {
        var value = entries[key];
        return UiText.Language switch { "uk" => value.Uk, "en" => value.En, _ => value.Ru };
    }
}
