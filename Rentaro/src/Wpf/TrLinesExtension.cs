/*
 * XAML helpers that pass text through UiText. The markup extension joins two translated lines. One
 * converter fills a translated accessibility template with a name, and another formats a number as
 * decibels.
 */
using System.Windows.Data;
using System.Windows.Markup;

namespace Rentaro.Wpf;

/// <summary>Двухстрочный текст, каждая строка которого проходит через
/// <see cref="UiText"/>. Нужен для описаний под заголовком заголовок-описание.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TrLinesExtension : MarkupExtension
{
    public string First { get; set; } = "";

    public string Second { get; set; } = "";

    /// <summary>
    /// Returns a plain string computed at the moment the markup is evaluated, with each half
    /// translated separately and joined by a newline.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => UiText.Get(First) + "\n" + UiText.Get(Second);
}

public sealed class LocalizedNameConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // The converter parameter selects the template, and an unknown or missing parameter just
        // shows the value. The template is translated before formatting, so each translation must
        // keep its {0} placeholder.
        var template = (parameter as string) switch
        {
            "profile" => "Открыть профиль {0}",
            "message" => "Написать {0}",
            "call" => "Позвонить {0}",
            "actions" => "Действия с другом {0}",
            "decline" => "Отклонить заявку от {0}",
            "accept" => "Принять заявку от {0}",
            _ => "{0}",
        };
        return string.Format(System.Globalization.CultureInfo.CurrentCulture, UiText.Translate(template), value ?? "");
    }

    /// <summary>
    /// Returning Binding.DoNothing leaves the source untouched in two-way bindings.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => Binding.DoNothing;
}

public sealed class DecibelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Anything that is not a double, including null, shows a dash placeholder instead of a
        // number.
        if (value is not double numeric) return "— " + UiText.Translate("дБ");
        // The "0" format rounds to a whole number, so -12.6 is shown as "-13" followed by the
        // translated unit.
        return numeric.ToString("0", System.Globalization.CultureInfo.CurrentCulture) + " " + UiText.Translate("дБ");
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => Binding.DoNothing;
}
