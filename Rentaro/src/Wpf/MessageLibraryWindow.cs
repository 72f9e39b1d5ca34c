/*
 * Shows a pinned or saved message list in a custom-chromed WPF dialog built in code. The dialog
 * pages through the messages with the injected load callback and lets the user jump to a message
 * or remove it. Reload replaces the list, and "Show more" appends the page before nextBefore. Rows
 * are indexed by chat and message id, so Observe and RemoveRow can update or drop a single row.
 * One busy flag covers both loads and row actions. A reload asked for while busy is recorded in
 * reloadPending and replayed afterwards, and after Closed the closed flag stops async
 * continuations from touching controls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using Rentaro.Core;
using Rentaro.Desktop;

namespace Rentaro.Wpf;

internal sealed class MessageLibraryWindow : Window
{
    /// <summary>
    /// Called with null for the first page, or with the NextBefore cursor returned by the previous
    /// page.
    /// </summary>
    private readonly Func<long?, Task<MessageLibraryPage>> load;
    private readonly Func<ChatMessage, Task> open;
    private readonly Func<ChatMessage, Task> remove;
    /// <summary>
    /// Kept in step with list.Items: every add or remove touches both. Lets LoadPage skip a message
    /// that is already shown when pages overlap.
    /// </summary>
    private readonly Dictionary<(Guid ChatId, long MessageId), ListBoxItem> rows = [];
    private readonly ListBox list = new()
    {
        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
    };
    private readonly TextBlock status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new(0, 10, 0, 0)
    };
    private readonly Button more = new();
    private readonly Button refresh = new();
    /// <summary>
    /// Decides which flag keeps a message in the list (Pinned or Saved), as well as the title and
    /// subtitle texts.
    /// </summary>
    private readonly bool pinned;
    private readonly bool canRemove;
    /// <summary>
    /// True while a load or row action is awaiting. Refresh, "Show more" and the list are disabled
    /// for that time.
    /// </summary>
    private bool busy;
    private bool closed;
    /// <summary>
    /// Set when a reload is requested during busy work. It also makes an in-flight page get
    /// discarded once it arrives.
    /// </summary>
    private bool reloadPending;
    /// <summary>
    /// Paging cursor. Null means there are no older pages, which hides "Show more" and makes an
    /// append a no-op.
    /// </summary>
    private long? nextBefore;

    internal MessageLibraryWindow(
        bool pinned,
        Func<long?, Task<MessageLibraryPage>> load,
        Func<ChatMessage, Task> open,
        Func<ChatMessage, Task> remove,
        bool canRemove = true)
    {
        this.pinned = pinned;
        this.load = load;
        this.open = open;
        this.remove = remove;
        this.canRemove = canRemove;
        Title = pinned
            ? OrganisationText.T("Закреплённые сообщения", "Закріплені повідомлення", "Pinned messages")
            : OrganisationText.T("Сохранённые сообщения", "Збережені повідомлення", "Saved messages");
        Width = 640;
        Height = 520;
        MinWidth = 460;
        MinHeight = 340;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // With WindowChrome the top 54 pixels act as the caption and drag the window. Buttons
        // placed there need SetIsHitTestVisibleInChrome to receive clicks.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResize;
        RentaroDesign.Apply(this);
        WindowChrome.SetWindowChrome(this, new()
        {
            CaptionHeight = 54,
            ResizeBorderThickness = new(6),
            GlassFrameThickness = new(0),
            CornerRadius = new(12)
        });
        var shell = new Grid { Margin = new(20) };
        var border = new Border
        {
            Child = shell,
            CornerRadius = new(12),
            BorderThickness = new(1)
        };
        border.SetResourceReference(Border.BorderBrushProperty, "Border.Subtle");
        border.SetResourceReference(Border.BackgroundProperty, "Background.App");
        Content = border;
        shell.RowDefinitions.Add(new() { Height = GridLength.Auto });
        shell.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        shell.RowDefinitions.Add(new() { Height = GridLength.Auto });

        var header = new DockPanel { Margin = new(0, 0, 0, 14) };
        var close = OrganisationText.T("Закрыть", "Закрити", "Close");
        var closeButton = new Button
        {
            Content = ProfileVisuals.Icon("x", 16),
            Margin = new(8, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            ToolTip = close
        };
        closeButton.SetResourceReference(FrameworkElement.StyleProperty, "Rentaro.Icon");
        System.Windows.Automation.AutomationProperties.SetName(closeButton, close);
        WindowChrome.SetIsHitTestVisibleInChrome(closeButton, true);
        closeButton.Click += (_, _) => Close();
        DockPanel.SetDock(closeButton, System.Windows.Controls.Dock.Right);
        header.Children.Add(closeButton);
        refresh.Content = OrganisationText.T("Обновить", "Оновити", "Refresh");
        refresh.SetResourceReference(FrameworkElement.StyleProperty, "Rentaro.Secondary");
        refresh.Click += async (_, _) => await Reload();
        WindowChrome.SetIsHitTestVisibleInChrome(refresh, true);
        DockPanel.SetDock(refresh, System.Windows.Controls.Dock.Right);
        header.Children.Add(refresh);
        var headerText = new StackPanel { Margin = new(0, 0, 12, 0) };
        var title = new TextBlock
        {
            Text = Title,
            FontWeight = FontWeights.SemiBold
        };
        title.SetResourceReference(TextBlock.FontSizeProperty, "Font.Section");
        headerText.Children.Add(title);
        var subtitle = new TextBlock
        {
            Text = pinned
                ? OrganisationText.T("Для участников этой переписки", "Для учасників цієї розмови", "For this conversation’s participants")
                : OrganisationText.T("Видны только вам", "Видимі лише вам", "Only visible to you"),
            Margin = new(0, 4, 0, 0)
        };
        subtitle.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        headerText.Children.Add(subtitle);
        header.Children.Add(headerText);
        shell.Children.Add(header);

        list.SetResourceReference(FrameworkElement.StyleProperty, typeof(ListBox));
        System.Windows.Automation.AutomationProperties.SetName(list, Title);
        Grid.SetRow(list, 1);
        shell.Children.Add(list);

        var footer = new StackPanel();
        status.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        System.Windows.Automation.AutomationProperties.SetLiveSetting(status, System.Windows.Automation.AutomationLiveSetting.Polite);
        footer.Children.Add(status);
        more.Content = OrganisationText.T("Показать ещё", "Показати ще", "Show more");
        more.SetResourceReference(FrameworkElement.StyleProperty, "Rentaro.Secondary");
        more.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        more.Margin = new(0, 10, 0, 0);
        more.Visibility = Visibility.Collapsed;
        more.Click += async (_, _) => await LoadPage(true);
        footer.Children.Add(more);
        Grid.SetRow(footer, 2);
        shell.Children.Add(footer);

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        };
        // The first page is fetched only once the window is loaded.
        Loaded += async (_, _) => await Reload();
        Closed += (_, _) =>
        {
            // Marks the window dead so awaits that finish later return without updating controls
            // or calling Close again.
            closed = true;
            rows.Clear();
            list.Items.Clear();
        };
    }

    internal Task Reload() => LoadPage(false);

    /// <summary>
    /// Empties the list at once rather than waiting for the new data. If a load is running, its
    /// result will be thrown away because reloadPending is checked after the await. The new Reload
    /// task is not awaited; LoadPage reports its own errors in the status text.
    /// </summary>
    internal void Invalidate()
    {
        if (closed)
            return;
        rows.Clear();
        list.Items.Clear();
        nextBefore = null;
        more.Visibility = Visibility.Collapsed;
        if (busy)
            reloadPending = true;
        else
            Reload();
    }

    /// <summary>
    /// Applies a change to a message that is already shown and ignores messages that are not in the
    /// list. A message that is deleted, or that lost the flag this window lists, has its row
    /// removed.
    /// </summary>
    internal void Observe(ChatMessage updated)
    {
        var key = (updated.ChatId, updated.Id);
        if (!rows.TryGetValue(key, out var row))
            return;
        if (updated.Deleted || (pinned ? !updated.Pinned : !updated.Saved))
        {
            RemoveRow(key);
            return;
        }

        var entry = (MessageLibraryEntry)row.Tag!;
        var previous = entry.Message;
        // Nothing to do when the new message equals the one already stored.
        if (previous == updated)
            return;
        entry = entry with { Message = updated };
        // Only sender, time, text and the presence of a sticker change what the row draws. Any
        // other change just swaps the entry in Tag, which is enough because click handlers read
        // Tag when clicked.
        var shownChanged = previous.Sender != updated.Sender || previous.At != updated.At ||
            previous.Text != updated.Text || (previous.Sticker is null) != (updated.Sticker is null);
        if (shownChanged)
            list.Items[list.Items.IndexOf(row)] = rows[key] = CreateRow(entry);
        else
            row.Tag = entry;
    }

    /// <summary>
    /// Does nothing for a key that is not shown, so removal through Observe and through the row's
    /// button can both happen. The footer is refreshed so an emptied list shows its placeholder.
    /// </summary>
    private void RemoveRow((Guid ChatId, long MessageId) key)
    {
        if (!rows.Remove(key, out var row))
            return;
        list.Items.Remove(row);
        UpdateFooter();
    }

    /// <summary>
    /// While busy, a reload request is remembered and replayed later, but an append is simply
    /// dropped.
    /// </summary>
    private async Task LoadPage(bool append)
    {
        if (closed)
            return;
        if (busy)
        {
            if (!append)
                reloadPending = true;
            return;
        }
        if (append && nextBefore is null)
            return;

        busy = true;
        refresh.IsEnabled = more.IsEnabled = list.IsEnabled = false;
        status.Text = OrganisationText.T("Загружаем…", "Завантажуємо…", "Loading…");
        try
        {
            // A reload always starts from the newest page; an append continues from the saved
            // cursor.
            var page = await load(append ? nextBefore : null);
            // A pending reload makes this page stale, so it is skipped and the finally block
            // fetches a fresh first page.
            if (closed || reloadPending)
                return;
            // Old rows are cleared only after the fetch, so they stay visible while "Loading…" is
            // shown.
            if (!append)
            {
                rows.Clear();
                list.Items.Clear();
            }
            // Deleted messages are skipped, and so are keys already in the list.
            foreach (var entry in page.Items.Where(x => !x.Message.Deleted))
            {
                var key = (entry.Message.ChatId, entry.Message.Id);
                if (!rows.ContainsKey(key))
                    list.Items.Add(rows[key] = CreateRow(entry));
            }
            nextBefore = page.NextBefore;
            UpdateFooter();
        }
        catch (OperationCanceledException)
        {
            // A cancelled fetch closes the window instead of showing an error.
            if (!closed)
                Close();
        }
        catch (Exception error)
        {
            // Any other failure is shown in the status line and the existing rows are kept.
            if (!closed)
                status.Text = AppDiagnostics.UserMessage(error);
        }
        finally
        {
            // busy is cleared before the replay, so the pending Reload runs instead of being
            // deferred again.
            busy = false;
            if (!closed)
            {
                refresh.IsEnabled = more.IsEnabled = list.IsEnabled = true;
                if (reloadPending)
                {
                    reloadPending = false;
                    await Reload();
                }
            }
        }
    }

    /// <summary>
    /// Handlers read item.Tag when clicked, not the entry given here, so they see any message that
    /// Observe stored later.
    /// </summary>
    private ListBoxItem CreateRow(MessageLibraryEntry entry)
    {
        var message = entry.Message;
        var grid = new Grid { Margin = new(0, 0, 0, 8) };
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var item = new ListBoxItem
        {
            Content = grid,
            Tag = entry,
            Padding = new(0),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
        };

        var body = new StackPanel();
        body.Children.Add(new TextBlock
        {
            Text = $"{message.Sender} · {entry.ChatTitle}",
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // Shows "Sticker" when there is a sticker, otherwise the text, and "Image" when the text
        // is empty.
        body.Children.Add(new TextBlock
        {
            Text = message.Sticker is not null
                ? OrganisationText.T("Стикер", "Стікер", "Sticker")
                : message.Text.Length > 0
                    ? message.Text
                    : OrganisationText.T("Изображение", "Зображення", "Image"),
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 72,
            Margin = new(0, 5, 0, 5)
        });
        var date = new TextBlock
        {
            Text = message.At.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture),
            FontSize = 12
        };
        date.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        body.Children.Add(date);

        var open = new Button
        {
            Content = body,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            Padding = new(12),
            ToolTip = OrganisationText.T("Перейти к сообщению", "Перейти до повідомлення", "Go to message")
        };
        open.SetResourceReference(FrameworkElement.StyleProperty, "Rentaro.Ghost");
        // Passing true closes the dialog after the open callback succeeds.
        open.Click += async (_, _) => await RunRowAction(() => this.open(((MessageLibraryEntry)item.Tag!).Message), true);
        grid.Children.Add(open);

        var label = pinned
            ? OrganisationText.T("Открепить сообщение", "Відкріпити повідомлення", "Unpin message")
            : OrganisationText.T("Убрать из сохранённых", "Прибрати зі збережених", "Remove from saved");
        if (canRemove)
        {
            var remove = new Button
            {
                Content = ProfileVisuals.Icon("x", 16),
                ToolTip = label,
                Margin = new(6, 8, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            };
            remove.SetResourceReference(FrameworkElement.StyleProperty, "Rentaro.Icon");
            System.Windows.Automation.AutomationProperties.SetName(remove, label);
            remove.Click += async (_, _) =>
                await RunRowAction(async () =>
                {
                    await this.remove(((MessageLibraryEntry)item.Tag!).Message);
                    // The key comes from the message captured at creation. Chat and message ids
                    // stay the same across Observe updates, so it still matches the dictionary.
                    RemoveRow((message.ChatId, message.Id));
                }, false);
            Grid.SetColumn(remove, 1);
            grid.Children.Add(remove);
        }
        return item;
    }

    /// <summary>
    /// An empty string also replaces the "Loading…" text once rows exist.
    /// </summary>
    private void UpdateFooter()
    {
        status.Text = rows.Count == 0
            ? OrganisationText.T("Пока нет сообщений", "Поки немає повідомлень", "No messages yet")
            : "";
        more.Visibility = nextBefore is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Shares the busy flag with LoadPage, so a click during a load or another action is ignored.
    /// When close is true the window closes after success. A reload requested meanwhile is replayed
    /// at the end, as in LoadPage.
    /// </summary>
    private async Task RunRowAction(Func<Task> action, bool close)
    {
        if (busy || closed)
            return;
        busy = true;
        refresh.IsEnabled = more.IsEnabled = list.IsEnabled = false;
        try
        {
            await action();
            if (close && !closed)
                Close();
        }
        catch (OperationCanceledException)
        {
            if (!closed)
                Close();
        }
        catch (Exception error)
        {
            if (!closed)
                status.Text = AppDiagnostics.UserMessage(error);
        }
        finally
        {
            busy = false;
            if (!closed)
            {
                refresh.IsEnabled = more.IsEnabled = list.IsEnabled = true;
                if (reloadPending)
                {
                    reloadPending = false;
                    await Reload();
                }
            }
        }
    }
}
