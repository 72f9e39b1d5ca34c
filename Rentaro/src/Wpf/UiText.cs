/*
 * Supplies UI strings in Russian, Ukrainian or English from an embedded tab-separated table keyed
 * by a hash of each row's first column. Callers pass that first-column text; Translate hashes it
 * with Id and looks it up, returning the text itself when no row matches. The table loads during
 * type initialization, so a missing or malformed resource makes the first use of the class fail.
 * The language chosen by SetLanguage decides which column Get returns, and it also sets the
 * current thread's cultures.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Markup;

namespace Rentaro.Wpf;

internal static class UiText
{
    public static string Language { get; private set; } = "ru";

    public static void SetLanguage(string? value)
    {
        // Any value other than uk or en, including null, falls back to ru.
        Language = value is "uk" or "en" ? value : "ru";
        var culture = System.Globalization.CultureInfo.GetCultureInfo(Language switch
        {
            "uk" => "uk-UA",
            "en" => "en-US",
            _ => "ru-RU"
        });
        // Both cultures are set so formatting and UI resource lookup follow the chosen language on
        // the calling thread.
        System.Globalization.CultureInfo.CurrentCulture = culture;
        System.Globalization.CultureInfo.CurrentUICulture = culture;
    }

    /// <summary>
    /// The key is the first 16 hex characters (64 bits) of the SHA-256 of the UTF-8 text, so any
    /// change to the source string, even in whitespace, gives a different key.
    /// </summary>
    internal static string Id(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16];

    internal static string Translate(string text) => Get(Id(text), text);

    internal static string GameStatus(string? value)
    {
        if (value is null)
        {
            return null!;
        }
        foreach (var prefix in new[]
        {
            "Играет в ",
            "Запущена "
        })
        {
            if (value.StartsWith(prefix, StringComparison.Ordinal))
            {
                // Only the known prefix is translated; the game name after it is kept as it is.
                return Translate(prefix) + value[prefix.Length..];
            }
        }
        return value;
    }

    internal static string ChatTitle(Core.ChatSummary chat)
    {
        const string prefix = "Звонок · ";
        // Only group chats whose title starts with the call prefix have that prefix translated.
        return chat.Group && chat.Title.StartsWith(prefix, StringComparison.Ordinal)
            ? Translate(prefix) + chat.Title[prefix.Length..]
            : chat.Title;
    }

    /// <summary>
    /// Known messages are translated. Unknown ones pass through unchanged in ru mode and become a
    /// generic message in the other languages.
    /// </summary>
    internal static string TranslateError(string message) =>
        entries.ContainsKey(Id(message)) ? Get(Id(message), message)
            : Language == "ru" ? message
            : Translate("Не удалось выполнить действие. Попробуйте ещё раз.");

    internal static string Get(string key, string fallback = "")
    {
        if (!entries.TryGetValue(key, out var value))
        {
            return fallback;
        }
        var text = Language switch
        {
            "uk" => value.Uk,
            "en" => value.En,
            _ => value.Ru
        };
        // The app name is replaced in every returned translation, in both casings shown.
        return text.Replace("Rentaro", "Dranodex", StringComparison.Ordinal)
            .Replace("RENTARO", "DRANODEX", StringComparison.Ordinal);
    }

    /// <summary>
    /// Filled once during type initialization and only read afterwards.
    /// </summary>
    private static readonly Dictionary<string, (string Ru, string Uk, string En)> entries = Load();

    private static Dictionary<string, (string Ru, string Uk, string En)> Load()
    {
        using var stream = typeof(UiText).Assembly.GetManifestResourceStream("Rentaro.Translations.tsv")
            ?? throw new InvalidOperationException("Missing translations");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var result = new Dictionary<string, (string Ru, string Uk, string En)>();
        while (reader.ReadLine() is { } line)
        {
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }
            var parts = line.Split('\t');
            // Each row needs exactly three non-blank, tab-separated columns; otherwise loading
            // throws.
            if (parts.Length != 3 || parts.Any(string.IsNullOrWhiteSpace))
            {
                throw new InvalidDataException("Invalid translation entry");
            }
            // Add throws on duplicate source text, so each source string may appear only once.
            result.Add(Id(parts[0]), (parts[0], parts[1], parts[2]));
        }
        return result;
    }
}

[MarkupExtensionReturnType(typeof(string))]
public sealed class TrExtension : MarkupExtension
{
    public string Key { get; set; } = "";
    /// <summary>
    /// Key goes straight to Get, so XAML must supply the hashed id, not the source text. An unknown
    /// id returns Get's default fallback, an empty string.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => UiText.Get(Key);
}
