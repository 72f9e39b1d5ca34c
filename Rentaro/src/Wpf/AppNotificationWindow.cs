/*
 * Builds and runs one notification card as a borderless, transparent, topmost window placed above
 * the bottom-right corner of the work area. The constructor lays out the badge, texts, optional
 * action and close button. It then wires the expiry timer, pointer hover, the owner's closing and
 * the avatar load. Every way out (timer, close button, action, card click) goes through Dismiss,
 * which the dismissed flag makes one-shot. Closed releases the timer, the image load and the owner
 * subscription.
 */
using System.Windows.Threading;

namespace Rentaro.Wpf;

/// <summary>
/// A pop-up card in the bottom-right corner of the work area. It takes no focus, stays on top,
/// hides after 7 s unless the pointer rests on it, and closes with the window that raised it.
/// </summary>
internal sealed class AppNotificationWindow : Window
{
    /// <summary>
    /// Started once the card is placed, stopped while the pointer is over it and restarted on
    /// leave, so the 7 s count begins again after each hover.
    /// </summary>
    private readonly DispatcherTimer expiry = new() { Interval = TimeSpan.FromSeconds(7) };
    /// <summary>
    /// Cancelled on close so that an avatar arriving late is not applied.
    /// </summary>
    private readonly CancellationTokenSource images = new();
    /// <summary>
    /// Set by Dismiss and by Closed; afterwards it turns Dismiss, Run and the hover restart into
    /// no-ops.
    /// </summary>
    private bool dismissed;

    /// <summary>
    /// The owner is not made the Owner of this window, so the card still shows while the main
    /// window is minimized or hidden in the tray. With activate, the action button and, for a
    /// clickable card, a click on the card run it and close the card.
    /// </summary>
    public AppNotificationWindow(Window owner, string title, string message, string? avatarUrl, string? initial, Action? activate, string actionLabel, string context, bool clickableCard)
    {
        Title = title;
        Width = 360;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        RentaroDesign.Apply(this);
        // Set again after RentaroDesign.Apply, so the window itself stays transparent whatever
        // Apply assigns and only the card is painted.
        Background = Brushes.Transparent;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var avatar = new Image { Stretch = Stretch.UniformToFill };
        // A non-empty initial gives a 40 px avatar badge with its first character upper-cased.
        // Otherwise an info icon is used, and the avatar image is then not placed in the card even
        // if it loads.
        var badge = initial is { Length: > 0 } ? ProfileVisuals.Avatar(avatar, initial[..1].ToUpperInvariant(), 40) : ProfileVisuals.Icon("info", 24);
        badge.Margin = new Thickness(0, 2, 12, 0);
        badge.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(badge);
        var text = new StackPanel();
        Grid.SetColumn(text, 1);
        var eyebrow = ProfileVisuals.Text(context, 11, "Text.Secondary");
        eyebrow.Margin = new Thickness(0);
        text.Children.Add(eyebrow);
        var heading = ProfileVisuals.Text("", RentaroDesign.Number("Font.Body"), "Text.Primary");
        heading.FontWeight = FontWeights.SemiBold;
        heading.TextTrimming = TextTrimming.CharacterEllipsis;
        heading.TextWrapping = TextWrapping.NoWrap;
        EmojiText.SetText(heading, title);
        text.Children.Add(heading);
        var body = ProfileVisuals.Text("", 12, "Text.Secondary");
        // At most 54 px of the message show, with an ellipsis beyond that.
        body.MaxHeight = 54;
        body.TextTrimming = TextTrimming.CharacterEllipsis;
        EmojiText.SetText(body, message);
        text.Children.Add(body);
        if (activate is not null)
        {
            var action = new Button { Content = actionLabel, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0), Style = RentaroDesign.Style("Rentaro.Secondary") };
            // Handled keeps the click from bubbling further, and Run's dismissed check keeps the
            // action from running twice.
            action.Click += (_, e) => { e.Handled = true; Run(activate); };
            text.Children.Add(action);
        }
        grid.Children.Add(text);
        var close = new Button { Content = ProfileVisuals.Icon("x", 14), Width = 28, Height = 28, Padding = new Thickness(6), VerticalAlignment = VerticalAlignment.Top, ToolTip = OrganisationText.T("Закрыть", "Закрити", "Close"), Style = RentaroDesign.Style("Rentaro.Icon") };
        AutomationProperties.SetName(close, OrganisationText.T("Закрыть", "Закрити", "Close"));
        close.Click += (_, e) => { e.Handled = true; Dismiss(); };
        Grid.SetColumn(close, 2);
        grid.Children.Add(close);
        var card = ProfileVisuals.Panel(grid, 14);
        card.Margin = new Thickness(12);
        card.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 2, Opacity = 0.35 };
        if (clickableCard && activate is not null)
        {
            card.Cursor = Cursors.Hand;
            card.MouseLeftButtonUp += (_, _) => Run(activate);
        }
        Content = card;
        AutomationProperties.SetName(this, context + " · " + title);
        AutomationProperties.SetLiveSetting(card, AutomationLiveSetting.Polite);

        expiry.Tick += (_, _) => Dismiss();
        MouseEnter += (_, _) => expiry.Stop();
        MouseLeave += (_, _) => { if (!dismissed) expiry.Start(); };
        EventHandler ownerClosed = (_, _) => Close();
        owner.Closed += ownerClosed;
        Loaded += async (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            // Placed in Loaded because ActualWidth and ActualHeight exist only after layout; the
            // card sits 8 px in from the work area's corner.
            Left = area.Right - ActualWidth - 8;
            Top = area.Bottom - ActualHeight - 8;
            expiry.Start();
            // A failed or cancelled load leaves the badge as it was, and the cancellation check
            // also covers a load that finishes after the card closed.
            try { if (await ProfileImageCache.LoadAvatar(avatarUrl, images.Token) is { } asset && !images.IsCancellationRequested) AvatarAnimation.SetSource(avatar, asset); }
            catch (Exception) { }
        };
        // Unsubscribing from owner.Closed drops the owner's reference to this closed card.
        Closed += (_, _) => { dismissed = true; expiry.Stop(); images.Cancel(); owner.Closed -= ownerClosed; };
    }

    private void Run(Action activate)
    {
        // Nothing runs once the card is dismissed, even if a second click arrives during the fade.
        if (dismissed) return;
        Dismiss();
        activate();
    }

    /// <summary>Fades the card out and closes it; repeated calls do nothing.</summary>
    public void Dismiss()
    {
        if (dismissed) return;
        dismissed = true;
        expiry.Stop();
        // Before the card is loaded there is nothing to fade, so the window closes at once.
        if (Content is FrameworkElement card && IsLoaded) UiMotion.Hide(card, Close);
        else Close();
    }
}
