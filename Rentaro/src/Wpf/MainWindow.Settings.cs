using Velopack;

namespace Rentaro.Wpf;

/// <summary>Settings, updates and support: the updater's start and the support section with its rail button.</summary>
public partial class MainWindow
{
    private Updater? updater;
    private UpdateStatus updateStatus = new("idle", 0, "");

    /// <summary>
    /// The constructor's updater, none in the preview: the signed feed under ReleaseTrust.Production,
    /// status shown by RenderUpdate, a staged release offered to ApplyUpdate, and the download
    /// paused while a call runs.
    /// </summary>
    private Updater? CreateUpdater() => preview ? null
        : new Updater(new UpdateManager(new SignedReleaseSource()), ApplyUpdate, RenderUpdate, () => callPause.Token);

    /// <summary>
    /// Opens the support section: the panel covers the conversations and the content beside the
    /// rail, and reloads each time it enters the window. Another section takes it out again.
    /// </summary>
    private void SupportNav_Click(object sender, RoutedEventArgs e)
    {
        if (preview)
        {
            ShowNotice(Text("Поддержка", "Підтримка", "Support"), Text("В предпросмотре обращения недоступны.", "У попередньому перегляді звернення недоступні.", "Tickets are not available in the preview."));
            return;
        }
        if (state is null) return;
        supportPanel ??= new SupportPanel(api, ChatImagesCache, this, session?.Token ?? lifetime.Token, SupportTransitionError);
        Grid.SetColumn(supportPanel, 1);
        Grid.SetColumnSpan(supportPanel, 2);
        if (supportPanel.Parent is null) ((Panel)ConversationsSidebar.Parent).Children.Add(supportPanel);
        Navigate("support");
    }

    /// <summary>
    /// The state's support figures: the rail button shows while support is enabled (always in the
    /// preview), its badge counts the unread answers, and an open panel reloads when the tickets change.
    /// </summary>
    private void RefreshSupportState(int unread, long revision, bool enabled)
    {
        if (supportNavHolder is null)
        {
            var label = new TextBlock { Text = Text("Помощь", "Допомога", "Help"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            label.SetResourceReference(TextBlock.FontSizeProperty, "Font.Meta");
            var badge = new Border
            {
                Child = new TextBlock { FontSize = 10, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center },
                MinWidth = 16, Padding = new(4, 0, 4, 0), CornerRadius = new(8), Margin = new(0, -14, -16, 0), Visibility = Visibility.Collapsed,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            };
            badge.SetResourceReference(Border.BackgroundProperty, "Status.Danger");
            var button = new Button { Content = new Grid { Children = { label, badge } }, Width = 56, Height = 44, Margin = new(0, 2, 0, 2) };
            button.SetResourceReference(StyleProperty, "Rentaro.Icon");
            AutomationProperties.SetName(button, label.Text);
            button.Click += SupportNav_Click;
            var rail = (Panel)MissedNav.Parent;
            rail.Children.Insert(rail.Children.IndexOf(MissedNav) + 1, button);
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MainViewModel.Section) && vm.Section != "support" && supportPanel?.Parent is Panel host)
                    host.Children.Remove(supportPanel);
            };
            supportNavHolder = button;
            supportBadge = badge;
        }
        supportNavHolder.Visibility = enabled || preview ? Visibility.Visible : Visibility.Collapsed;
        if (unread != previousSupportUnread && supportBadge is Border { Child: TextBlock count })
        {
            count.Text = unread.ToString();
            supportBadge.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
            previousSupportUnread = unread;
        }
        if (revision != previousSupportRevision)
        {
            previousSupportRevision = revision;
            if (supportPanel?.IsVisible == true) _ = supportPanel.Refresh();
        }
    }
}
