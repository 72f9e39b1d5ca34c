/*
 * Builds a fixed-width profile window for one user: a close button, banner, avatar badge, name,
 * username, about text, gender, teammate rating, chips for known interest and language codes,
 * action buttons and a "more" menu. The text items, buttons and menu entries are added by local
 * functions that write into the panel, action row and menu they capture. Which buttons and menu
 * entries appear depends on whether the profile has a Steam id, is a friend or is the user's own.
 * Avatar and banner load one after the other once the window has loaded, and closing the window
 * cancels both loads.
 */
namespace Rentaro.Wpf;

using Rentaro.Desktop;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

internal static class ProfileCard
{
    public static Window Create(Window owner, Core.UserProfile p, Action chat, Action call, Action note, Action block)
    {
        var w = new Window { Owner = owner, Title = "@" + p.Username, Width = 360, SizeToContent = SizeToContent.Height };
        var work = SystemParameters.WorkArea;
        // The window grows with its content up to the work area height minus 60, after which the
        // ScrollViewer scrolls the panel.
        w.MaxHeight = work.Height - 60;
        w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        w.ResizeMode = ResizeMode.NoResize;
        w.Background = (Brush)owner.FindResource("Bg"); w.Foreground = (Brush)owner.FindResource("Text");
        RentaroDesign.Apply(w);
        ProfileVisuals.Chrome(w);
        var panel = new StackPanel { Margin = new Thickness(18) };
        w.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var close = new Button { Content = "×", HorizontalAlignment = HorizontalAlignment.Right, Style = RentaroDesign.Style("Rentaro.Icon"), FontSize = 20, Padding = new Thickness(0), Margin = new Thickness(0, 0, 0, 6) };
        // Lets the close button take clicks when it lies inside the window chrome's caption area.
        System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(close, true);
        close.Click += (_, _) => w.Close();
        panel.Children.Add(close);
        var banner = new Image { Height = 124, Stretch = Stretch.UniformToFill };
        panel.Children.Add(ProfileVisuals.Cover(banner));
        var avatar = new Image { Stretch = Stretch.UniformToFill };
        // The badge shows the first letter of the username in upper case, so "alice" gives "A",
        // and "M" when the username is empty.
        var badge = ProfileVisuals.Avatar(avatar, string.IsNullOrEmpty(p.Username) ? "M" : p.Username[..1].ToUpperInvariant(), 88);
        // The negative top margin pulls the 88 wide badge 34 units up over the bottom of the
        // banner.
        badge.Margin = new Thickness(12, -34, 0, 6);
        panel.Children.Add(badge);
        // The real name is used when it is not empty, otherwise the username; when both are empty
        // no heading is added.
        var name = p.Details.RealName.Length > 0 ? p.Details.RealName : p.Username;
        if (name.Length > 0)
        {
            var heading = ProfileVisuals.Text("", RentaroDesign.Number("Font.Section"), "Text.Primary");
            // The heading is created empty and its text is set through EmojiText.
            EmojiText.SetText(heading, name);
            panel.Children.Add(heading);
        }
        // Section skips empty strings, so an empty About text or a gender other than "male" or
        // "female" adds no line.
        Section("@" + p.Username);
        Section(p.Details.About);
        Section(p.Details.Gender switch { "male" => UiText.Translate("Пол: мужской"), "female" => UiText.Translate("Пол: женский"), _ => "" });
        // Личная репутация: пользователь видит оценку как партнёра по игре.
        panel.Children.Add(FeedbackProfile.Create(p.TeammateRating));
        var tags = new WrapPanel { Margin = new Thickness(0, 8, 0, 4) }; panel.Children.Add(tags);
        // Only codes found in this table get a chip and unknown codes are skipped; a null
        // LookingFor or Languages list counts as empty, and a code that appears twice gets two
        // chips.
        var labels = new Dictionary<string, string> { ["ru"] = "Русский", ["en"] = "English", ["uk"] = "Українська", ["team"] = UiText.Translate("Командную игру"), ["friends"] = UiText.Translate("Новых друзей"), ["company"] = UiText.Translate("Компанию"), ["chat"] = UiText.Translate("Общение") };
        foreach (var tag in (p.Details.LookingFor ?? []).Concat(p.Details.Languages ?? []))
            if (labels.TryGetValue(tag, out var label))
                tags.Children.Add(new Border { CornerRadius = new CornerRadius(14), Background = ProfileVisuals.Brush("Accent.Selected"), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 6), Child = ProfileVisuals.Text(label, 12, "Text.Primary") });
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) }; panel.Children.Add(actions);
        // Opens the Steam community profile in the default handler for the link, by shell
        // execution.
        if (p.SteamId != null) Action("Steam ↗", () => Process.Start(new ProcessStartInfo($"https://steamcommunity.com/profiles/{p.SteamId}") { UseShellExecute = true }));
        // Chat and call buttons appear only for friends, and like every action button they close
        // the window before calling back.
        if (p.IsFriend) { Action(UiText.Translate("Написать"), chat); Action(UiText.Translate("Позвонить"), call); }
        var more = new Button { Content = "···", ToolTip = UiText.Translate("Действия с профилем"), Style = (Style)owner.FindResource("SurfaceButton"), Margin = new Thickness(0, 4, 0, 4) };
        actions.Children.Add(more);
        var menu = new ContextMenu();
        var copyFeedback = ProfileVisuals.Text("", 12, "Status.Success");
        copyFeedback.Visibility = Visibility.Collapsed;
        System.Windows.Automation.AutomationProperties.SetLiveSetting(copyFeedback, System.Windows.Automation.AutomationLiveSetting.Polite);
        panel.Children.Add(copyFeedback);
        // Passing false keeps the window open, so the success text or the clipboard error message
        // stays visible and the polite live setting lets screen readers announce it.
        Menu(UiText.Translate("Скопировать ник"), () =>
        {
            try
            {
                Clipboard.SetText("@" + p.Username);
                copyFeedback.SetResourceReference(TextBlock.ForegroundProperty, "Status.Success");
                copyFeedback.Text = ProfileStrings.Get("copied");
            }
            catch (Exception ex)
            {
                copyFeedback.SetResourceReference(TextBlock.ForegroundProperty, "Status.Danger");
                copyFeedback.Text = AppDiagnostics.UserMessage(ex);
            }

            copyFeedback.Visibility = Visibility.Visible;
            copyFeedback.BringIntoView();
        }, false);
        // The note entry is shown only for friends, and the block entry is left out on the user's
        // own profile.
        if (p.IsFriend) Menu(UiText.Translate("Личная заметка"), note);
        if (!p.IsSelf) Menu(UiText.Translate("Заблокировать"), block);
        // The menu opens on a left click and is placed against the "more" button.
        more.Click += (_, _) => { menu.PlacementTarget = more; menu.IsOpen = true; };
        var images = new CancellationTokenSource();
        var imageToken = images.Token;
        // Closing the window cancels and disposes the source; the token was taken beforehand, so
        // the load handler never reads the source itself.
        w.Closed += (_, _) => { images.Cancel(); images.Dispose(); };
        w.Loaded += async (_, _) =>
        {
            try
            {
                // Each image load fails on its own: a failure that is not a cancellation adds an
                // "images unavailable" line, so when both loads fail the line appears twice, and
                // cancellation caused by closing is ignored.
                var value = await ProfileImageCache.LoadAvatar(p.AvatarUrl, imageToken);
                if (imageToken.IsCancellationRequested) return;
                AvatarAnimation.SetSource(avatar, value);
            }
            catch (OperationCanceledException) when (imageToken.IsCancellationRequested) { }
            catch { if (!imageToken.IsCancellationRequested) Section(UiText.Translate("Изображения временно недоступны.")); }
            try
            {
                var value = await ProfileImageCache.Load(p.BannerUrl, imageToken);
                if (!imageToken.IsCancellationRequested) banner.Source = value;
            }
            catch (OperationCanceledException) when (imageToken.IsCancellationRequested) { }
            catch { if (!imageToken.IsCancellationRequested) Section(UiText.Translate("Изображения временно недоступны.")); }
        };
        return w;

        // Adds a wrapping line of text at 13 points by default and adds nothing for an empty
        // string.
        void Section(string value, double size = 13)
        {
            if (value.Length == 0) return;
            panel.Children.Add(new TextBlock { Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) });
        }
        void Action(string label, Action action)
        {
            var button = new Button { Content = label, Margin = new Thickness(0, 4, 8, 4), Style = (Style)owner.FindResource("SurfaceButton") };
            // The window closes before the callback runs, so the callback works without the card
            // open.
            button.Click += (_, _) => { w.Close(); action(); };
            actions.Children.Add(button);
        }
        void Menu(string label, Action action, bool close = true)
        {
            var item = new MenuItem { Header = label };
            // The close flag decides whether the window closes before the callback runs; only the
            // copy entry passes false.
            item.Click += (_, _) => { if (close) w.Close(); action(); };
            menu.Items.Add(item);
        }
    }
}
