using System.Globalization;

namespace Rentaro.Wpf;

/// <summary>The texts of an incoming-call prompt.</summary>
internal static class IncomingCallText
{
    private static string T(string ru, string uk, string en) => OrganisationText.T(ru, uk, en);

    public static string CallType(bool play) => play ? T("ИГРОВОЙ ЗВОНОК", "ІГРОВИЙ ДЗВІНОК", "GAME CALL") : T("ВХОДЯЩИЙ ЗВОНОК", "ВХІДНИЙ ДЗВІНОК", "INCOMING CALL");

    /// <summary>
    /// A one-to-one call says who calls. A group call says who invites and names up to three
    /// people, counting the rest: "a, b, c and 2 more".
    /// </summary>
    public static string Prompt(string title, IEnumerable<string> names, bool group)
    {
        if (!group) return string.Format(CultureInfo.CurrentCulture, T("{0} звонит вам", "{0} телефонує вам", "{0} is calling you"), title);
        var text = string.Format(CultureInfo.CurrentCulture, T("{0} зовёт в общий разговор", "{0} кличе до спільної розмови", "{0} invites you to a group call"), title);
        var all = names.ToArray();
        if (all.Length == 0) return text;
        text += ": " + string.Join(", ", all.Take(3));
        return all.Length <= 3 ? text : text + string.Format(CultureInfo.CurrentCulture, T(" и ещё {0}", " і ще {0}", " and {0} more"), all.Length - 3);
    }
}
