using System.Globalization;

namespace Rentaro.Wpf;

/// <summary>
/// Texts written in all three languages at the call site. The language is read on every call, so a
/// switch shows on the next lookup; anything but "uk" or "en" gives Russian, as in SettingsStrings.
/// </summary>
internal static class OrganisationText
{
    internal static string T(string ru, string uk, string en) => UiText.Language switch { "uk" => uk, "en" => en, _ => ru };

    /// <summary>
    /// "Last seen" with a relative time up to a day back and a short date after that. A time in
    /// the future, such as from a fast server clock, counts as just now.
    /// </summary>
    internal static string LastSeen(DateTimeOffset at)
    {
        var elapsed = DateTimeOffset.UtcNow - at;
        var when = elapsed < TimeSpan.FromMinutes(1) ? T("только что", "щойно", "just now")
            : elapsed < TimeSpan.FromHours(1) ? string.Format(CultureInfo.CurrentCulture, T("{0} мин назад", "{0} хв тому", "{0} min ago"), (int)elapsed.TotalMinutes)
            : elapsed < TimeSpan.FromDays(1) ? string.Format(CultureInfo.CurrentCulture, T("{0} ч назад", "{0} год тому", "{0} h ago"), (int)elapsed.TotalHours)
            : at.ToLocalTime().ToString("d MMM", CultureInfo.CurrentCulture);
        return T("Был(а) в сети ", "Був(ла) в мережі ", "Last seen ") + when;
    }
}
