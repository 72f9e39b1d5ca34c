using System.Globalization;

namespace Rentaro.Wpf;

/// <summary>The teammate rating row of a profile card.</summary>
internal static class FeedbackProfile
{
    /// <summary>
    /// Nothing shows when the service sends no rating or hides it; a visible rating without an
    /// average says there are too few votes yet.
    /// </summary>
    public static UIElement Create(TeammateRating? rating)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 2) };
        if (rating is not { Visible: true })
        {
            row.Visibility = Visibility.Collapsed;
            return row;
        }
        var icon = ProfileVisuals.Icon("users", 16);
        icon.Margin = new Thickness(0, 0, 8, 0);
        row.Children.Add(icon);
        var text = rating.Average is { } average
            ? string.Format(CultureInfo.CurrentCulture, OrganisationText.T("Напарник: ★ {0:0.0} · оценок: {1}", "Напарник: ★ {0:0.0} · оцінок: {1}", "Teammate: ★ {0:0.0} · {1} ratings"), average, rating.Count)
            : OrganisationText.T("Оценок как напарника пока мало", "Оцінок як напарника поки мало", "Not enough teammate ratings yet");
        var label = ProfileVisuals.Text(text, 12, "Text.Secondary");
        label.Margin = new Thickness(0);
        row.Children.Add(label);
        row.ToolTip = OrganisationText.T("Средняя оценка от игроков, с которыми вы играли", "Середня оцінка від гравців, з якими ви грали", "Average rating from players you have played with");
        return row;
    }
}
