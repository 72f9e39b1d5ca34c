/*
 * Shows the signed-in user's support requests in a WPF panel and lets them create new ones or
 * reply, with image attachments and an optional last-error code. The layout has a fixed navigation
 * column on the left. On the right are a header, scrollable content, a footer composer and a
 * detail sidebar that appears only when the panel is wide enough. Every server call runs inside
 * Safe, whose busy flag admits one operation at a time and replays a refresh that was asked for
 * meanwhile. A few controls, such as body, feedback, draftImages and cancelUpload, are built once
 * and moved between the create form and the reply composer with Detach. Client ids paired with
 * JSON fingerprints let a failed send be retried under the same id only while its content stays
 * unchanged.
 */
using Rentaro.Core;
using Rentaro.Desktop;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Rentaro.Wpf;

/// <summary>
/// The root Grid has two columns: navigation at width 232 and rightArea filling the rest. Dispose
/// cancels pending uploads and thumbnail loads and disposes the account wrapper.
/// </summary>
internal sealed class SupportPanel : Grid, IDisposable
{
    /// <summary>
    /// Built from the ClientApi and the session token. Safe calls EnsureActive before every
    /// operation, and IsActive reports IsCurrent.
    /// </summary>
    private readonly AccountSessionApi account;
    private readonly ChatImageCache cache;
    private readonly Window owner;
    /// <summary>
    /// Allows at most four LoadThumbnail fetches at once; further calls wait for a free slot.
    /// </summary>
    private readonly SemaphoreSlim thumbnailSlots = new(4);
    /// <summary>
    /// Linked to the session token, so both the end of the session and Dispose cancel waiting and
    /// running thumbnail loads.
    /// </summary>
    private readonly CancellationTokenSource thumbnailCancellation;
    /// <summary>
    /// Read once each time the create form opens; the constructor replaces a null callback with one
    /// that returns null.
    /// </summary>
    private readonly Func<(string Code, string Feature)?> diagnostic;
    private readonly CheckBox includeDiagnostic = new();
    /// <summary>
    /// Holds the value captured when the create form opened. SendNew attaches this value rather
    /// than calling the callback again, so what is sent matches the text the user saw.
    /// </summary>
    private (string Code, string Feature)? diagnosticSnapshot;
    private readonly StackPanel list = new();
    private readonly StackPanel content = new();
    private readonly StackPanel footer = new();
    /// <summary>
    /// Row of pending attachment cards. It is moved between the create form and the reply composer
    /// and rebuilt by RenderDraftImages.
    /// </summary>
    private readonly StackPanel draftImages = new() { Orientation = Orientation.Horizontal };
    private readonly TextBlock headerTitle = new() { FontSize = RentaroDesign.Number("Font.Section"), FontWeight = FontWeights.SemiBold };
    private readonly TextBlock headerHint = new() { FontSize = 12, Margin = new(0, 6, 0, 0) };
    /// <summary>
    /// Placeholder drawn over body. It ignores hit testing so clicks reach the text box, and its
    /// right margin of 81 keeps it clear of the attach and send buttons that sit inside body's
    /// 80-pixel right padding.
    /// </summary>
    private readonly TextBlock replyHint = new()
    {
        IsHitTestVisible = false,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new(11, 11, 81, 0)
    };
    private readonly StackPanel headerActions = new() { Orientation = Orientation.Horizontal };
    private readonly Grid rightArea = new();
    /// <summary>
    /// Starts collapsed; UpdateDetailLayout shows it only for an open conversation on a wide enough
    /// area.
    /// </summary>
    private readonly Border detailSidebar = new() { Visibility = Visibility.Collapsed };
    private ScrollViewer contentScroll;
    /// <summary>
    /// Records that the current view wants the sidebar; the sidebar is actually shown only if the
    /// width check in UpdateDetailLayout also passes.
    /// </summary>
    private bool detailVisible;
    private readonly TextBlock feedback = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Error line in the navigation column. Safe writes the same message here and into feedback, so
    /// it is visible even when feedback has been moved out of view.
    /// </summary>
    private readonly TextBlock sideFeedback = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 5, 0, 10) };
    private readonly Button previousPage = Button("Назад", "Rentaro.Ghost");
    private readonly Button nextPage = Button("Далее", "Rentaro.Ghost");
    /// <summary>
    /// Zero-based page index sent to the list request and changed by the previous and next buttons.
    /// </summary>
    private int page;
    private readonly Button allNavigation = Button("", "Rentaro.Ghost");
    private readonly Button createNavigation = Button("", "Rentaro.Ghost");
    private readonly Button cancelUpload = Button("Отменить загрузку", "Rentaro.Ghost");
    /// <summary>
    /// Set only while UploadImages runs, so the cancel button has something to cancel.
    /// </summary>
    private CancellationTokenSource uploadCancellation;
    private readonly TextBox subject = new() { MaxLength = 160 };
    private readonly TextBox body = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 88, MaxLength = 8000 };
    private readonly ComboBox category = new();
    /// <summary>
    /// Draft attachments of the form currently shown. ChooseImages and AddClipboardImage keep the
    /// count at five or below.
    /// </summary>
    private readonly List<DraftImage> images = [];
    /// <summary>
    /// Id of the open conversation; null means the welcome list or the create form is showing.
    /// </summary>
    private Guid? selected;
    /// <summary>
    /// Id returned by a create call whose follow-up image step has not finished yet. A retry of
    /// SendNew then skips creating the request again.
    /// </summary>
    private Guid? pendingTicket;
    /// <summary>
    /// Client id for the create call. It stays the same across retries and is replaced only when a
    /// fresh form opens or a send succeeds.
    /// </summary>
    private Guid createId = Guid.NewGuid();
    /// <summary>
    /// Client id for the next reply, replaced after a successful reply or when another conversation
    /// is opened.
    /// </summary>
    private Guid messageId = Guid.NewGuid();
    /// <summary>
    /// busy is the single-operation gate, creating marks the create form, and refreshPending
    /// records a Refresh that arrived while busy.
    /// </summary>
    private bool busy, creating, refreshPending;
    /// <summary>
    /// JSON of the last attempted create payload and the last attempted message payload. Null means
    /// no attempt yet, or the server rejected the last attempt as a bad request.
    /// </summary>
    private string createSignature, messageSignature;
    /// <summary>
    /// Last loaded conversation, kept so LoadDetail can merge earlier messages into it.
    /// </summary>
    private SupportDetailView detail;
    /// <summary>
    /// Last page returned by LoadList; ShowWelcome renders from it without another request.
    /// </summary>
    private SupportTicketView[] currentTickets = [];

    public bool IsActive => account.IsCurrent;
    /// <summary>
    /// While an operation runs, this only sets refreshPending, and Safe starts a Reload once that
    /// operation ends. Otherwise it reloads at once.
    /// </summary>
    public Task Refresh()
    {
        if (busy)
        {
            refreshPending = true;
            return Task.CompletedTask;
        }

        return Reload();
    }

    /// <summary>
    /// Builds the navigation column and the right-hand grid, fills the category list and wires
    /// handlers. No data is requested until the panel raises Loaded.
    /// </summary>
    public SupportPanel(ClientApi api, ChatImageCache cache, Window owner, CancellationToken session, Func<(string Code, string Feature)?> diagnostic = null)
    {
        this.cache = cache;
        this.owner = owner;
        this.diagnostic = diagnostic ?? (() => null);
        account = new(api, session);
        // Linking means either the session ending or Dispose stops thumbnail work.
        thumbnailCancellation = CancellationTokenSource.CreateLinkedTokenSource(session);
        SetResourceReference(BackgroundProperty, "Background.App");
        ColumnDefinitions.Add(new() { Width = new(232) });
        ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

        // Builds the two-line content used by both navigation buttons: a bold heading and a
        // smaller secondary hint.
        StackPanel NavLabel(string heading, string hint)
        {
            StackPanel panel = new();
            TextBlock title = Text(heading);
            title.FontWeight = FontWeights.SemiBold;
            panel.Children.Add(title);
            TextBlock secondary = Text(hint, 11);
            secondary.Margin = new(0, 5, 0, 0);
            secondary.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
            panel.Children.Add(secondary);
            return panel;
        }

        StackPanel navigation = new() { Margin = new(12, 20, 10, 14) };
        TextBlock eyebrow = Text("DRANODEX · ПОДДЕРЖКА", 11);
        eyebrow.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        navigation.Children.Add(eyebrow);
        TextBlock title = Text("Помощь", 18);
        title.FontWeight = FontWeights.SemiBold;
        title.Margin = new(4, 8, 0, 16);
        navigation.Children.Add(title);

        allNavigation.Content = NavLabel("Мои обращения", "История и ответы поддержки");
        allNavigation.HorizontalContentAlignment = HorizontalAlignment.Left;
        allNavigation.Margin = new(0, 0, 0, 4);
        allNavigation.Padding = new(10, 8, 10, 8);
        allNavigation.Click += (_, _) => BackToList();
        navigation.Children.Add(allNavigation);

        createNavigation.Content = NavLabel("Новое обращение", "Расскажите, что случилось");
        createNavigation.HorizontalContentAlignment = HorizontalAlignment.Left;
        createNavigation.Margin = new(0, 0, 0, 16);
        createNavigation.Padding = new(10, 8, 10, 8);
        createNavigation.Click += (_, _) => ShowCreate();
        navigation.Children.Add(createNavigation);

        TextBlock help = Text("Мы рядом, если что-то пошло не так или появилась идея.", 12);
        help.Margin = new(4, 18, 4, 0);
        help.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        navigation.Children.Add(help);

        sideFeedback.SetResourceReference(TextBlock.ForegroundProperty, "Status.Danger");
        navigation.Children.Add(sideFeedback);

        Border navigationBorder = new()
        {
            Child = navigation,
            BorderThickness = new(0, 0, 1, 0)
        };
        navigationBorder.SetResourceReference(BackgroundProperty, "Background.Navigation");
        navigationBorder.SetResourceReference(Border.BorderBrushProperty, "Border.Subtle");
        Children.Add(navigationBorder);

        // Both page buttons stay disabled until LoadList has seen how many requests came back.
        previousPage.IsEnabled = nextPage.IsEnabled = false;
        // Page changes before Refresh runs. If an operation is in progress, the deferred reload
        // still picks up the new page.
        previousPage.Click += async (_, _) => { if (page > 0) { page--; await Refresh(); } };
        // Has no upper bound of its own; LoadList enables this button only after a full page of
        // 100 comes back.
        nextPage.Click += async (_, _) => { page++; await Refresh(); };

        // Three rows (header, scrolling content, footer) and two columns. The second column starts
        // at width 0 and UpdateDetailLayout widens it to 220.
        Grid main = rightArea;
        main.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        main.ColumnDefinitions.Add(new() { Width = new(0) });
        main.RowDefinitions.Add(new() { Height = GridLength.Auto });
        main.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        main.RowDefinitions.Add(new() { Height = GridLength.Auto });

        DockPanel header = new() { Margin = new(22, 12, 22, 12) };
        DockPanel.SetDock(headerActions, Dock.Right);
        header.Children.Add(headerActions);
        StackPanel headerText = new();
        headerText.Children.Add(headerTitle);
        headerHint.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        headerText.Children.Add(headerHint);
        header.Children.Add(headerText);
        Border headerBorder = new() { Child = header, BorderThickness = new(0, 0, 0, 1) };
        headerBorder.SetResourceReference(Border.BorderBrushProperty, "Border.Subtle");
        // The header spans both columns, so it runs above the sidebar as well.
        Grid.SetColumnSpan(headerBorder, 2);
        main.Children.Add(headerBorder);

        contentScroll = new() { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(contentScroll, 1);
        main.Children.Add(contentScroll);
        Grid.SetRow(footer, 2);
        main.Children.Add(footer);
        footer.Margin = new(22, 0, 22, 16);

        detailSidebar.Padding = new(16, 20, 16, 16);
        detailSidebar.BorderThickness = new(1, 0, 0, 0);
        detailSidebar.SetResourceReference(Border.BorderBrushProperty, "Border.Subtle");
        detailSidebar.SetResourceReference(BackgroundProperty, "Background.Navigation");
        // The sidebar sits in column 1 and spans the content and footer rows, leaving the header
        // full width.
        Grid.SetColumn(detailSidebar, 1);
        Grid.SetRow(detailSidebar, 1);
        Grid.SetRowSpan(detailSidebar, 2);
        main.Children.Add(detailSidebar);

        Grid.SetColumn(main, 1);
        Children.Add(main);
        // The sidebar depends on width, so every resize re-runs the 700-pixel check.
        main.SizeChanged += (_, _) => UpdateDetailLayout();
        feedback.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        (string Tag, string Label)[] categories =
        [
            ("bug", "Ошибка приложения"),
            ("idea", "Предложение"),
            ("question", "Вопрос"),
            ("other", "Другое")
        ];
        // Tag carries the category value sent to the server and Content the translated label;
        // SendNew reads Tag.
        foreach ((string tag, string label) in categories)
            category.Items.Add(new ComboBoxItem { Tag = tag, Content = T(label) });
        category.SelectedIndex = 0;
        // PreviewKeyDown sees Ctrl+V before the TextBox runs its own paste, so an image on the
        // clipboard can be taken first.
        body.PreviewKeyDown += PasteImage;
        replyHint.Text = T("Напишите ответ…");
        replyHint.SetResourceReference(TextBlock.ForegroundProperty, "Text.Muted");
        // The placeholder is shown only while body is completely empty; a single space hides it.
        body.TextChanged += (_, _) => replyHint.Visibility = body.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        cancelUpload.Visibility = Visibility.Collapsed;
        cancelUpload.Click += (_, _) => uploadCancellation?.Cancel();
        // Loaded can fire again whenever the panel re-enters the visual tree, and each time it
        // starts a full Reload.
        Loaded += async (_, _) => await Reload();
    }

    private static string T(string value) => UiText.Translate(value);
    /// <summary>
    /// Sizes 18 and above use the section font resource, 13 uses the body resource, and 12 uses the
    /// meta resource. Any other size is fixed, except that 15 maps to 14. So size 22 follows the
    /// section resource, 11 stays 11, and 15 becomes 14.
    /// </summary>
    private static TextBlock Text(string value, double size = 13)
    {
        TextBlock block = new() { Text = T(value), TextWrapping = TextWrapping.Wrap };
        string typography = size switch { >= 18 => "Font.Section", 13 => "Font.Body", 12 => "Font.Meta", _ => null };
        if (typography is not null)
            block.SetResourceReference(TextBlock.FontSizeProperty, typography);
        else
            block.FontSize = size == 15 ? 14 : size;
        return block;
    }

    /// <summary>
    /// Makes a square icon button whose side comes from the icon-size resource, with no padding and
    /// no minimum width.
    /// </summary>
    private static void CompactComposerAction(Button button)
    {
        button.SetResourceReference(WidthProperty, "Control.Icon");
        button.SetResourceReference(HeightProperty, "Control.Icon");
        button.SetResourceReference(MinHeightProperty, "Control.Icon");
        button.MinWidth = 0;
        button.Padding = new(0);
        button.Margin = new(2, 4, 2, 4);
    }

    /// <summary>
    /// Takes a style resource key, so the button follows the style if the theme changes.
    /// </summary>
    private static Button Button(string value, string style = "Rentaro.Secondary")
    {
        Button button = new() { Content = T(value), Margin = new(0, 4, 8, 4) };
        button.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, style);
        return button;
    }

    /// <summary>
    /// Rounded card with padding, subtle border and the default surface background, used for list
    /// shells, forms and draft cards.
    /// </summary>
    private static Border Surface(UIElement child)
    {
        Border border = new()
        {
            Child = child,
            CornerRadius = new(12),
            Padding = new(16),
            BorderThickness = new(1)
        };
        border.SetResourceReference(BackgroundProperty, "Surface.Default");
        border.SetResourceReference(Border.BorderBrushProperty, "Border.Subtle");
        return border;
    }

    /// <summary>
    /// If another operation holds busy, the new action is dropped, not queued. Both feedback lines
    /// are cleared first. A cancellation ends the action silently, and any other exception becomes
    /// a user message in both lines. The finally block frees busy and then starts one deferred
    /// Reload if Refresh asked for it.
    /// </summary>
    private async Task Safe(Func<Task> action)
    {
        if (busy) return;
        busy = true;
        try
        {
            // Runs inside the try, so anything it throws is reported like a failed request.
            account.EnsureActive();
            feedback.Text = sideFeedback.Text = "";
            await action();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { feedback.Text = sideFeedback.Text = AppDiagnostics.UserMessage(ex); }
        finally
        {
            busy = false;
            if (refreshPending)
            {
                refreshPending = false;
                // The deferred reload is not awaited; it passes through Safe again and takes busy
                // in turn.
                _ = Reload();
            }
        }
    }

    /// <summary>
    /// Loads the list first, then either the open conversation or the welcome view. When the create
    /// form is showing, nothing is redrawn, so the draft survives.
    /// </summary>
    private async Task Reload()
    {
        await Safe(async () =>
        {
            await LoadList();
            if (selected is Guid id) await LoadDetail(id);
            else if (!creating) ShowWelcome();
        });
    }

    /// <summary>
    /// Fetches one page and enables Next only when exactly 100 requests came back. A last page
    /// holding exactly 100 still enables Next; the following page then returns 0 and shows the
    /// empty message with the page buttons.
    /// </summary>
    private async Task LoadList()
    {
        var tickets = await account.Get<SupportTicketView[]>($"api/support?page={page}");
        currentTickets = tickets;
        previousPage.IsEnabled = page > 0;
        nextPage.IsEnabled = tickets.Length == 100;
        list.Children.Clear();
        // Adds a placeholder line when the page is empty.
        if (tickets.Length == 0) list.Children.Add(Text("Обращений пока нет", 12));
        foreach (var ticket in tickets)
        {
            StackPanel row = new() { Margin = new(2, 3, 2, 3) };
            row.Children.Add(new TextBlock {
                Text = (ticket.Unread ? "●  " : "") + ticket.Subject,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            TextBlock preview = new() {
                Text = string.IsNullOrWhiteSpace(ticket.LastMessage) ? Status(ticket.Status) : ticket.LastMessage,
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new(0, 5, 0, 3)
            };
            preview.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
            row.Children.Add(preview);
            // LastMessageAt is Unix seconds. A value of 0 or below gives an empty string, and
            // anything else becomes local time in the current culture's short date and time.
            string when = ticket.LastMessageAt > 0 ? DateTimeOffset.FromUnixTimeSeconds(ticket.LastMessageAt).ToLocalTime().ToString("g", CultureInfo.CurrentCulture) : "";
            TextBlock meta = new() {
                Text = Status(ticket.Status) + (when.Length > 0 ? " · " + when : ""),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            meta.SetResourceReference(TextBlock.ForegroundProperty, "Text.Muted");
            row.Children.Add(meta);
            Button button = Button("", "Rentaro.Ghost");
            button.Content = row;
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            // Each foreach iteration has its own ticket variable, so every row opens its own
            // request.
            button.Click += async (_, _) => await Open(ticket.Id);
            list.Children.Add(button);
        }
    }

    /// <summary>
    /// Maps known status codes to labels before translation; an unknown code passes through
    /// unchanged and is still given to T.
    /// </summary>
    private static string Status(string status) => T(status switch
    {
        "waiting_support" => "Ожидает ответа",
        "in_progress" => "В работе",
        "waiting_user" => "Ожидаем вашего ответа",
        "closed" => "Закрыто",
        _ => status
    });

    /// <summary>
    /// The sidebar appears only when detailVisible is set and the right area is at least 700 wide.
    /// At a width of 650, column 1 drops to 0 and content and footer span both columns.
    /// </summary>
    private void UpdateDetailLayout()
    {
        bool visible = detailVisible && rightArea.ActualWidth >= 700;
        rightArea.ColumnDefinitions[1].Width = new(visible ? 220 : 0);
        detailSidebar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        Grid.SetColumnSpan(contentScroll, visible ? 1 : 2);
        Grid.SetColumnSpan(footer, visible ? 1 : 2);
    }

    /// <summary>
    /// Blocked while busy or when the user keeps the draft. Otherwise it drops the open
    /// conversation, any pending created request and the draft, then redraws the welcome list
    /// without a new request.
    /// </summary>
    private void BackToList()
    {
        if (busy || !CanLeaveDraft()) return;
        selected = null;
        detail = null;
        creating = false;
        pendingTicket = null;
        images.Clear();
        subject.Clear();
        body.Clear();
        ShowWelcome();
    }

    /// <summary>
    /// Highlights the navigation button of the current mode and hides the sidebar. It clears
    /// content, footer and header actions. With userTitle the title is user text (a request
    /// subject), so it is not translated and the create/cancel header button is omitted.
    /// </summary>
    private void ResetContent(string title, string subtitle, bool userTitle = false)
    {
        allNavigation.SetResourceReference(BackgroundProperty, creating ? "Background.Navigation" : "Accent.Selected");
        createNavigation.SetResourceReference(BackgroundProperty, creating ? "Accent.Selected" : "Background.Navigation");
        detailVisible = false;
        UpdateDetailLayout();
        content.Children.Clear();
        footer.Children.Clear();
        content.Margin = new(22, 22, 22, 18);
        headerTitle.Text = userTitle ? title : T(title);
        headerHint.Text = T(subtitle);
        headerActions.Children.Clear();
        if (!userTitle)
        {
            Button createButton = creating
                ? Button("Отмена", "Rentaro.Secondary")
                : Button("Новое обращение", "Rentaro.Primary");
            createButton.Click += (_, _) =>
            {
                if (creating) BackToList();
                else ShowCreate();
            };
            headerActions.Children.Add(createButton);
        }
    }

    /// <summary>
    /// Renders currentTickets. An empty first page invites the user to create a request. An empty
    /// later page says there are none and still shows the page buttons so the user can go back.
    /// </summary>
    private void ShowWelcome()
    {
        ResetContent("Центр поддержки", "Ответы и ваши обращения в одном месте.");
        TextBlock heading = Text("Мои обращения", 22);
        heading.FontWeight = FontWeights.SemiBold;
        content.Children.Add(heading);
        TextBlock description = Text("Следите за ответами и дополняйте обращения.", 12);
        description.Margin = new(0, 8, 0, 20);
        description.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        content.Children.Add(description);
        if (currentTickets.Length == 0)
        {
            content.Children.Add(Surface(Text(page == 0 ? "Создайте обращение, чтобы начать диалог." : "Обращений пока нет", 13)));
            if (page > 0) ShowPageButtons();
            return;
        }
        StackPanel rows = new();
        Border shell = new()
        {
            Child = rows,
            CornerRadius = new(12),
            BorderThickness = new(1)
        };
        shell.SetResourceReference(BackgroundProperty, "Surface.Default");
        shell.SetResourceReference(Border.BorderBrushProperty, "Border.Subtle");
        content.Children.Add(shell);
        foreach (var ticket in currentTickets)
        {
            Grid row = new() { Margin = new(6, 5, 6, 5) };
            row.ColumnDefinitions.Add(new() { Width = new(48) });
            row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            TextBlock icon = new()
            {
                Text = ticket.Category == "idea" ? "✧" : "◉",
                FontSize = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            icon.SetResourceReference(TextBlock.ForegroundProperty, "Accent.Foreground");
            Border avatarBorder = new() { Child = icon, Width = 36, Height = 36, CornerRadius = new(12), HorizontalAlignment = HorizontalAlignment.Left };
            avatarBorder.SetResourceReference(BackgroundProperty, "Accent.Selected");
            row.Children.Add(avatarBorder);
            StackPanel stack = new() { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new TextBlock {
                Text = ticket.Subject,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            // Same timestamp rule as in LoadList: 0 or below means no time suffix.
            string when = ticket.LastMessageAt > 0 ? DateTimeOffset.FromUnixTimeSeconds(ticket.LastMessageAt).ToLocalTime().ToString("g", CultureInfo.CurrentCulture) : "";
            TextBlock preview = new() {
                Text = ticket.LastMessage + (when.Length > 0 ? " · " + when : ""),
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new(0, 6, 8, 0)
            };
            preview.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
            stack.Children.Add(preview);
            Grid.SetColumn(stack, 1);
            row.Children.Add(stack);
            Border badge = new()
            {
                Child = Text((ticket.Unread ? "●  " : "") + Status(ticket.Status), 11),
                CornerRadius = new(14),
                Padding = new(8, 4, 8, 4),
                VerticalAlignment = VerticalAlignment.Center
            };
            badge.SetResourceReference(BackgroundProperty, "Accent.Selected");
            Grid.SetColumn(badge, 2);
            row.Children.Add(badge);
            Button button = Button("", "Rentaro.Ghost");
            button.Content = row;
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.Margin = new(4, 0, 4, 0);
            // Opens through Open, which asks about an unsaved draft before switching.
            button.Click += async (_, _) => await Open(ticket.Id);
            rows.Children.Add(button);
        }
        TextBlock privacy = Text("Ваши обращения видны только вам и команде поддержки.", 12);
        privacy.Margin = new(0, 18, 0, 0);
        privacy.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        content.Children.Add(privacy);
        ShowPageButtons();
    }

    /// <summary>
    /// The same two page buttons are reused on every render, so they must leave their old panel
    /// first; WPF throws when an element with a parent is added elsewhere.
    /// </summary>
    private void ShowPageButtons()
    {
        StackPanel pages = new() { Orientation = Orientation.Horizontal };
        Detach(previousPage);
        Detach(nextPage);
        pages.Children.Add(previousPage);
        pages.Children.Add(nextPage);
        content.Children.Add(pages);
    }

    /// <summary>
    /// Starts a new request form. Fresh client ids and cleared signatures make the next send a new
    /// request. It re-enables inputs a failed or finished send may have disabled and undoes the
    /// compact sizing and padding that LoadDetail applies to body.
    /// </summary>
    private void ShowCreate()
    {
        if (busy || !CanLeaveDraft()) return;
        selected = null; detail = null; creating = true; pendingTicket = null;
        createId = Guid.NewGuid();
        messageId = Guid.NewGuid();
        createSignature = messageSignature = null;
        category.IsEnabled = body.IsEnabled = subject.IsEnabled = true;
        body.MinHeight = 88;
        body.MaxHeight = double.PositiveInfinity;
        body.ClearValue(Control.PaddingProperty);
        images.Clear(); subject.Clear(); body.Clear();
        // These controls may still sit in an earlier layout and have to be detached before the new
        // one adopts them.
        Detach(category); Detach(subject); Detach(body); Detach(feedback);
        ResetContent("Новое обращение", "Расскажите о проблеме или поделитесь идеей.");
        StackPanel card = new();
        Grid pair = new();
        pair.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        pair.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        pair.RowDefinitions.Add(new() { Height = GridLength.Auto });
        pair.RowDefinitions.Add(new() { Height = GridLength.Auto });
        StackPanel typeColumn = new() { Margin = new(0, 0, 8, 12) };
        typeColumn.Children.Add(Text("Тип обращения"));
        typeColumn.Children.Add(category);
        pair.Children.Add(typeColumn);
        StackPanel subjectColumn = new() { Margin = new(8, 0, 0, 12) };
        subjectColumn.Children.Add(Text("Тема"));
        subjectColumn.Children.Add(subject);
        Grid.SetColumn(subjectColumn, 1);
        pair.Children.Add(subjectColumn);
        // Below 500 wide, the subject column moves under the category column and the second grid
        // column collapses.
        pair.SizeChanged += (_, _) =>
        {
            bool stacked = pair.ActualWidth < 500;
            pair.ColumnDefinitions[1].Width = stacked ? new(0) : new(1, GridUnitType.Star);
            Grid.SetColumn(subjectColumn, stacked ? 0 : 1);
            Grid.SetRow(subjectColumn, stacked ? 1 : 0);
            typeColumn.Margin = stacked ? new(0, 0, 0, 12) : new(0, 0, 8, 12);
            subjectColumn.Margin = stacked ? new(0, 0, 0, 12) : new(8, 0, 0, 12);
        };
        card.Children.Add(pair);
        card.Children.Add(Text("Описание"));
        card.Children.Add(body);
        AddAttachments(card);
        Button send = Button("Отправить обращение", "Rentaro.Primary");
        send.HorizontalAlignment = HorizontalAlignment.Left;
        send.Click += async (_, _) => await Safe(SendNew);
        card.Children.Add(send);
        card.Children.Add(feedback);
        StackPanel facts = new();
        TextBlock factsTitle = Text("Данные для поддержки", 15);
        factsTitle.FontWeight = FontWeights.SemiBold;
        facts.Children.Add(factsTitle);
        TextBlock exactIntro = Text("Чтобы разобраться в проблеме, мы передадим:", 12);
        exactIntro.Margin = new(0, 10, 0, 12);
        facts.Children.Add(exactIntro);
        // These lines mirror the metadata fields SendNew sends; changing one without the other
        // would show the user something other than what is sent.
        string[] values =
        [
            $"{T("Приложение")}: Dranodex {typeof(MainWindow).Assembly.GetName().Version?.ToString(3)}",
            $"{T("Система")}: {Environment.OSVersion.VersionString} · {RuntimeInformation.OSArchitecture}",
            $"{T("Язык")}: {UiText.Language}",
            $"{T("Часовой пояс")}: {TimeZoneInfo.Local.Id}",
            $"{T("Раздел")}: support",
            $"{T("Подключение")}: unknown"
        ];
        foreach (string value in values)
        {
            facts.Children.Add(new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12) });
        }
        facts.Children.Add(Text("Пароли и личные переписки не отправляются.", 12));
        // The checkbox is unchecked every time the form opens and is disabled when no recent error
        // was captured.
        diagnosticSnapshot = diagnostic();
        Detach(includeDiagnostic);
        includeDiagnostic.IsChecked = false;
        includeDiagnostic.IsEnabled = diagnosticSnapshot is not null;
        includeDiagnostic.Content = Text("Прикрепить код последней ошибки", 12);
        includeDiagnostic.Margin = new(0, 14, 0, 5);
        facts.Children.Add(includeDiagnostic);
        string diagnosticText = diagnosticSnapshot is { } d
            ? $"{T("Код ошибки")}: {d.Code} · {T("Раздел")}: {d.Feature}"
            : T("Нет недавней ошибки для диагностики.");
        facts.Children.Add(Text(diagnosticText, 12));
        Grid columns = new();
        columns.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        columns.ColumnDefinitions.Add(new() { Width = new(220) });
        columns.RowDefinitions.Add(new() { Height = GridLength.Auto });
        columns.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Border main = Surface(card);
        main.Margin = new(0, 0, 16, 0);
        columns.Children.Add(main);
        Border sideFacts = Surface(facts);
        Grid.SetColumn(sideFacts, 1);
        columns.Children.Add(sideFacts);
        // Below 650 wide, the facts card drops under the form and the fixed 220 column collapses.
        columns.SizeChanged += (_, _) =>
        {
            bool stacked = columns.ActualWidth < 650;
            columns.ColumnDefinitions[1].Width = new(stacked ? 0 : 220);
            Grid.SetColumn(sideFacts, stacked ? 0 : 1);
            Grid.SetRow(sideFacts, stacked ? 1 : 0);
            main.Margin = stacked ? new(0, 0, 0, 12) : new(0, 0, 16, 0);
        };
        content.Children.Add(columns);
    }

    /// <summary>
    /// Runs in two phases. First it creates the request, which is skipped when pendingTicket
    /// survives from an earlier attempt. Then it uploads and attaches images. Only when both finish
    /// does it reset the form and open the new conversation.
    /// </summary>
    private async Task SendNew()
    {
        // Thrown exceptions end up as the message Safe shows under the form.
        if (string.IsNullOrWhiteSpace(subject.Text) || string.IsNullOrWhiteSpace(body.Text))
            throw new InvalidOperationException(T("Заполните тему и описание."));
        if (pendingTicket is null)
        {
            string version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "";
            // The error code is attached only if the checkbox is ticked, and then it is the
            // snapshot taken when the form opened.
            var attachedDiagnostic = includeDiagnostic.IsChecked == true ? diagnosticSnapshot : null;
            var request = new
            {
                category = (string)((ComboBoxItem)category.SelectedItem).Tag,
                subject = subject.Text,
                body = body.Text,
                clientId = createId,
                metadata = new
                {
                    appVersion = version,
                    osVersion = Environment.OSVersion.VersionString,
                    architecture = RuntimeInformation.OSArchitecture.ToString(),
                    language = UiText.Language,
                    timeZone = TimeZoneInfo.Local.Id,
                    section = "support",
                    connection = "unknown",
                    errorCode = attachedDiagnostic?.Code,
                    errorComponent = attachedDiagnostic?.Feature
                }
            };

            // Reuse the same client id if the request is retried; the fingerprint
            // keeps it from being bound to a changed ticket.
            string fingerprint = JsonSerializer.Serialize(request);
            // A retry under the same createId must serialize to exactly the last attempt. Any edit
            // after an unconfirmed attempt is refused before a request goes out.
            if (createSignature is not null && fingerprint != createSignature)
                throw new InvalidOperationException(T("Повторите отправку, чтобы проверить её результат."));
            createSignature = fingerprint;
            // Inputs are locked during the call so the fields cannot drift from the fingerprint.
            category.IsEnabled = subject.IsEnabled = body.IsEnabled = includeDiagnostic.IsEnabled = false;
            try { pendingTicket = (await account.Post<SupportId>("api/support", request)).Id; }
            catch (ServiceException ex) when (ex.StatusCode == HttpStatusCode.BadRequest)
            {
                createSignature = null;
                throw;
            }
            finally { if (pendingTicket is null) { category.IsEnabled = subject.IsEnabled = body.IsEnabled = true; includeDiagnostic.IsEnabled = diagnosticSnapshot is not null; } }
        }
        // From here on the request exists on the server, and pendingTicket keeps its id across a
        // failed image step.
        Guid id = pendingTicket.Value;
        if (images.Count > 0)
        {
            // Already uploaded images are skipped, so a retry resumes where the previous attempt
            // stopped.
            await UploadImages(id);
            string[] ids = [.. images.Select(i => i.Uploaded.Id)];
            string fingerprint = JsonSerializer.Serialize(ids);
            // Guards the attached image list the same way createSignature guards the request body.
            if (messageSignature is not null && fingerprint != messageSignature)
                throw new InvalidOperationException(T("Повторите отправку, чтобы проверить её результат."));
            messageSignature = fingerprint;
            await account.Send($"api/support/{id}/initial-images", new { clientId = createId, images = ids }, false);
        }
        // After success the panel switches to the new conversation and clears every draft field.
        // It then loads the first page of the list, followed by the new conversation.
        selected = id;
        creating = false;
        pendingTicket = null;
        images.Clear();
        subject.Clear();
        body.Clear();
        category.IsEnabled = subject.IsEnabled = body.IsEnabled = true;
        createId = Guid.NewGuid();
        messageId = Guid.NewGuid();
        createSignature = messageSignature = null;
        page = 0;
        await LoadList();
        await LoadDetail(id);
    }

    /// <summary>
    /// Leaving needs no prompt when nothing would be lost: a blank subject (checked only on the
    /// create form), a blank body and no attachments. Otherwise the confirmation dialog decides.
    /// For example, a reply box holding only spaces with no images leaves silently.
    /// </summary>
    private bool CanLeaveDraft() => ((!creating || string.IsNullOrWhiteSpace(subject.Text))
        && string.IsNullOrWhiteSpace(body.Text) && images.Count == 0)
        || ThemedDialog.Confirm(owner, T("Оставить черновик?"), T("Несохранённый текст и вложения будут удалены."), T("Удалить"), T("Продолжить редактирование"));

    /// <summary>
    /// Asks about the draft only when switching to a different conversation. Reopening the current
    /// one just reloads it.
    /// </summary>
    private async Task Open(Guid id)
    {
        if (selected != id && !CanLeaveDraft()) return;
        await Safe(async () =>
        {
            // The per-conversation state reset happens inside Safe, so it cannot run while another
            // operation holds busy.
            if (selected != id)
            {
                selected = id;
                creating = false;
                images.Clear();
                body.Clear();
                body.IsEnabled = true;
                messageId = Guid.NewGuid();
                messageSignature = null;
            }
            await LoadDetail(id);
        });
    }

    /// <summary>
    /// With earlier set, it asks for messages before the lowest loaded Sequence; with nothing
    /// loaded yet, it fetches plainly. A full load replaces detail, while an earlier load merges
    /// into it.
    /// </summary>
    private async Task LoadDetail(Guid id, bool earlier = false)
    {
        var loaded = await account.Get<SupportDetailView>($"api/support/{id}{(earlier && detail?.Messages.Length > 0 ? $"?before={detail.Messages.Min(m => m.Sequence)}" : "")}");

        // The user may have opened another conversation while this request was in flight; the
        // stale result is discarded.
        if (selected != id) return;
        if (earlier && detail is not null)
            loaded = loaded with { Messages = loaded.Messages.Concat(detail.Messages).DistinctBy(m => m.Id).OrderBy(m => m.Sequence).ToArray() };

        detail = loaded;
        // The read mark is sent only for a full load with messages, and only while this panel and
        // its window are visible, active and not minimized. Messages are not marked read unless
        // shown. It marks through the highest Sequence loaded.
        if (!earlier && loaded.Messages.Length > 0 && IsVisible && owner.IsVisible
            && owner.IsActive && owner.WindowState != WindowState.Minimized)
            await account.Send($"api/support/{id}/read", new { through = loaded.Messages.Max(m => m.Sequence) }, false);
        // Passing true shows the subject as typed, and no create button is added; the status badge
        // follows below.
        ResetContent(loaded.Ticket.Subject, Status(loaded.Ticket.Status), true);
        StackPanel rows = new();
        content.Children.Add(rows);
        StackPanel detailPanel = new();
        TextBlock detailTitle = Text("Об обращении", 12);
        detailTitle.FontWeight = FontWeights.SemiBold;
        detailTitle.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        detailPanel.Children.Add(detailTitle);
        (string label, string value)[] metadata =
        [
            (T("Статус"), Status(loaded.Ticket.Status)),
            (T("Создано"), loaded.Ticket.Created > 0 ? DateTimeOffset.FromUnixTimeSeconds(loaded.Ticket.Created).ToLocalTime().ToString("g", CultureInfo.CurrentCulture) : "—"),
            (T("Изображения"), T("До 5 в одном сообщении"))
        ];
        foreach ((string label, string value) in metadata)
        {
            TextBlock heading = new() { Text = label, FontSize = 11, Margin = new(0, 16, 0, 6) };
            heading.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
            detailPanel.Children.Add(heading);
            detailPanel.Children.Add(new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap });
            Border divider = new() { Height = 1, Margin = new(0, 14, 0, 0) };
            divider.SetResourceReference(BackgroundProperty, "Border.Subtle");
            detailPanel.Children.Add(divider);
        }
        // The sidebar gets fresh content for each load, and detailVisible lets UpdateDetailLayout
        // show it if the width allows.
        detailSidebar.Child = detailPanel;
        detailVisible = true;
        UpdateDetailLayout();
        Border badge = new()
        {
            Child = Text(Status(loaded.Ticket.Status), 11),
            CornerRadius = new(14),
            Padding = new(8, 4, 8, 4),
            VerticalAlignment = VerticalAlignment.Center
        };
        badge.SetResourceReference(BackgroundProperty, "Accent.Selected");
        headerActions.Children.Add(badge);
        if (loaded.HasEarlier)
        {
            Button earlierButton = Button("Показать ранние сообщения", "Rentaro.Ghost");
            earlierButton.HorizontalAlignment = HorizontalAlignment.Center;
            // Loading earlier messages goes through Safe and rebuilds the whole view with the
            // merged list.
            earlierButton.Click += async (_, _) => await Safe(() => LoadDetail(id, true));
            rows.Children.Add(earlierButton);
        }
        foreach (var message in loaded.Messages)
        {
            StackPanel stack = new();
            StackPanel sender = new() { Orientation = Orientation.Horizontal };
            TextBlock who = Text(message.Kind == "admin" ? "Поддержка Dranodex" : "Вы");
            who.FontWeight = FontWeights.SemiBold;
            sender.Children.Add(who);
            if (message.Created > 0)
            {
                TextBlock time = new() { Text = DateTimeOffset.FromUnixTimeSeconds(message.Created).ToLocalTime().ToString("g", CultureInfo.CurrentCulture), FontSize = 11, Margin = new(10, 1, 0, 0) };
                time.SetResourceReference(TextBlock.ForegroundProperty, "Text.Muted");
                sender.Children.Add(time);
            }
            stack.Children.Add(sender);
            TextBlock text = new() { Text = message.Body, TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 5) };
            stack.Children.Add(text);
            if (message.Images.Length > 0)
            {
                WrapPanel wrap = new();
                // One view array per message is shared by the gallery and by the delete handlers.
                var views = message.Images.Select(i => new ChatImageView(i.Id, i.Width, i.Height, i.Animated)).ToArray();
                for (int position = 0; position < views.Length; position++)
                {
                    // A for loop's variable is shared across iterations, so the handlers capture
                    // this per-iteration copy; otherwise every click would see the final value.
                    int index = position;
                    StackPanel image = new();
                    Image thumbnail = new() { Width = 86, Height = 86, Stretch = Stretch.Uniform };
                    Button full = new() { Content = thumbnail, Width = 94, Height = 94, Margin = new(2) };
                    full.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "Rentaro.Ghost");
                    // Opens a modal gallery starting at the clicked image among that message's
                    // images.
                    full.Click += (_, _) => new ChatImageGallery(cache, id, views, index, true) { Owner = owner }.ShowDialog();
                    image.Children.Add(full);
                    // Only the user's own messages get a delete button per image.
                    if (message.Kind == "user")
                    {
                        Button erase = Button("Удалить", "Rentaro.Ghost");
                        erase.Click += async (_, _) =>
                        {
                            // Ask first so a stray click cannot remove a screenshot.
                            if (!ThemedDialog.Confirm(owner, T("Удалить изображение?"), T("Изображение исчезнет из обращения."), T("Удалить"), T("Отмена"))) return;
                            // After the delete call, the conversation reloads to drop the image
                            // from the view.
                            await Safe(async () => { await account.Send($"api/support/{id}/images/{views[index].Id}/delete", null, false); await LoadDetail(id); });
                        };
                        image.Children.Add(erase);
                    }
                    wrap.Children.Add(image);
                    // Not awaited: thumbnails fill in as they arrive, throttled by thumbnailSlots.
                    _ = LoadThumbnail(thumbnail, id, views[index]);
                }
                stack.Children.Add(wrap);
            }
            Grid messageRow = new() { Margin = new(0, 0, 0, 18) };
            messageRow.ColumnDefinitions.Add(new() { Width = new(44) });
            messageRow.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            TextBlock avatarText = new()
            {
                Text = message.Kind == "admin" ? "A" : T("Вы").Substring(0, 1),
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Border avatarBorder = new()
            {
                Child = avatarText,
                Width = 32,
                Height = 32,
                CornerRadius = new(12),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            avatarBorder.SetResourceReference(BackgroundProperty, message.Kind == "admin" ? "Accent.Primary" : "Accent.Selected");
            messageRow.Children.Add(avatarBorder);
            Grid.SetColumn(stack, 1);
            messageRow.Children.Add(stack);
            rows.Children.Add(messageRow);
        }
        // A closed request gets a notice in the footer and no composer.
        if (loaded.Ticket.Status == "closed")
        {
            footer.Children.Add(Text("Обращение закрыто. Отправка сообщений и изображений недоступна.", 13));
            return;
        }
        // body and feedback may still be inside the create form, so they are detached before the
        // composer takes them.
        Detach(body); Detach(feedback);
        StackPanel composer = new();
        Detach(draftImages);
        composer.Children.Add(draftImages);
        RenderDraftImages();
        // In the reply view the box grows from 44 up to 128 high, and the right padding of 80
        // keeps text from running under the overlaid buttons.
        body.MinHeight = 44;
        body.MaxHeight = 128;
        body.Padding = new(10, 8, 80, 8);
        Grid overlay = new();
        overlay.Children.Add(body);
        Detach(replyHint);
        // The box may already hold text from before, so the placeholder state is set here rather
        // than waiting for TextChanged.
        replyHint.Visibility = body.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        overlay.Children.Add(replyHint);
        StackPanel actions = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        Button attach = Button("＋", "Rentaro.Ghost");
        CompactComposerAction(attach);
        attach.ToolTip = T("Добавить изображения · до 5");
        AutomationProperties.SetName(attach, T("Добавить изображения · до 5"));
        attach.Click += async (_, _) => await ChooseImages();
        actions.Children.Add(attach);
        Button sendButton = Button("➤", "Rentaro.Ghost");
        CompactComposerAction(sendButton);
        sendButton.ToolTip = T("Отправить ответ");
        AutomationProperties.SetName(sendButton, T("Отправить ответ"));
        // Each press sends through Safe, so a second press while a reply is in flight is ignored.
        sendButton.Click += async (_, _) => await Safe(() => SendReply(id));
        actions.Children.Add(sendButton);
        overlay.Children.Add(actions);
        composer.Children.Add(overlay);
        Detach(cancelUpload);
        composer.Children.Add(cancelUpload);
        composer.Children.Add(feedback);
        footer.Children.Add(composer);
    }

    /// <summary>
    /// Removes the element only when its parent is a Panel. An element held as a Border child or as
    /// content is left in place.
    /// </summary>
    private static void Detach(UIElement element)
    {
        if ((element as FrameworkElement)?.Parent is Panel parent)
            parent.Children.Remove(element);
    }

    /// <summary>
    /// The slot is released only after it has been acquired, because a cancelled wait throws before
    /// the inner try. Any failure leaves the thumbnail blank without a message.
    /// </summary>
    private async Task LoadThumbnail(Image image, Guid id, ChatImageView item)
    {
        try
        {
            // Bound concurrent thumbnail loads so a ticket with many images cannot exhaust memory.
            var token = thumbnailCancellation.Token;
            await thumbnailSlots.WaitAsync(token);
            try { image.Source = await cache.Thumbnail(id, item, token, true); }
            finally { thumbnailSlots.Release(); }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

    /// <summary>
    /// Captures the text first so the fingerprint, the request and the later trimming all use the
    /// same string. Images are uploaded before the message, and their server ids go out with it.
    /// </summary>
    private async Task SendReply(Guid id)
    {
        string submittedText = body.Text;
        if (string.IsNullOrWhiteSpace(submittedText) && images.Count == 0) throw new InvalidOperationException(T("Напишите сообщение или добавьте изображение."));
        await UploadImages(id);
        string[] ids = [.. images.Select(i => i.Uploaded.Id)];
        // A retry under the same messageId must have the same text and the same uploaded image ids
        // as the last attempt.
        string fingerprint = JsonSerializer.Serialize(new { body = submittedText, images = ids });
        if (messageSignature is not null && fingerprint != messageSignature)
            throw new InvalidOperationException(T("Повторите отправку, чтобы проверить её результат."));
        messageSignature = fingerprint;
        try { await account.Post<SupportId>($"api/support/{id}/messages", new { body = submittedText, clientId = messageId, images = ids }); }
        catch (ServiceException ex) when (ex.StatusCode == HttpStatusCode.BadRequest)
        {
            messageSignature = null;
            throw;
        }
        images.Clear();
        // The user may keep typing while the request is in flight; remove only the text that was sent.
        if (body.Text.StartsWith(submittedText, StringComparison.Ordinal)) body.Text = body.Text[submittedText.Length..];
        messageId = Guid.NewGuid();
        messageSignature = null;
        await LoadDetail(id);
    }

    /// <summary>
    /// Uploads draft images one after another under a cancellation source owned by this call.
    /// Already uploaded images are skipped. Cancelling throws out of the loop, which Safe treats as
    /// silent, and leaves the rest unuploaded.
    /// </summary>
    private async Task UploadImages(Guid id)
    {
        using var cancellation = new CancellationTokenSource();
        uploadCancellation = cancellation;
        // The cancel button appears only when there is something to upload.
        cancelUpload.Visibility = images.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        try
        {
            foreach (DraftImage image in images)
            {
                if (image.Uploaded is not null) continue;
                image.State = "Загрузка…";
                RenderDraftImages();
                // A Progress created on the UI thread reports back on it, so the handler may
                // update controls. Reports are ignored once the image is done or cancelling has
                // begun.
                var progress = new Progress<double>(p =>
                {
                    if (image.Uploaded is not null || cancellation.IsCancellationRequested) return;
                    // At 100% the bytes are sent but the server is still processing the image.
                    image.State = p >= 1 ? "Обработка…" : $"{p:P0}";
                    RenderDraftImages();
                });
                image.Uploaded = await account.UploadSupportImage(id, image.Bytes, progress, cancellation.Token);
                image.State = "Загружено";
                RenderDraftImages();
            }
        }
        finally
        {
            // However the loop ended, every image not yet uploaded goes back to the ready label
            // and the cancel button hides.
            uploadCancellation = null;
            cancelUpload.Visibility = Visibility.Collapsed;
            foreach (DraftImage image in images)
                if (image.Uploaded is null) image.State = "Готово";
            RenderDraftImages();
        }
    }

    /// <summary>
    /// Lays out the attachment area of the create form: the draft row, an add button, the shared
    /// cancel button and a format hint.
    /// </summary>
    private void AddAttachments(Panel panel)
    {
        if (draftImages.Parent is Panel oldParent) oldParent.Children.Remove(draftImages);
        panel.Children.Add(draftImages);
        RenderDraftImages();
        Button attach = Button("Добавить изображения · до 5", "Rentaro.Secondary");
        attach.Click += async (_, _) => await ChooseImages();
        panel.Children.Add(attach);
        Detach(cancelUpload);
        panel.Children.Add(cancelUpload);
        panel.Children.Add(Text("PNG, JPEG, GIF · до 10 МБ. Можно вставить снимок через Ctrl+V.", 12));
    }

    /// <summary>
    /// Rebuilds every card on each call, including on every progress report during an upload.
    /// </summary>
    private void RenderDraftImages()
    {
        draftImages.Children.Clear();
        foreach (var item in images)
        {
            StackPanel card = new() { Width = 100, Margin = new(0, 8, 8, 8) };
            card.Children.Add(new Image {
                Source = item.Preview,
                Width = 80,
                Height = 64,
                Stretch = Stretch.Uniform
            });
            card.Children.Add(new TextBlock { Text = item.Name, TextTrimming = TextTrimming.CharacterEllipsis });
            card.Children.Add(Text(item.State, 11));
            Button remove = Button("Удалить", "Rentaro.Ghost");
            // Removes the card first. If the image was already uploaded, it also asks the server
            // to delete it from the open or just-created request, ignoring failures.
            remove.Click += async (_, _) =>
            {
                // Don't change the attachments while an upload is in progress.
                if (busy) return;
                images.Remove(item);
                RenderDraftImages();
                if (item.Uploaded is not null && (selected ?? pendingTicket) is Guid ticket)
                    try
                    {
                        await account.Send($"api/support/{ticket}/images/{item.Uploaded.Id}", null, true);
                    }
                    catch (Exception) { }
            };
            card.Children.Add(remove);
            draftImages.Children.Add(Surface(card));
        }
    }

    /// <summary>
    /// Decodes at most 160 pixels wide and loads everything at once so the stream can close on
    /// return. Freezing lets callers build previews on a worker thread and use them on the UI
    /// thread.
    /// </summary>
    internal static BitmapSource Preview(byte[] bytes)
    {
        using MemoryStream stream = new(bytes);
        BitmapImage image = new();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 160;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// The busy check comes before the dialog so no file picker opens during an operation. The
    /// whole selection is accepted or rejected as one: the files join the draft only after all of
    /// them pass.
    /// </summary>
    private async Task ChooseImages()
    {
        if (busy) return;
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Filter = T("Изображения PNG, JPEG и GIF") + "|*.png;*.jpg;*.jpeg;*.gif",
            Multiselect = true
        };
        if (dialog.ShowDialog(owner) != true) return;
        await Safe(async () =>
        {
            // For example, 3 attached plus 3 chosen is 6, so all three new files are refused.
            if (images.Count + dialog.FileNames.Length > 5) throw new InvalidOperationException(T("Можно прикрепить не более пяти изображений к сообщению."));
            List<DraftImage> added = [];
            foreach (string path in dialog.FileNames)
            {
                var info = new FileInfo(path);
                // 10,485,760 bytes is 10 × 1024 × 1024. The size is checked once before reading,
                // to skip oversized files, and again on the bytes actually read, in case the file
                // changed.
                if (info.Length is <= 0 or > 10_485_760) throw new InvalidOperationException(T("Размер изображения должен быть не более 10 МБ."));
                byte[] bytes = await File.ReadAllBytesAsync(path);
                if (bytes.Length is <= 0 or > 10_485_760) throw new InvalidOperationException(T("Размер изображения должен быть не более 10 МБ."));
                // Decoding runs off the UI thread; Preview freezes the bitmap so it can come back.
                var preview = await Task.Run(() => Preview(bytes));
                added.Add(new(bytes, info.Name, preview));
            }
            images.AddRange(added);
            RenderDraftImages();
        });
    }

    /// <summary>
    /// Acts only on Ctrl+V while idle. Without an image on the clipboard the key is left unhandled,
    /// so an ordinary text paste still happens. Clipboard access can throw COMException, which
    /// becomes a message under the form.
    /// </summary>
    private async void PasteImage(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.V || !Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || busy) return;
        try
        {
            if (!Clipboard.ContainsImage()) return;
            var image = Clipboard.GetImage();
            if (image is null) return;
            e.Handled = true;
            // Frozen so AddClipboardImage can encode it on a worker thread; that method refuses
            // unfrozen images.
            image.Freeze();
            await Safe(() => AddClipboardImage(image));
        }
        catch (COMException) { feedback.Text = T("Не удалось прочитать изображение из буфера обмена."); }
    }

    /// <summary>
    /// Each side must be between 1 and 8192 pixels and the area at most 16,000,000 pixels. 4000 ×
    /// 4000 passes exactly, while 8192 × 2048 = 16,777,216 is refused. The PNG is encoded off the
    /// UI thread and checked against the 10 MB limit after encoding.
    /// </summary>
    private async Task AddClipboardImage(BitmapSource image)
    {
        if (images.Count >= 5) throw new InvalidOperationException(T("Можно прикрепить не более пяти изображений к сообщению."));
        if (!image.IsFrozen || image.PixelWidth is < 1 or > 8192 || image.PixelHeight is < 1 or > 8192
            || (long)image.PixelWidth * image.PixelHeight > 16_000_000) throw new InvalidOperationException(T("Изображение слишком большое."));
        var encoded = await Task.Run(() =>
        {
            using MemoryStream stream = new();
            PngBitmapEncoder encoder = new();
            encoder.Frames.Add(BitmapFrame.Create(image));
            encoder.Save(stream);
            byte[] bytes = stream.ToArray();
            return (bytes, preview: Preview(bytes));
        });
        if (encoded.bytes.Length > 10_485_760) throw new InvalidOperationException(T("Размер изображения должен быть не более 10 МБ."));
        images.Add(new(encoded.bytes, T("Изображение из буфера.png"), encoded.preview));
        RenderDraftImages();
    }

    /// <summary>
    /// Stops any running upload and thumbnail loads, then disposes the account wrapper.
    /// </summary>
    public void Dispose()
    {
        uploadCancellation?.Cancel();
        thumbnailCancellation.Cancel();
        thumbnailCancellation.Dispose();
        account.Dispose();
    }

    /// <summary>
    /// Mutable draft attachment: raw bytes, display name and preview. Uploaded stays null until the
    /// server accepts the image, and State is the label shown under the card.
    /// </summary>
    private sealed class DraftImage(byte[] bytes, string name, BitmapSource preview)
    {
        public byte[] Bytes = bytes;
        public string Name = name;
        public BitmapSource Preview = preview;
        public ChatImageView Uploaded;
        public string State = "Готово";
    }
}
