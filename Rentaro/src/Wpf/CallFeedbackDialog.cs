using System.Globalization;

namespace Rentaro.Wpf;

/// <summary>
/// Asks how a finished call went: stars for the sound and, after a game, for each teammate. Leaving
/// it without an answer tells the service not to ask about that call again.
/// </summary>
internal static class CallFeedbackDialog
{
    private static string T(string ru, string uk, string en) => OrganisationText.T(ru, uk, en);

    /// <summary>Sending needs at least one rating; teammates left unrated are not sent.</summary>
    public static FeedbackSubmission Ask(Window owner, CallFeedbackPrompt prompt)
    {
        var length = TimeSpan.FromSeconds(prompt.DurationSeconds);
        var (window, body) = ThemedDialog.Create(owner, prompt.IsPlay ? T("Как прошла игра?", "Як пройшла гра?", "How was the game?") : T("Как прошёл звонок?", "Як пройшов дзвінок?", "How was the call?"),
            string.Format(CultureInfo.CurrentCulture, T("Разговор длился {0}", "Розмова тривала {0}", "The call lasted {0}"), length.ToString(length.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss", CultureInfo.CurrentCulture)));
        var quality = Stars(body, T("Качество связи", "Якість зв’язку", "Call quality"));
        var teammates = prompt.IsPlay ? prompt.Teammates.Select(mate => (mate.UserId, Rating: Stars(body, mate.Username))).ToArray() : [];
        if (!ThemedDialog.Show(window, body, T("Отправить", "Надіслати", "Send"), T("Не сейчас", "Не зараз", "Not now"), accept: () => quality() is not null || teammates.Any(mate => mate.Rating() is not null)))
            return new FeedbackSubmission(Dismiss: true);
        var votes = teammates.Where(mate => mate.Rating() is not null).Select(mate => new TeammateVote(mate.UserId, mate.Rating()!.Value)).ToArray();
        return new FeedbackSubmission(quality(), votes.Length == 0 ? null : votes);
    }

    /// <summary>A labelled row of five stars; the value is the star last clicked, null before any.</summary>
    private static Func<int?> Stars(StackPanel body, string label)
    {
        int? value = null;
        body.Children.Add(ProfileVisuals.FieldLabel(label));
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var stars = new Button[5];
        for (var i = 0; i < stars.Length; i++)
        {
            var rating = i + 1;
            var star = stars[i] = new Button { Content = "★", FontSize = 22, Width = 36, Height = 36, Style = RentaroDesign.Style("Rentaro.Icon") };
            star.SetResourceReference(Control.ForegroundProperty, "Text.Muted");
            AutomationProperties.SetName(star, label + " · " + string.Format(CultureInfo.CurrentCulture, T("{0} из 5", "{0} з 5", "{0} of 5"), rating));
            star.Click += (_, _) =>
            {
                value = rating;
                for (var j = 0; j < stars.Length; j++) stars[j].SetResourceReference(Control.ForegroundProperty, j < rating ? "Status.Warning" : "Text.Muted");
            };
            row.Children.Add(star);
        }
        body.Children.Add(row);
        return () => value;
    }
}
