using System.Windows.Shell;

namespace Rentaro.Wpf;

/// <summary>
/// One entry of the quick switcher. Ids are unique across kinds; Open performs the jump.
/// </summary>
internal sealed record QuickDestination(string Id, string Kind, string Title, string Subtitle, string Icon, Func<Task> Open);

/// <summary>
/// Search over chats, friends, settings and actions. Typing filters, the arrows move, Enter or a
/// click chooses and Esc closes. The choice is left in Chosen; ShowCentered also opens it.
/// </summary>
internal sealed class QuickSwitcherWindow : Window
{
    private readonly QuickDestination[] destinations;
    private readonly TextBox search = new() { Padding = new Thickness(8, 6, 8, 6), BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    private readonly ListBox list = new() { MaxHeight = 360, BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly TextBlock empty = ProfileVisuals.Text(T("Ничего не найдено", "Нічого не знайдено", "Nothing found"), 13, "Text.Secondary");
    private bool modeless, closing;

    public QuickDestination? Chosen { get; private set; }

    internal static string T(string ru, string uk, string en) => OrganisationText.T(ru, uk, en);

    public QuickSwitcherWindow(IEnumerable<QuickDestination> destinations) : this(null, () => destinations) { }

    /// <summary>
    /// The source is read once, when the window is made, so later changes to the lists do not
    /// show until it is opened again.
    /// </summary>
    public QuickSwitcherWindow(Window? owner, Func<IEnumerable<QuickDestination>> source)
    {
        if (owner is not null) Owner = owner;
        destinations = [.. source()];
        Title = T("Быстрый переход", "Швидкий перехід", "Quick switcher");
        Width = 560;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        RentaroDesign.Apply(this);
        ProfileVisuals.Chrome(this);
        WindowChrome.GetWindowChrome(this).CaptionHeight = 0;

        var body = new StackPanel { Margin = new Thickness(14) };
        var field = new DockPanel { Margin = new Thickness(4, 0, 4, 8) };
        var icon = ProfileVisuals.Icon("search", 18);
        icon.Margin = new Thickness(4, 0, 6, 0);
        field.Children.Add(icon);
        search.SetResourceReference(ForegroundProperty, "Text.Primary");
        search.SetResourceReference(TextBoxBase.CaretBrushProperty, "Text.Primary");
        search.SetResourceReference(FontSizeProperty, "Font.Section");
        AutomationProperties.SetName(search, T("Друг, чат или настройка", "Друг, чат або налаштування", "Friend, chat or setting"));
        field.Children.Add(search);
        body.Children.Add(field);
        list.SetResourceReference(BackgroundProperty, "Surface.Default");
        AutomationProperties.SetName(list, Title);
        body.Children.Add(list);
        empty.Margin = new Thickness(8);
        body.Children.Add(empty);
        Content = body;

        search.TextChanged += (_, _) => Filter();
        search.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.Down or Key.Up && list.Items.Count > 0)
            {
                list.SelectedIndex = Math.Clamp(list.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, list.Items.Count - 1);
                list.ScrollIntoView(list.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter) { Choose(); e.Handled = true; }
        };
        list.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { Choose(); e.Handled = true; } };
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
        // Losing focus to another window closes a switcher that was not shown modally.
        Closing += (_, _) => closing = true;
        Deactivated += (_, _) => { if (modeless && !closing) Close(); };
        Loaded += (_, _) => { search.Focus(); Keyboard.Focus(search); };
        Filter();
    }

    /// <summary>
    /// Every word of the query must appear in the title or subtitle, ignoring case. At most 40
    /// rows are listed; the first is highlighted so Enter takes it.
    /// </summary>
    private void Filter()
    {
        list.Items.Clear();
        var words = search.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var destination in destinations.Where(d => words.All(word => (d.Title + " " + d.Subtitle).Contains(word, StringComparison.CurrentCultureIgnoreCase))).Take(40))
        {
            var row = new DockPanel { Margin = new Thickness(4, 6, 4, 6) };
            var glyph = ProfileVisuals.Icon(destination.Icon, 18);
            glyph.Margin = new Thickness(0, 0, 12, 0);
            row.Children.Add(glyph);
            var text = new StackPanel();
            var title = new TextBlock { FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            EmojiText.SetText(title, destination.Title);
            text.Children.Add(title);
            text.Children.Add(new TextBlock { Text = destination.Subtitle, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = RentaroDesign.Brush("Text.Secondary") });
            row.Children.Add(text);
            var item = new ListBoxItem { Content = row, Tag = destination };
            AutomationProperties.SetName(item, destination.Title + " · " + destination.Subtitle);
            item.MouseLeftButtonUp += (_, _) => { list.SelectedItem = item; Choose(); };
            list.Items.Add(item);
        }
        if (list.Items.Count > 0) list.SelectedIndex = 0;
        empty.Visibility = list.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Choose()
    {
        if (list.SelectedItem is not ListBoxItem { Tag: QuickDestination destination }) return;
        Chosen = destination;
        Close();
    }

    /// <summary>
    /// Shows the switcher over its owner without blocking it and, once closed with a choice,
    /// opens that choice. A failure is told in a notice over the owner.
    /// </summary>
    public async Task ShowCentered()
    {
        var closed = new TaskCompletionSource();
        Closed += (_, _) => closed.TrySetResult();
        modeless = true;
        Show();
        Activate();
        await closed.Task;
        if (Chosen is null) return;
        try { await Chosen.Open(); }
        catch (Exception error) when (Owner is { } owner && owner.IsLoaded)
        {
            ThemedDialog.Notice(owner, T("Не удалось открыть", "Не вдалося відкрити", "Could not open"), Rentaro.Desktop.AppDiagnostics.UserMessage(error));
        }
    }
}
