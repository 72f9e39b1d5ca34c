/*
 * Keeps the open chat's timeline in sync with the server and handles message composition. PollChat
 * long-polls for messages after `cursor` and hands each page to NotifyMessages and then to
 * ApplyPage, which merges it into `vm.Messages` in id order. In history mode it only refreshes the
 * chat summary, receipts and unread state. `cursor`, `readThrough`, `historyGeneration` and
 * `currentChat` are shared by the poller, history loading, MarkRead and SendMessage. Each of these
 * captures them before an await and compares them afterwards, so results from a chat or history
 * view that changed in the meantime are dropped. ProcessDeliveries separately consumes batches of
 * chat summaries and confirms delivery four chats at a time.
 */
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Rentaro.Core;
using Rentaro.Desktop;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace Rentaro.Wpf;

public partial class MainWindow
{
    /// <summary>
    /// Runs until the token is cancelled, one long-poll request per iteration; any other failure is
    /// recorded, shown as a reconnect status and retried after four seconds.
    /// </summary>
    private async Task PollChat(Guid id, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The cursor is captured before the await because ApplyPage elsewhere can advance
                // it meanwhile; for example, if after is 120 and the cursor is 125 when the page
                // arrives, the page is stale and the loop asks again instead of applying it.
                var after = cursor;
                var page = await api.Get<ChatPage>($"api/chats/{id}/messages?after={after}&wait=true", ct);
                // Holds the page until any history navigation in progress has finished, so a poll
                // result is not merged into a list that is being replaced.
                while (historyNavigation is { } navigation && !ct.IsCancellationRequested)
                    await navigation.Task.WaitAsync(ct);
                if (ct.IsCancellationRequested)
                    break;
                if (after != cursor)
                    continue;
                NotifyMessages(page);
                // In history mode the list shows an older slice, so new messages are not inserted;
                // only the cursor, send permission, receipts and unread controls are updated.
                if (historyMode)
                {
                    // An empty page yields 0, which leaves the cursor unchanged through Math.Max.
                    cursor = Math.Max(cursor, page.Messages.LastOrDefault()?.Id ?? 0);
                    chat = page.Chat;
                    vm.CanSend = chat.CanSend;
                    ReadOnlyHint.Visibility = chat.CanSend
                        ? Visibility.Collapsed
                        : Visibility.Visible;
                    UpdateReceipts(chat);
                    RefreshNewer();
                    RefreshHistoryActions();
                }
                else
                    ApplyPage(page);
                // This is still inside the try, so a failure here also leads to the four-second
                // retry.
                await RefreshChangedMessages(page.Revision, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception failure)
            {
                AppDiagnostics.Record(failure);
                vm.Status = "Переподключаемся к переписке…";
                try
                {
                    // The back-off delay observes the token, so closing the chat during the wait
                    // exits at once.
                    await Task.Delay(4000, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }
    /// <summary>
    /// Merges a page into the visible list, keeping it sorted by id and capped at 500 items, then
    /// refreshes header, receipts and unread state and schedules a read mark.
    /// </summary>
    private void ApplyPage(ChatPage page)
    {
        chat = page.Chat;
        RefreshHeaderCall();
        vm.CanSend = chat.CanSend;
        vm.Title = UiText.ChatTitle(chat);
        ReadOnlyHint.Visibility = chat.CanSend ? Visibility.Collapsed : Visibility.Visible;
        // Items whose time is at least 30 days before now are dropped on every page.
        foreach (var removed in
                 vm.Messages.Where(m => m.At <= DateTimeOffset.UtcNow.AddDays(-30)).ToArray())
            vm.Messages.Remove(removed);
        // Copied once so that the scroll decision below uses the value from the start of the
        // merge.
        var followLatest = this.followLatest;
        // 0 means no unread marker, so the server's first unread id is taken only when the user is
        // scrolled away from the bottom and no marker exists yet.
        if (!followLatest && firstUnread == 0)
            firstUnread = page.Chat.FirstUnreadId;
        foreach (var message in page.Messages)
        {
            cursor = Math.Max(cursor, message.Id);
            // A known id is updated in place, so pages that repeat messages never create
            // duplicates.
            if (vm.Messages.FirstOrDefault(m => m.Id == message.Id) is { } existing)
                ApplyChatMessage(existing, message);
            else
            {
                var previous = vm.Messages.LastOrDefault();
                // Compared with the current last item; with an empty list previous is null, the
                // comparison is true and the message gets a day header.
                var newDay = previous?.At.ToLocalTime().Date != message.At.ToLocalTime().Date;
                // Today's messages get the translated "today" label; other days show day, full
                // month name and year in the current culture.
                var day = newDay
                    ? message.At.ToLocalTime().Date == DateTime.Today
                        ? UiText.Translate("Сегодня")
                        : message.At.ToLocalTime().ToString("d MMMM yyyy",
                            System.Globalization.CultureInfo.CurrentCulture)
                    : "";
                // Linear scan for the first item with a larger id; with ids 10, 12, 15 a message
                // 13 lands at position 2.
                var position = 0;
                while (position < vm.Messages.Count && vm.Messages[position].Id < message.Id)
                    position++;
                // The message is grouped under the previous one when it is the same day, same
                // sender and less than five minutes later; a 4-minute gap groups, a 6-minute gap
                // does not.
                vm.Messages.Insert(position,
                    CreateMessageItem(message,
                        !newDay && previous?.SenderId == message.SenderId &&
                        message.At - previous.At < TimeSpan.FromMinutes(5),
                        day));
            }
        }
        // The cap removes the oldest items from the front, the opposite end from
        // LoadEarlier_Click.
        while (vm.Messages.Count > 500)
            vm.Messages.RemoveAt(0);
        UpdateEmpty();
        if (followLatest && vm.Messages.Count > 0)
            QueueLatestScroll();
        UpdateReceipts(chat);
        RefreshHistoryActions();
        // Deferred to ContextIdle so layout and the queued scroll settle before MarkRead checks
        // the scroll position.
        Dispatcher.BeginInvoke(async () => await MarkRead(),
            DispatcherPriority.ContextIdle);
    }
    /// <summary>
    /// Writable reflects send permission at creation time; items are not updated when it changes
    /// later.
    /// </summary>
    private MessageItem CreateMessageItem(ChatMessage message, bool sameSender = false,
                                          string day = "") =>
        new(message, sameSender, day, IsOwn(message))
        {
            AvatarUrl = AvatarFor(message.SenderId),
            Writable = vm.CanSend
        };
    /// <summary>
    /// Looks up the sender's avatar in order: the current user, friends, then members of the
    /// current call; null if none match.
    /// </summary>
    private string? AvatarFor(Guid id) => id == state?.Me.Id ? state.Me.AvatarUrl
        : state?.Friends.FirstOrDefault(p => p.Id == id)?.AvatarUrl
        ?? state?.Call?.Members.FirstOrDefault(p => p.Id == id)?.AvatarUrl;
    /// <summary>
    /// Preview messages are created with an empty sender id, so in preview mode own messages are
    /// recognised by username.
    /// </summary>
    private bool IsOwn(ChatMessage message) => message.SenderId == state?.Me.Id ||
                                               preview && message.Sender == vm.Username;
    private void UpdateReceipts(ChatSummary summary)
    {
        foreach (var message in vm.Messages)
            if (message.HasReceipt)
                message.ApplyReceipts(summary.Receipts);
    }
    /// <summary>
    /// Per chat, `notifications` holds the highest message id already considered. It is advanced to
    /// the page's last id before any filter below, so messages that arrive during quiet hours or
    /// while muted are never notified later. Example: with a mark of 40 and page ids 41 (another
    /// user) and 42 (own), 41 is the candidate and the mark becomes 42.
    /// </summary>
    private void NotifyMessages(ChatPage page)
    {
        var summary = page.Chat;
        var last = page.Messages.LastOrDefault(m => m.SenderId != state?.Me.Id &&
                                                    !m.System && m.Id > notifications.GetValueOrDefault(summary.Id));
        notifications[summary.Id] = Math.Max(notifications.GetValueOrDefault(summary.Id),
            page.Messages.LastOrDefault()?.Id ?? 0);
        if (last == null || preview || !settings.NotifyMessages ||
            NotificationPolicy.Quiet(settings, DateTime.Now) ||
            ChatPreference(summary.Id).IsMuted(DateTimeOffset.UtcNow))
            return;
        // The chat counts as in view only if the window is active, visible and not minimised, the
        // chat pane is shown, the support panel is not visible and this chat is the current one.
        var activeChat = IsActive && IsVisible && WindowState != WindowState.Minimized &&
                         vm.ShowChat && supportPanel?.IsVisible != true &&
                         currentChat == summary.Id;
        if (!activeChat && ChatPreference(summary.Id).Popup)
        {
            // When text is hidden, the popup uses generic wording with no avatar or sender name.
            var text = settings.HideNotificationText ||
                       ChatPreference(summary.Id).HideText;
            ShowAppNotification(
                text ? UiText.Translate("Новое сообщение") : summary.Title,
                text
                    ? UiText.Translate("Откройте переписку, чтобы прочитать сообщение.")
                    : last.Text, text ? null : AvatarFor(last.SenderId),
                text ? null : last.Sender,
                () => _ = Run(() => OpenChat(summary)),
                UiText.Translate("Открыть переписку"),
                UiText.Translate("СООБЩЕНИЯ"),
                false);
        }
        // Sound is independent of the popup: it still plays for the chat in view unless
        // SilenceOpenChat is set.
        if (ChatPreference(summary.Id).Sound &&
            (!activeChat || !settings.SilenceOpenChat))
            notificationSounds.Cue("message");
    }
    /// <summary>
    /// `confirmed` carries the delivered-through ids the server acknowledged in the previous batch,
    /// keyed by chat id.
    /// </summary>
    private async Task ProcessDeliveries(ChannelReader<ChatSummary[]> reader,
                                         CancellationToken ct)
    {
        var confirmed = new Dictionary<Guid, long>();
        try
        {
            await foreach (var chats in reader.ReadAllAsync(ct))
            {
                // A chat is pending when it has receipts and a last message beyond its delivered
                // mark. If an earlier confirmation is newer than the summary's mark, the summary
                // is patched with it: mark 50, last 60, confirmed 58 becomes mark 58.
                var pending = chats
                    .Where(c => c.Receipts != null && c.LastMessageId > c.DeliveredThrough)
                    .Select(c => confirmed.TryGetValue(c.Id, out var newest) &&
                                 newest > c.DeliveredThrough
                        ? c with { DeliveredThrough = newest } : c)
                    .ToArray();
                Dictionary<Guid, long> received;
                // A failed batch is recorded and skipped; the next batch asks again.
                try { received = await ReceiveChats(pending, ct); }
                catch (Exception ex) when (!ct.IsCancellationRequested) { AppDiagnostics.Record(ex); continue; }
                // Patched summaries whose confirmation was not advanced by this batch carry their
                // earlier value forward, taking the larger one if the server also answered.
                foreach (var summary in pending)
                    if (confirmed.TryGetValue(summary.Id, out var newest) &&
                        newest == summary.DeliveredThrough)
                        received[summary.Id] = Math.Max(
                            received.GetValueOrDefault(summary.Id), newest);
                // Chats that were not pending in this batch drop out of the carried confirmations.
                confirmed = received;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }
    /// <summary>
    /// Posts a delivered marker up to each chat's last message id, four chats concurrently per
    /// group. Server replies that are not positive are ignored. One failed request faults the whole
    /// call, and results already gathered are discarded.
    /// </summary>
    private async Task<Dictionary<Guid, long>> ReceiveChats(ChatSummary[] chats,
                                                            CancellationToken ct)
    {
        var confirmed = new Dictionary<Guid, long>();
        foreach (var group in chats.Where(chat => chat.Receipts != null).Chunk(4))
        {
            // Checked between groups, so cancellation stops before the next four requests start.
            ct.ThrowIfCancellationRequested();
            foreach (var (id, newest) in await Task.WhenAll(group.Select(async chat =>
                     {
                     var through = await api.Post<long>(
                         $"api/chats/{chat.Id}/delivered", new { through = chat.LastMessageId }, ct);
                     return (chat.Id, through);
                     })))
                if (newest > 0)
                    confirmed[id] = newest;
        }
        return confirmed;
    }
    /// <summary>
    /// Depth-first search that returns the first ScrollViewer among the descendants, or null when
    /// none exists yet, for example before the template is applied.
    /// </summary>
    private static ScrollViewer? FindScroll(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is ScrollViewer sv)
                return sv;
            if (FindScroll(child) is { } found)
                return found;
        }
        return null;
    }
    /// <summary>
    /// Loads up to 100 messages older than the oldest loaded item and prepends them, switching the
    /// view into history mode.
    /// </summary>
    private async void LoadEarlier_Click(object sender, RoutedEventArgs e) =>
        await Run(async () =>
        {
            if (preview || navigatingHistory || currentChat == null ||
                chatSession == null || vm.Messages.Count == 0)
                return;
            var id = currentChat.Value;
            var ct = chatSession.Token;
            // Generation and the first item are captured so the result is discarded if the chat,
            // the history view or the head of the list changed during the request.
            var generation = historyGeneration;
            var first = vm.Messages[0];
            // Set before the request so the poller stops inserting live messages while older ones
            // are added.
            historyMode = true;
            RefreshHistoryActions();
            var page = await api.Get<ChatPage>(
                $"api/chats/{id}/messages?before={first.Id}", ct);
            if (ct.IsCancellationRequested || generation != historyGeneration ||
                vm.Messages.FirstOrDefault() != first)
                return;
            // Walking the page backwards and inserting at index 0 keeps ascending order: ids 7, 8,
            // 9 are inserted as 9, then 8, then 7. Ids already present are skipped.
            for (int i = page.Messages.Length - 1; i >= 0; i--)
                if (vm.Messages.All(m => m.Id != page.Messages[i].Id))
                    vm.Messages.Insert(0, CreateMessageItem(page.Messages[i]));
            // Here the cap trims the newest items from the end, keeping the history the user just
            // asked for.
            while (vm.Messages.Count > 500)
                vm.Messages.RemoveAt(vm.Messages.Count - 1);
            RefreshMessageGroups();
            // A full page of 100 suggests more history exists; a shorter page hides the button.
            EarlierMessages.Visibility = page.Messages.Length == 100
                ? Visibility.Visible
                : Visibility.Collapsed;
            RefreshNewer();
            // After layout at Background priority, the former first item is brought back into view
            // so the user keeps their place.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!ct.IsCancellationRequested && generation == historyGeneration)
                    MessageList.ScrollIntoView(first);
            }), DispatcherPriority.Background);
        });
    /// <summary>
    /// Sends a read mark only when the live chat is actually on screen, scrolled to the bottom and
    /// the list holds the newest known message.
    /// </summary>
    private async Task MarkRead()
    {
        if (historyMode || navigatingHistory || preview || chatSession == null || currentChat == null ||
            cursor <= readThrough || !IsActive || !IsVisible ||
            WindowState == WindowState.Minimized || !vm.ShowChat ||
            supportPanel?.IsVisible == true)
            return;
        var scroll = FindScroll(MessageList);
        // More than 45 pixels above the bottom counts as not reading.
        if (scroll != null && scroll.ScrollableHeight - scroll.VerticalOffset > 45)
            return;
        var latest = vm.Messages.LastOrDefault()?.Id ?? 0;
        // Skipped until the list actually contains the cursor's message and the chat's last
        // message.
        if (latest < cursor || latest < (chat?.LastMessageId ?? 0))
            return;
        var id = currentChat.Value;
        var through = latest;
        var generation = historyGeneration;
        // Set before the request so overlapping calls do not send the same mark twice; on failure
        // it is reset to 0 only if nothing moved on, which lets the next call retry.
        readThrough = through;
        try
        {
            await api.Send($"api/chats/{id}/read", new ReadInput(through));
            if (currentChat == id && generation == historyGeneration)
            {
                firstUnread = 0;
                RefreshNewer();
                RefreshHistoryActions();
            }
        }
        catch (Exception failure)
        {
            if (currentChat == id && generation == historyGeneration && readThrough == through)
                readThrough = 0;
            AppDiagnostics.Record(failure);
        }
    }
    private void UpdateEmpty()
    {
        RefreshMessageGroups();
        EmptyChat.Visibility = vm.Messages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    private async void Send_Click(object sender, RoutedEventArgs e) => await Run(SendMessage);
    /// <summary>
    /// Pending images are sent instead of text. Text sends reuse one message id while the text and
    /// reply stay the same.
    /// </summary>
    private async Task SendMessage()
    {
        if (sending || !vm.CanSend || currentChat == null)
            return;
        if (HasImageDraft(currentChat.Value))
        {
            await SendImages();
            return;
        }
        if (string.IsNullOrWhiteSpace(vm.Draft))
            return;
        var id = currentChat.Value;
        var text = vm.Draft.Trim();
        // Reply and draft owner are captured because either can change while the request is in
        // flight.
        var sentReply = reply;
        var sendingOwner = draftOwner;
        // Preview mode adds a local message whose id is the current Unix time in milliseconds and
        // never contacts the server.
        if (preview)
        {
            vm.Messages.Add(new MessageItem(new ChatMessage(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    id, Guid.Empty, vm.Username, text, DateTimeOffset.UtcNow, sentReply, false, 0, null),
                false, "", true));
            reply = null;
            RefreshReply();
            vm.Draft = "";
            RememberDraft();
            UpdateEmpty();
            MessageList.ScrollIntoView(vm.Messages.Last());
            return;
        }
        // A retry of the same text and reply reuses the same message id; any change gets a fresh
        // one.
        if (pendingText != text || pendingReply != sentReply?.Id)
        {
            pendingText = text;
            pendingReply = sentReply?.Id;
            pendingMessage = Guid.NewGuid();
        }
        RememberDraft();
        // The send is abandoned if the drafts cannot be saved first.
        if (!SaveDrafts())
            return;
        sending = true;
        try
        {
            var message = await api.Post<ChatMessage>($"api/chats/{id}/messages",
                new MessageInput(pendingMessage.Value, text, sentReply?.Id), lifetime.Token);
            if (currentChat == id)
                await StopTyping(id);
            // A change of draft owner during the await ends processing without touching drafts or
            // the list.
            if (draftOwner != sendingOwner)
                return;
            // After a chat switch, the stored draft for the sent chat is removed only if it still
            // matches what was sent.
            if (currentChat != id)
            {
                if (drafts.TryGetValue(id, out var draft) && draft.Text.Trim() == text &&
                    draft.Reply?.Id == sentReply?.Id)
                {
                    drafts.Remove(id);
                    SaveDrafts();
                }
                return;
            }
            // The composer is cleared only if the user has not edited it since the send started.
            if (vm.Draft.Trim() == text && reply?.Id == sentReply?.Id)
            {
                reply = null;
                RefreshReply();
                vm.Draft = "";
            }
            RememberDraft();
            SaveDrafts();
            pendingMessage = null;
            pendingText = null;
            pendingReply = null;
            if (historyMode)
                await NavigateHistory(0);
            else
            {
                // Restoring the cursor keeps the poller fetching messages between the old cursor
                // and the sent one: with cursor 100 and a sent message 105, ids 101–104 still
                // arrive.
                var old = cursor;
                ApplyPage(new ChatPage(chat!, [message], 0));
                cursor = old;
            }
        }
        finally
        {
            // Cleared even when the post throws, so the next attempt is not blocked.
            sending = false;
        }
    }
    private async void Composer_KeyDown(object sender, KeyEventArgs e)
    {
        // Only plain Ctrl+V, without Alt or Shift, tries an image paste; when that returns false,
        // the normal text paste proceeds.
        if (e.Key == Key.V &&
            (Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift)) ==
            ModifierKeys.Control &&
            TryPasteClipboardImage())
        {
            e.Handled = true;
            return;
        }
        // Enter sends and Shift+Enter falls through to insert a newline.
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        {
            e.Handled = true;
            await Run(SendMessage);
        }
    }
    private void Composer_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (ComposerPlaceholder != null)
            ComposerPlaceholder.Visibility = string.IsNullOrEmpty(Composer.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
        // Updated on every change, including programmatic clears.
        quietSince = DateTimeOffset.UtcNow;
        // A typing signal is sent only for real keyboard input in the focused, active window;
        // blank text stops typing for the current chat instead.
        if (!preview && Composer.IsKeyboardFocusWithin && IsActive &&
            !string.IsNullOrWhiteSpace(Composer.Text))
        {
            lastKeystroke = Environment.TickCount64;
            SendTyping();
        }
        else if (string.IsNullOrWhiteSpace(Composer.Text))
            _ = currentChat is { } id ? StopTyping(id) : Task.CompletedTask;
    }
    /// <summary>
    /// Toggles the emoji panel and closes it when sending is not allowed. The button grid is built
    /// once, on first open.
    /// </summary>
    private void Emoji_Click(object sender, RoutedEventArgs e)
    {
        if (!vm.CanSend || chat?.CanSend != true)
        {
            CloseEmoji();
            return;
        }
        if (EmojiPanel.Visibility == Visibility.Visible)
        {
            CloseEmoji();
            return;
        }
        if (EmojiGrid.Children.Count == 0)
            foreach (var code in new[]{"1f600","1f603","1f604","1f601","1f606","1f605","1f602","1f923","1f642","1f609","1f60a","1f607","1f60d","1f618","1f60e","1f914","1f62e","1f62d","1f621","1f634","1f44b","1f44d","1f44e","1f44f","1f64c","1f64f","1f91d","1f4aa","2764","1f494","1f525","2728","1f389","1f38a","1f3ae","1f3a7","1f4ac","1f680","2705","1f4af"})
            {
                // Codes are hexadecimal code points; the 2764 entry gets U+FE0F appended to
                // request emoji presentation.
                var emoji = char.ConvertFromUtf32(Convert.ToInt32(code, 16)) +
                            (code == "2764" ? "\uFE0F" : "");
                var source = EmojiText.ImageFor(emoji) ??
                             throw new InvalidOperationException("Emoji asset missing: " + code);
                var button = new Button
                {
                    Width = 36,
                    Height = 36,
                    Padding = new Thickness(6),
                    Content = new Image
                    {
                        Source = source,
                        Width = 24,
                        Height = 24
                    },
                    ToolTip = emoji,
                    Style = (Style)FindResource("IconButton")
                };
                button.Click += (_, _) => InsertEmoji(emoji);
                EmojiGrid.Children.Add(button);
            }
        PickerTabs.SelectedIndex = 0;
        // Places the panel just above the composer, 4 pixels clear of its current height.
        EmojiPanel.Margin = new Thickness(24, 0, 0, ComposerArea.ActualHeight + 4);
        EmojiPanel.Visibility = Visibility.Visible;
    }
    private async void PickerTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors, so only changes on the tab control
        // itself are handled.
        if (e.OriginalSource != PickerTabs || !IsLoaded)
            return;
        // Any tab change cancels an in-progress sticker load; a new one starts only for tab 1
        // while the panel is open.
        CancelStickerLoad();
        if (PickerTabs.SelectedIndex == 1 && EmojiPanel.Visibility == Visibility.Visible)
            await LoadStickers();
    }
    private async void RetryStickers_Click(object sender, RoutedEventArgs e) =>
        await LoadStickers();
    private void CancelStickerLoad()
    {
        stickerPickerLoad?.Cancel();
        stickerPickerLoad = null;
    }
}
