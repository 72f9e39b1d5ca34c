using Rentaro.Core;
using Rentaro.Desktop;

namespace Rentaro.Wpf;

/// <summary>Timeline, loading and lifecycle orchestration for the opened chat.</summary>
public partial class MainWindow {
    /// <summary>Opens a conversation, loads its timeline and starts its polling.</summary>
    async Task OpenChat(ChatSummary value) {
        Navigate("chat");
        // The list marks the chat that opens, so the one marked before can be picked again.
        var wasLoading = loadingChat; loadingChat = true;
        ConversationList.SelectedItem = vm.Conversations.FirstOrDefault(c => c.Id == value.Id);
        loadingChat = wasLoading;
        // Selecting the already-loaded chat from the conversation list should focus the composer,
        // but must not cancel and recreate polling/typing tasks and reload the timeline.
        if (currentChat == value.Id && (chatLoaded || chatLoading)) { Composer.Focus(); return; }
        // Changing chat removes the old typing subtitle immediately and cancels its poller.
        // Send `/typing/stop` there; otherwise the recipient keeps seeing a stale status until TTL.
        if (currentChat is { } previousChat) { SaveDrafts(); StopTyping(previousChat); }
        // Typing state is cleared at once so the old chat's typing line does not carry over.
        typingPeople = []; TypingLabel.Text = ""; typingActive = false; nextTypingPulse = 0;
        chatSession?.Cancel(); chatSession?.Dispose();
        // The session is linked to lifetime. Cancelling it stops this chat's load and both
        // pollers.
        chatSession = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        var ct = chatSession.Token;
        historyNavigation = null;
        historyGeneration++; chatLoaded = false; chatLoading = true;
        CloseMessageSearch();
        messageRevision = -1;
        chat = value; currentChat = value.Id; RefreshImageDrafts(); RefreshChatNotification();
        cursor = value.LastMessageId; readThrough = value.ReadThrough; firstUnread = value.FirstUnreadId;
        // An unread marker opens the chat in history mode, centred on the first unread message.
        historyMode = firstUnread > 0;
        pendingMessage = null; pendingText = null; pendingReply = null;
        vm.Title = UiText.ChatTitle(value); vm.Subtitle = UiText.Translate(value.Group ? "Чат разговора" : "Личная переписка"); vm.CanSend = value.CanSend; ReadOnlyHint.Visibility = value.CanSend ? Visibility.Collapsed : Visibility.Visible;
        RefreshHeaderCall(); RefreshGroupRejoin();
        RestoreDraft(value.Id);
        RefreshHistoryActions();
        followLatest = !historyMode;
        vm.Messages.Clear(); UpdateEmpty(); RefreshNewer();
        // Preview mode shows local sample messages and starts no pollers.
        if (preview) { LoadPreviewMessages(value.Title); chatLoaded = true; chatLoading = false; return; }
        try {
            ChatPage page;
            try {
                page = await api.Get<ChatPage>($"api/chats/{value.Id}/messages" + (firstUnread > 0 ? $"?around={firstUnread}" : ""), ct);
            } catch (ServiceException) when (firstUnread > 0) {
                // The retention window moved while the client was offline; fall back to the
                // latest history rather than leaving the timeline empty.
                page = await api.Get<ChatPage>($"api/chats/{value.Id}/messages", ct);
                firstUnread = 0; historyMode = false; followLatest = true; RefreshHistoryActions();
            }
            // A newer OpenChat has taken over; its result must not be overwritten.
            if (ct.IsCancellationRequested) return;
            // Opening an already-available history window must not republish pre-open messages as notifications.
            notifications[value.Id] = Math.Max(notifications.GetValueOrDefault(value.Id), page.Messages.LastOrDefault()?.Id ?? 0);
            // In history mode any non-empty page may have older messages before it. Otherwise only
            // a full 100-message page does. cursor never moves backwards.
            EarlierMessages.Visibility = (historyMode ? page.Messages.Length > 0 : page.Messages.Length == 100) ? Visibility.Visible : Visibility.Collapsed; cursor = Math.Max(cursor, page.Chat.LastMessageId); readThrough = page.Chat.ReadThrough;
            if (historyMode) {
                AppendHistory(page);
                UpdateEmpty();
                RefreshHistoryActions();
                if (vm.Messages.FirstOrDefault(m => m.Id == firstUnread) is { } marker) { MessageList.UpdateLayout(); MessageList.ScrollIntoView(marker); }
            } else ApplyPage(page);
            // The revision is set before the pollers start so they compare against this page.
            messageRevision = page.Revision; chatLoaded = true;
            // Both pollers get ct, so the next chat switch stops them.
            PollChat(value.Id, ct); PollTyping(value.Id, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        finally { if (currentChat == value.Id && !ct.IsCancellationRequested) chatLoading = false; }
    }
}
