/*
 * Manages the chat side of the main window: it uploads batched network-quality samples, keeps
 * per-chat composer drafts and the reply bar in sync with a draft store, decides when the message
 * list stays pinned to the newest message, and jumps through message history via the API. Draft
 * edits flow from the view model's Draft property into the drafts dictionary, and a debounce timer
 * writes them to disk. Drafts typed before the stored file has loaded are tracked in
 * editsBeforeDraftLoad so the file never overwrites them. History jumps go through
 * BeginHistoryNavigation and FinishHistoryNavigation, which make the scroll handlers stand aside
 * while the list is being replaced.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.AspNetCore.SignalR.Client;
using Rentaro.Core;
using Rentaro.Desktop;
using Rentaro.LiveKit;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Threading;

namespace Rentaro.Wpf;

public partial class MainWindow
{
    private void FlushNetworkSummary()
    {
        // The buffer is copied and cleared before any of the skip checks below, so samples
        // collected during a skipped flush are dropped rather than carried over.
        if (sharedSamples.Count == 0) return; var samples = sharedSamples.ToArray(); sharedSamples.Clear();
        // Keeps only finite values from 0 to limit and returns their count and sum, dropping
        // nulls; for example {10, null, -1, 70000} with limit 60000 gives count 1 and sum 10.
        NetworkMetric Metric(IEnumerable<double?> values, double limit) { var collected = values.OfType<double>().Where(v => double.IsFinite(v) && v >= 0 && v <= limit).ToArray(); return new(collected.Length, collected.Sum()); }
        // Uploads only when sharing is on, the session is live, the current user is the network
        // owner, a token exists and no earlier upload is still running.
        if (!settings.ShareNetworkDiagnostics || session == null || session.IsCancellationRequested || state?.Me.Id != networkOwner || api.Token == null || uploadingNetwork != null) return;
        // PoorOrLost is turned into 100 for true, 0 for false and null for unknown, so it fits the
        // same 0–100 range as the loss metrics.
        var summary = new NetworkSummary(Metric(samples.Select(s => s.Rtt), 60_000), Metric(samples.Select(s => s.Jitter), 60_000), Metric(samples.Select(s => s.ReceiveLoss), 100), Metric(samples.Select(s => s.SendLoss), 100), Metric(samples.Select(s => s.PoorOrLost is { } poor ? poor ? 100.0 : 0 : default(double?)), 100));
        if (!summary.Valid()) return;
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
        // The upload is capped at 5 seconds and also ends with the session; uploadingNetwork is
        // set before the call starts, so later flushes skip until it finishes.
        cancellation.CancelAfter(TimeSpan.FromSeconds(5)); uploadingNetwork = cancellation; _ = SendNetworkSummary(summary, cancellation);
    }
    private async Task SendNetworkSummary(NetworkSummary summary, CancellationTokenSource cancellation)
    {
        // Upload failures are ignored; finally always clears uploadingNetwork so the next flush
        // can send.
        using var account = new AccountSessionApi(api, cancellation.Token);
        try { await account.Send("api/diagnostics/network", summary); }
        catch (Exception) { }
        finally { uploadingNetwork = null; cancellation.Dispose(); }
    }
    /// <summary>
    /// True from BeginHistoryNavigation until FinishHistoryNavigation runs for the same navigation.
    /// </summary>
    private bool navigatingHistory => historyNavigation != null;
    private void InitializeChatFeatures()
    {
        // Debounce: each edit restarts the timer, so the drafts are written once after typing
        // stops.
        draftTimer.Tick += (_, _) => { draftTimer.Stop(); SaveDrafts(); };
        vm.PropertyChanged += (_, e) =>
        {
            // changingDraft marks programmatic writes to Draft, so restoring or clearing the
            // composer is not recorded as a user edit.
            if (e.PropertyName == nameof(MainViewModel.Draft) && !changingDraft)
            { RememberDraft(); draftTimer.Stop(); if (vm.CanSend && !preview && draftOwner != null) draftTimer.Start(); }
            else if (e.PropertyName == nameof(MainViewModel.CanSend))
            {
                foreach (var item in vm.Messages) item.Writable = vm.CanSend;
                // When sending is no longer allowed, the composer is cleared under changingDraft
                // so the stored draft survives; it comes back through RestoreDraft once sending is
                // allowed again.
                if (!vm.CanSend) { CloseEmoji(); changingDraft = true; try { reply = null; vm.Draft = ""; RefreshReply(); } finally { changingDraft = false; } }
                else if (currentChat is { } current) RestoreDraft(current);
            }
        };
        // handledEventsToo is true so scroll changes are seen even after inner elements have
        // marked them handled.
        MessageList.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(MessagesScrolled), true);
        ConversationList.ContextMenuOpening += ConversationContext_Opening;
    }
    private void MessagesScrolled(object sender, ScrollChangedEventArgs e)
    {
        var scroll = FindScroll(MessageList); if (scroll == null) return;
        // Within 2 px of the bottom the list follows new messages; scrolling up, or moving without
        // any change in extent or viewport size, stops following.
        if (scroll.ScrollableHeight - scroll.VerticalOffset < 2) followLatest = true;
        else if (e.VerticalChange < 0) followLatest = false;
        else if (e.ExtentHeightChange == 0 && e.ViewportHeightChange == 0 && e.VerticalChange != 0) followLatest = false;
        // History mode ends once the user reaches the bottom and the last loaded message is at or
        // past the chat's last message id.
        if (!navigatingHistory && historyMode && scroll.ScrollableHeight - scroll.VerticalOffset < 2 && vm.Messages.LastOrDefault()?.Id >= chat?.LastMessageId)
        { historyMode = false; followLatest = true; RefreshNewer(); }
        // Re-pins only when content or viewport size changed, that is, when new content arrived
        // rather than when the user scrolled.
        if (followLatest && !historyMode && !navigatingHistory && (e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0))
            QueueLatestScroll();
        RefreshHistoryActions(); if (!navigatingHistory) _ = MarkRead();
    }
    private void QueueLatestScroll()
    {
        // Several requests made before the dispatcher runs collapse into a single scroll.
        if (scrollLatestQueued) return;
        scrollLatestQueued = true; var requested = currentChat;
        Dispatcher.BeginInvoke(() =>
        {
            scrollLatestQueued = false;
            // State is checked again at Loaded priority because the chat may have changed, or the
            // user may have scrolled away, after the request was queued.
            if (requested != currentChat || !followLatest || historyMode || navigatingHistory || vm.Messages.Count == 0) return;
            FindScroll(MessageList)?.ScrollToEnd();
        }, DispatcherPriority.Loaded);
    }

    private void LoadDrafts(Guid owner)
    {
        var changedOwner = draftOwner != owner;
        if (changedOwner)
        {
            // The previous owner's drafts are saved before clearing; an empty edit set (null in
            // preview) starts tracking chats edited before the file loads.
            SaveDrafts(); drafts.Clear(); draftOwner = owner; editsBeforeDraftLoad = preview ? null : [];
        }
        // Null means the drafts are already loaded, or this is preview, so there is nothing to
        // recover.
        if (editsBeforeDraftLoad == null) return;
        try { RecoverDrafts(owner, !changedOwner); }
        catch (Exception error)
        {
            // The notice is shown only on the first attempt for an owner; repeated failures for
            // the same owner are silent.
            if (changedOwner)
            {
                AppDiagnostics.Record(error); ShowNotice(UiText.Translate("Не удалось загрузить черновики"), UiText.Translate("Сохранённый файл недоступен. Новые сообщения можно писать как обычно."), false, false);
            }
        }
    }
    private void RecoverDrafts(Guid owner, bool restoreComposer)
    {
        var edited = editsBeforeDraftLoad; if (edited == null) return;
        // Entries from the store fill in every chat except those edited in memory meanwhile, so
        // the in-memory edit wins.
        foreach (var (id, draft) in draftStore.Load(owner)) if (!edited.Contains(id)) drafts[id] = draft;
        editsBeforeDraftLoad = null;
        // On the first load for a new owner the composer is left alone; a later retry restores the
        // current chat's draft unless it was edited.
        if (restoreComposer && currentChat is { } current && !edited.Contains(current)) RestoreDraft(current);
    }
    private void RememberDraft()
    {
        if (changingDraft || !vm.CanSend || currentChat is not { } id) return;
        // An empty text with no reply deletes the draft. The pending client id is kept only while
        // the trimmed text and reply id still match the pending send.
        if (vm.Draft.Length == 0 && reply == null) { if (drafts.Remove(id)) editsBeforeDraftLoad?.Add(id); }
        else { editsBeforeDraftLoad?.Add(id); drafts[id] = new(vm.Draft, reply, DateTimeOffset.UtcNow, pendingText == vm.Draft.Trim() && pendingReply == reply?.Id ? pendingMessage : null); }
        // The conversation list shows the draft text, or a reply placeholder when the draft holds
        // only a reply.
        foreach (var item in vm.Conversations.Where(c => c.Id == id)) item.DraftText = item.Chat.CanSend && drafts.TryGetValue(id, out var draft) ? draft.Text.Length > 0 ? draft.Text : UiText.Translate("Ответ на сообщение") : null;
    }
    private bool SaveDrafts()
    {
        // Stopping the timer first keeps a queued tick from saving a second time.
        draftTimer.Stop(); RememberDraft();
        if (preview || draftOwner == null) return true;
        // Recovering first merges the file's drafts, so saving never overwrites stored drafts that
        // have not been read yet.
        try { RecoverDrafts(draftOwner.Value, true); draftStore.Save(draftOwner.Value, drafts); return true; }
        catch when (editsBeforeDraftLoad?.Count == 0) { return true; }
        catch (Exception error) { AppDiagnostics.Record(error); ShowNotice(UiText.Translate("Черновик пока не сохранён"), UiText.Translate("Не удалось записать его на диск. Не закрывайте приложение до сохранения."), false, false); return false; }
    }
    private void RestoreDraft(Guid id)
    {
        changingDraft = true;
        // pendingText and pendingReply are captured from the restored draft so RememberDraft can
        // keep its ClientId until the text or reply changes.
        try { drafts.TryGetValue(id, out var draft); reply = vm.CanSend ? draft?.Reply : null; vm.Draft = vm.CanSend ? draft?.Text ?? "" : ""; pendingMessage = draft?.ClientId; pendingText = pendingMessage == null ? null : vm.Draft.Trim(); pendingReply = pendingMessage == null ? null : reply?.Id; RefreshReply(); }
        finally { changingDraft = false; }
    }
    private void RefreshReply()
    {
        ReplyBar.Visibility = reply == null ? Visibility.Collapsed : Visibility.Visible;
        ReplyAuthor.Text = reply == null ? "" : UiText.Translate("Ответ · ") + reply.Sender;
        EmojiText.SetText(ReplyText, reply?.Text ?? "");
    }
    private void Reply_Click(object sender, RoutedEventArgs e)
    {
        // The quoted text is cut to its first 180 characters, so a 500-character message keeps
        // 180.
        if (vm.CanSend && (sender as FrameworkElement)?.DataContext is MessageItem item)
        { reply = new(item.Id, item.Sender, item.Text[..Math.Min(180, item.Text.Length)], vm.CanSend); RefreshReply(); RememberDraft(); if (!preview) draftTimer.Start(); Composer.Focus(); }
    }
    private void CancelReply_Click(object sender, RoutedEventArgs e) { reply = null; RefreshReply(); RememberDraft(); if (!preview) draftTimer.Start(); Composer.Focus(); }
    private void RefreshHistoryActions()
    {
        if (JumpLatest == null) return;
        var scroll = FindScroll(MessageList);
        // Uses a 45 px threshold, looser than the 2 px used for following, so the jump button
        // appears only after a real scroll away.
        var away = scroll != null && scroll.ScrollableHeight - scroll.VerticalOffset > 45;
        JumpLatest.Visibility = historyMode || away ? Visibility.Visible : Visibility.Collapsed;
        JumpUnread.Visibility = firstUnread > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Only the message whose Id equals firstUnread gets the unread divider.
        foreach (var item in vm.Messages) item.UnreadBoundary = item.Id == firstUnread;
    }
    private async void JumpUnread_Click(object sender, RoutedEventArgs e) => await Run(() => NavigateHistory(firstUnread));
    /// <summary>
    /// Target 0 means the newest page.
    /// </summary>
    private async void JumpLatest_Click(object sender, RoutedEventArgs e) => await Run(() => NavigateHistory(0));
    private async void LoadNewer_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        // The chat id and session token are captured so a chat switch during the request discards
        // the page.
        if (preview || currentChat is not { } id || chatSession == null || navigatingHistory) return; var ct = chatSession.Token;
        var last = vm.Messages.LastOrDefault(); if (last == null) return; var navigation = BeginHistoryNavigation();
        // Scrolls to the first newly added message, or stays at the previous last one if none
        // arrived.
        try { var page = await api.Get<ChatPage>($"api/chats/{id}/messages?after={last.Id}", ct); if (ct.IsCancellationRequested || id != currentChat) return; AppendHistory(page); MessageList.ScrollIntoView(vm.Messages.FirstOrDefault(m => m.Id > last.Id) ?? last); }
        finally { FinishHistoryNavigation(navigation); }
    });
    private void AppendHistory(ChatPage page)
    {
        // Skips ids already in the list, then trims from the front so at most 500 messages remain.
        foreach (var m in page.Messages) if (!vm.Messages.Any(x => x.Id == m.Id)) vm.Messages.Add(CreateMessageItem(m, false, ""));
        while (vm.Messages.Count > 500) vm.Messages.RemoveAt(0);
        // The page's chat replaces the cached chat, refreshing send permission, grouping and
        // receipts.
        chat = page.Chat; vm.CanSend = chat.CanSend; ReadOnlyHint.Visibility = chat.CanSend ? Visibility.Collapsed : Visibility.Visible; RefreshMessageGroups(); UpdateReceipts(chat); RefreshNewer();
    }
    private void RefreshMessageGroups()
    {
        MessageItem? previous = null;
        foreach (var item in vm.Messages) { item.GroupAfter(previous); previous = item; }
    }
    /// <summary>
    /// A null id on either side makes the comparison false, so the banner stays collapsed.
    /// </summary>
    private void RefreshNewer() => NewerMessages.Visibility = historyMode && vm.Messages.LastOrDefault()?.Id < chat?.LastMessageId ? Visibility.Visible : Visibility.Collapsed;
    private async void FlashMessage(MessageItem item)
    {
        // The previous flash is cancelled and its highlight cleared before the new one starts.
        messageFlash?.Cancel(); if (flashedMessage != null) flashedMessage.NavigationFocus = false;
        var source = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token); messageFlash = source; flashedMessage = item; item.NavigationFocus = true;
        try { await Task.Delay(1400, source.Token); }
        catch (OperationCanceledException) { }
        finally { if (messageFlash == source) { item.NavigationFocus = false; flashedMessage = null; messageFlash = null; } source.Dispose(); }
    }
    private async Task NavigateHistory(long target)
    {
        // Only one navigation runs at a time.
        if (currentChat is not { } id || navigatingHistory) return;
        if (preview)
        {
            // Preview works only on the messages already in the list, with no API call.
            var localTarget = target == 0 ? vm.Messages.LastOrDefault() : vm.Messages.FirstOrDefault(m => m.Id == target);
            if (localTarget != null)
            {
                MessageList.ScrollIntoView(localTarget);
                if (target > 0) FlashMessage(localTarget);
            }
            return;
        }
        if (chatSession == null) return; var ct = chatSession.Token; var navigation = BeginHistoryNavigation();
        try
        {
            // A jump asks for the page around the target; target 0 asks for the newest page.
            var page = await api.Get<ChatPage>($"api/chats/{id}/messages" + (target > 0 ? $"?around={target}" : ""), ct);
            if (ct.IsCancellationRequested || id != currentChat) return;
            // The list is replaced. In latest mode the cursor becomes the last message id, or the
            // chat's last id when the page is empty. UpdateLayout runs before ScrollIntoView so
            // the item containers exist.
            historyMode = target > 0; vm.Messages.Clear(); AppendHistory(page); messageRevision = page.Revision; UpdateEmpty(); EarlierMessages.Visibility = page.Messages.Length > 0 ? Visibility.Visible : Visibility.Collapsed; if (!historyMode) { cursor = page.Messages.LastOrDefault()?.Id ?? page.Chat.LastMessageId; followLatest = true; } var item = target == 0 ? vm.Messages.LastOrDefault() : vm.Messages.FirstOrDefault(m => m.Id == target); if (item != null) { MessageList.UpdateLayout(); MessageList.ScrollIntoView(item); MessageList.SelectedItem = target > 0 ? item : null; if (target > 0) FlashMessage(item); }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        finally { FinishHistoryNavigation(navigation); }
        // Messages are marked read only after a jump to the newest page, once the navigation has
        // finished.
        if (target == 0) await MarkRead();
    }
    private TaskCompletionSource BeginHistoryNavigation()
    {
        // RunContinuationsAsynchronously keeps code awaiting the navigation from running inside
        // TrySetResult.
        historyGeneration++;
        return historyNavigation = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
    private void FinishHistoryNavigation(TaskCompletionSource navigation)
    {
        // The field is cleared only if no newer navigation has replaced it.
        if (historyNavigation == navigation) historyNavigation = null;
        navigation.TrySetResult(); RefreshHistoryActions();
    }
    private bool HasPendingImageDrafts =>
        selectingImages ||
        imageDrafts.Values.Any(item => item.Preparing || item.Items.Count > 0);
    private bool HasImageDraft(Guid id) => imageDrafts.TryGetValue(id, out var set) && set.Items.Count > 0;
    private void ClearImageDrafts()
    {
        // Pending uploads are cancelled before their sets are dropped.
        foreach (var set in imageDrafts.Values)
            set.UploadCancel?.Cancel();
        imageDrafts.Clear();
        // The refresh is skipped while the panel element does not exist.
        if (ImageDraftPanel != null)
            RefreshImageDrafts();
    }
}
