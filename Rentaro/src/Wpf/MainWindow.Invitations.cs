/*
 * Runs the chat window's emoji and sticker picker, sticker sending, friend and missed-call
 * actions, the mute and deafen controls, per-chat notification settings and the incoming-call
 * alert. Most handlers pass their work to `Run` and re-read `api/state` after a change on the
 * server. Sticker loads and incoming calls each keep one current operation in shared fields
 * (`stickerPickerLoad`, `incomingSession`, `incomingWindow`, `incomingCallId`). An operation
 * clears those fields only while they still point at it, so a newer one that replaced it is kept.
 * `UpdateIncomingInvitation` takes each call from state and decides whether `ShowIncoming` opens
 * an alert. `ShowIncoming` then sends the answer and cleans up.
 */
using System.Media;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using Rentaro.Core;
using Rentaro.Desktop;
using NAudio.Wave;
using Velopack;
using Velopack.Exceptions;
using IO = System.IO;

namespace Rentaro.Wpf;

public partial class MainWindow
{
    /// <summary>
    /// Fills the sticker grid only while the sticker tab (index 1) is selected, a chat is open and
    /// sending is allowed. Any earlier load is cancelled first. The new load stores its own token
    /// source in `stickerPickerLoad`, so `CloseEmoji` or a later call can stop it. The finally
    /// block clears that field only if no newer load has replaced it.
    /// </summary>
    private async Task LoadStickers()
    {
        if (preview || currentChat is null || !vm.CanSend || PickerTabs.SelectedIndex != 1) return;
        CancelStickerLoad();
        // The source is linked to `lifetime`, so closing the window also cancels the request.
        // `using` disposes it when the method returns.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        stickerPickerLoad = stop;
        // Kept so the code can tell whether the user switched chats while the request was running.
        var activeChat = currentChat;
        StickerGrid.Children.Clear();
        StickerState.Visibility = Visibility.Visible;
        StickerRetry.Visibility = Visibility.Collapsed;
        StickerStateText.Text = UiText.Translate("Загрузка") + "…";
        try
        {
            var stickers = await api.Get<StickerView[]>("api/stickers", stop.Token);
            // After the await, the picker may have closed, the tab may have changed or another
            // chat may be open. In those cases the results are dropped and the grid is not
            // touched.
            if (stop.IsCancellationRequested || activeChat != currentChat || PickerTabs.SelectedIndex != 1 || EmojiPanel.Visibility != Visibility.Visible)
                return;
            // The state panel is reused for the empty message, so it stays visible only when no
            // stickers came back.
            StickerState.Visibility = stickers.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (stickers.Length == 0)
            {
                StickerStateText.Text = UiText.Translate("Нет доступных стикеров");
                return;
            }
            foreach (var sticker in stickers)
            {
                var image = new Image { Width = 60, Height = 60, Stretch = Stretch.Uniform };
                StickerImage.SetUrl(image, sticker.Url);
                var button = new Button
                {
                    Width = 68,
                    Height = 68,
                    Padding = new Thickness(4),
                    Content = image,
                    ToolTip = sticker.Code,
                    Style = (Style)FindResource("IconButton")
                };
                AutomationProperties.SetName(button, sticker.Code);
                // The send task is discarded here. `SendSticker` checks for itself whether sending
                // is possible.
                button.Click += (_, _) => _ = SendSticker(sticker);
                StickerGrid.Children.Add(button);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Errors that follow a cancellation are ignored. Only a live load shows the retry
            // button.
            if (!stop.IsCancellationRequested)
            {
                AppDiagnostics.Record(ex);
                StickerStateText.Text = UiText.Translate("Не удалось загрузить стикеры.");
                StickerRetry.Visibility = Visibility.Visible;
            }
        }
        finally { if (ReferenceEquals(stickerPickerLoad, stop)) stickerPickerLoad = null; }
    }

    /// <summary>
    /// Sends a sticker as a message with empty text. The `pendingSticker*` fields are cleared only
    /// after a successful post. If a post fails and the user sends the same sticker again, the same
    /// client message identifier goes out again.
    /// </summary>
    private async Task SendSticker(StickerView sticker)
    {
        // `sending` blocks a second send while one is in progress. It is reset in the finally
        // block, even on failure.
        if (sending || currentChat is not { } id || !vm.CanSend || chat?.CanSend != true) return;
        var sentReply = reply;
        var owner = draftOwner;
        // If the sticker, chat, reply target or draft owner differs from the pending send, a new
        // identifier is made. Otherwise the old one is reused.
        if (pendingStickerId != sticker.Id || pendingStickerChat != id || pendingStickerReply != sentReply?.Id || pendingStickerOwner != owner)
        {
            pendingStickerSend = Guid.NewGuid();
            pendingStickerId = sticker.Id;
            pendingStickerChat = id;
            pendingStickerReply = sentReply?.Id;
            pendingStickerOwner = owner;
        }
        sending = true;
        try
        {
            var result = await api.Post<ChatMessage>($"api/chats/{id}/messages", new MessageInput(pendingStickerSend!.Value, "", sentReply?.Id, sticker.Id), lifetime.Token);
            pendingStickerSend = null;
            pendingStickerId = null;
            pendingStickerChat = null;
            pendingStickerReply = null;
            pendingStickerOwner = null;
            // If the user left the chat or the draft changed owner during the post, the reply and
            // the view are left alone.
            if (currentChat != id || draftOwner != owner) return;
            // The reply is cleared only if it is still the one this sticker answered.
            if (reply?.Id == sentReply?.Id) { reply = null; RefreshReply(); RememberDraft(); SaveDrafts(); }
            CloseEmoji();
            // In history mode the view jumps back to the newest page. Otherwise the one new
            // message is added to the page on screen.
            if (historyMode) await NavigateHistory(0);
            else
            {
                // The cursor is saved around `ApplyPage` so that adding this one-message page
                // keeps the current paging position.
                var stored = cursor;
                ApplyPage(new ChatPage(chat, [result], 0));
                cursor = stored;
            }
        }
        finally { sending = false; }
    }

    /// <summary>
    /// Replaces the composer's selection with the emoji, or inserts it at the caret when nothing is
    /// selected.
    /// </summary>
    private void InsertEmoji(string emoji)
    {
        if (!vm.CanSend || chat?.CanSend != true) { CloseEmoji(); return; }
        var start = Composer.SelectionStart;
        var length = Composer.SelectionLength;
        // Lengths are counted in UTF-16 units. For example, with 10 characters, 2 selected, a
        // 2-unit emoji and a limit of 10: 10 − 2 + 2 = 10, which is allowed. Text that would go
        // over the limit is dropped silently.
        if (Composer.MaxLength > 0 && Composer.Text.Length - length + emoji.Length > Composer.MaxLength) return;
        // The new text is written through `vm.Draft`. The caret is set only after focus, so it
        // lands right after the inserted emoji.
        vm.Draft = Composer.Text.Remove(start, length).Insert(start, emoji);
        CloseEmoji();
        Composer.Focus();
        Composer.CaretIndex = start + emoji.Length;
    }

    /// <summary>
    /// Cancels any sticker load still running, so a late response cannot fill the hidden grid.
    /// </summary>
    private void CloseEmoji()
    {
        CancelStickerLoad();
        EmojiPanel.Visibility = Visibility.Collapsed;
    }
    private void CloseEmoji_Click(object sender, RoutedEventArgs e) => CloseEmoji();

    /// <summary>
    /// Walks up from `target` until it reaches `parent`. Visual elements use the visual tree; other
    /// objects, which have no visual parent, use the logical tree. A null target, or reaching the
    /// root, gives false.
    /// </summary>
    private static bool IsWithin(DependencyObject? target, DependencyObject parent)
    {
        while (target is not null)
        {
            if (ReferenceEquals(target, parent)) return true;
            target = target is Visual ? VisualTreeHelper.GetParent(target) : LogicalTreeHelper.GetParent(target);
        }
        return false;
    }

    private void CopyMessage_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is MessageItem item) Clipboard.SetText(item.Text);
    }

    private async void FriendChat_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not PersonItem person) return;
        await DirectChat(person.Id, person.Name);
    }

    /// <summary>
    /// In preview mode a local summary is built with the friend's id as the chat id. Otherwise the
    /// server creates or returns the direct chat. Either way, the window then opens that chat.
    /// </summary>
    private async Task DirectChat(Guid friendId, string name)
    {
        await Run(async () =>
        {
            var chat = preview
                ? new ChatSummary(friendId, name, false, 0, "", 0, true)
                : await api.Post<ChatSummary>("api/chats/direct", new FriendInput(friendId));
            await NavigateToChat(chat.Id);
        });
    }

    private async void FriendCall_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is PersonItem person) await StartCallAsync(person.Id);
    }

    private async Task Dial(Guid user)
    {
        await Run(async () =>
        {
            // The state returned by the call start replaces `state` and is shown at once.
            state = await api.Post<StateView>($"api/calls/start?user={user}");
            RefreshState(state);
        });
    }

    /// <summary>
    /// Builds a new context menu on each click. The play item appears only when play is enabled.
    /// </summary>
    private void FriendMore_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not PersonItem person) return;
        var menu = new ContextMenu();
        AddOrganisationFriendActions(menu, person);
        var profile = new MenuItem { Header = UiText.Translate("Открыть профиль") };
        profile.Click += async (_, _) => await Run(() => OpenUserProfile(person.Id, person.Name));
        menu.Items.Add(profile);
        if (vm.PlayEnabled)
        {
            var play = new MenuItem { Header = UiText.Translate("Позвать играть") };
            play.Click += async (_, _) => await Run(() => InvitePlayFriends(person.Id));
            menu.Items.Add(play);
        }
        var note = new MenuItem { Header = UiText.Translate("Личная заметка") };
        note.Click += async (_, _) => await Run(() => EditFriendNote(person));
        menu.Items.Add(note);
        menu.Items.Add(new Separator());
        var delete = new MenuItem { Header = UiText.Translate("Удалить из друзей") };
        delete.Click += async (_, _) =>
        {
            RentaroDesign.AccentHex = settings.Accent;
            if (!ThemedDialog.Ask(this, UiText.Translate("Удалить друга?"), string.Format(CultureInfo.InvariantCulture, UiText.Translate("{0} будет удалён из списка друзей. Совместное прошлое сохранится."), person.Name), UiText.Translate("Удалить"))) return;
            await Run(async () =>
            {
                // In preview mode the friend is only removed from the local list.
                if (preview) { vm.Friends.Remove(person); return; }
                await api.Send("api/friends/remove", new FriendInput(person.Id), false);
                // After the removal the full state is fetched again, so friends and related views
                // update together.
                state = await api.Get<StateView>("api/state");
                RefreshState(state);
            });
        };
        menu.Items.Add(delete);
        // `sender` is cast to `Button`, so the menu opens anchored to the button that was clicked.
        menu.PlacementTarget = (Button)sender;
        menu.IsOpen = true;
    }

    private async void AddFriend_Click(object sender, RoutedEventArgs e) => await AddFriend();

    private async void AcceptFriend_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not PersonItem person) return;
        await RespondToFriend(person, true);
    }

    private async void RejectFriend_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not PersonItem person) return;
        await RespondToFriend(person, false);
    }

    private async void JoinLate_Click(object sender, RoutedEventArgs e)
    {
        // This uses a hard cast, unlike the other handlers, which use `as`.
        if (((FrameworkElement)sender).DataContext is not MissedItem item) return;
        if (preview) { vm.Missed.Remove(item); return; }
        await Run(async () =>
        {
            // 404, 409 and 403 mean the call can no longer be joined. The entry is removed with a
            // message instead of an error. Other failures reach `Run`.
            try { await api.Send($"api/missed/{item.CallId}/join?chat={item.ChatId}"); }
            catch (ServiceException exception) when (exception.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Conflict
                or System.Net.HttpStatusCode.Forbidden)
            {
                vm.Missed.Remove(item);
                AddError(UiText.Translate("Звонок уже завершён."));
                return;
            }
            await NavigateToChat(item.ChatId);
            // After joining, every missed entry for the same call and chat is removed. `ToArray`
            // takes a snapshot first, because removing items while enumerating the collection
            // would throw.
            foreach (var missed in vm.Missed.Where(missed => missed.ChatId == item.ChatId && missed.CallId == item.CallId).ToArray())
                vm.Missed.Remove(missed);
        });
    }

    private async void ClearMissed_Click(object sender, RoutedEventArgs e)
    {
        if (preview) { vm.Missed.Clear(); return; }
        await Run(() => api.Send("api/missed", null));
    }

    /// <summary>
    /// Gives a target only for a one-to-one chat that can send, and only while no call is active.
    /// The friend is found by matching `Username` to the chat title. If no friend matches, the
    /// result is null and the header button hides.
    /// </summary>
    private Person? HeaderCallTarget()
    {
        var active = chat;
        if (active is null || active.Group || !active.CanSend || state?.Call is not null) return null;
        return state?.Friends.FirstOrDefault(p => p.Username == chat!.Title);
    }

    private void RefreshHeaderCall()
    {
        HeaderCallButton.Visibility = HeaderCallTarget() is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void HeaderCall_Click(object sender, RoutedEventArgs e)
    {
        await Run(async () =>
        {
            var target = HeaderCallTarget();
            if (target is null) return;
            if (preview)
            {
                // In preview mode, a demonstration call is loaded instead of dialing.
                LoadPreview(true);
                return;
            }
            await StartCallAsync(target.Id);
        });
    }

    private void ToggleInspector_Click(object sender, RoutedEventArgs e)
    {
        if (!vm.HasCall) return;
        // Any width above zero counts as shown. Toggling switches between 0 and 180.
        var hide = InspectorColumn.Width.Value > 0;
        InspectorColumn.Width = hide ? new GridLength(0) : new GridLength(180);
        CallInspector.Visibility = hide ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Mute_Click(object sender, RoutedEventArgs e) => ToggleMute();

    /// <summary>
    /// Keeps the view model and the live voice session in step, then redraws the icons.
    /// </summary>
    private void ToggleMute()
    {
        vm.Muted = !vm.Muted;
        if (voice is not null) voice.Muted = vm.Muted;
        RefreshMuteIcons();
    }

    private void RefreshMuteIcons()
    {
        // In push-to-talk mode, input counts as suspended when there is no voice session, when the
        // session reports input suspended, or when the shortcut is not held.
        var audioInputSuspended = settings.VoiceMode == VoiceInputMode.PushToTalk &&
            (voice is null || voice.InputSuspended || !PushToTalk.Held(settings.PushToTalkShortcut));
        // The last drawn state is kept as a tuple. If nothing changed, the resource lookups and
        // brush building are skipped.
        var audioState = (vm.Muted, vm.Deafened, audioInputSuspended);
        if (renderedAudio == audioState) return;
        renderedAudio = audioState;
        // The microphone shows as off when it is muted or when push-to-talk input is suspended.
        var microphoneOff = vm.Muted || audioInputSuspended;
        var danger = (Brush)new BrushConverter().ConvertFromString(RentaroDesign.Hex("Danger.Subtle"))!;
        var micGeometry = (Geometry)FindResource(microphoneOff ? "IMicOff" : "IMic");
        CallMic.Data = ProfileMic.Data = micGeometry;
        CallMic.Stroke = ProfileMic.Stroke = (Brush)FindResource(microphoneOff ? "Danger" : "Text");
        ProfileMicButton.Background = microphoneOff ? danger : Brushes.Transparent;
        CallMicButton.Background = microphoneOff ? danger : (Brush)FindResource("Hover");
        // Muted takes priority in the tooltip. Next comes the normal "turn off" hint. The
        // push-to-talk hint appears only when the microphone is not muted but input is suspended.
        var micTooltip = vm.Muted
            ? UiText.Translate("Микрофон выключен · нажмите, чтобы включить")
            : !audioInputSuspended
                ? UiText.Translate("Выключить микрофон")
                : UiText.Translate("Удерживайте ") + MicrophoneShortcut.Describe(settings.PushToTalkShortcut, UiText.Translate) + UiText.Translate(", чтобы говорить");
        CallMicButton.ToolTip = ProfileMicButton.ToolTip = micTooltip;
        ProfileHeadphones.Data = CallHeadphones.Data = (Geometry)FindResource(vm.Deafened ? "IHeadphonesOff" : "IHeadphones");
        ProfileHeadphones.Stroke = CallHeadphones.Stroke = (Brush)FindResource(vm.Deafened ? "Danger" : "Text");
        ProfileDeafenButton.Background = vm.Deafened ? danger : Brushes.Transparent;
        CallDeafenButton.Background = vm.Deafened ? danger : (Brush)FindResource("Hover");
        var audioTooltip = vm.Deafened ? UiText.Translate("Звук собеседников выключен · нажмите, чтобы включить") : UiText.Translate("Выключить звук собеседников");
        CallDeafenButton.ToolTip = ProfileDeafenButton.ToolTip = audioTooltip;
    }

    private void Deafen_Click(object sender, RoutedEventArgs e)
    {
        vm.Deafened = !vm.Deafened;
        // Deafening sets the volume to 0. Undeafening restores `settings.Volume`, not the volume
        // used before deafening.
        voice?.SetVolume(vm.Deafened ? 0 : settings.Volume);
        RefreshMuteIcons();
    }

    private void RefreshChatNotification()
    {
        // The mute check takes the current time, so a time-limited mute shows as off once it has
        // run out.
        var muted = currentChat is { } id && ChatPreference(id).IsMuted(DateTimeOffset.UtcNow);
        ChatNotifyIcon.Data = (Geometry)FindResource(muted ? "IBellOff" : "IBell");
        ChatNotifyIcon.Stroke = (Brush)FindResource(muted ? "Danger" : "Muted");
        ChatNotifyButton.ToolTip = muted ? UiText.Translate("Уведомления приостановлены · Настроить") : UiText.Translate("Настроить уведомления переписки");
        ChatNotifyButton.IsEnabled = currentChat is not null;
    }

    /// <summary>
    /// Uses the server's preference for the chat when there is one. Otherwise it builds a default
    /// whose mute flag comes from `settings.MutedChats`, with the other values fixed in the
    /// constructor call.
    /// </summary>
    private ChatNotificationPreference ChatPreference(Guid id) =>
        state?.Preferences?.Notifications.FirstOrDefault(new ChatPreferenceMatch { id = id }.IsForChat) ??
        new ChatNotificationPreference(id, true, true, false, settings.MutedChats.Contains(id), 0);

    private async void ChatNotify_Click(object sender, RoutedEventArgs e)
    {
        await Run(async () =>
        {
            if (currentChat is not { } id) return;
            ChatNotificationPreference? updated;
            // The shade covers the window while the modal dialog is open and is always removed
            // afterwards.
            SetShade(true);
            try { updated = ThemedDialog.Notifications(this, chat?.Title ?? UiText.Translate("Переписка"), ChatPreference(id)); }
            finally { SetShade(false); }
            if (updated is null || preview) return;
            await api.Send($"api/chats/{id}/notifications", updated, false);
            // Once the server has stored the preference, the local entry in `MutedChats` is
            // dropped, so the fallback in `ChatPreference` no longer applies.
            settings.MutedChats.Remove(id);
            settings.Save();
            state = await api.Get<StateView>("api/state");
            RefreshState(state);
        });
    }

    private async void PendingCall_Click(object sender, RoutedEventArgs e)
    {
        var pending = state?.Call;
        // Only a pending call the user has not joined can reopen the alert. It opens in manual
        // mode.
        if (pending is null || pending.Joined) return;
        await Run(() => ShowIncoming(pending, true));
    }

    private async void LeaveCall_Click(object sender, RoutedEventArgs e)
    {
        if (preview) { vm.HasCall = false; vm.OutgoingCall = false; return; }
        if (state?.Call?.Id is Guid id) await Run(() => api.Send($"api/calls/leave?callId={id}", null, false));
    }

    private void RefreshCallInvitation()
    {
        // Inviting is always allowed in ordinary calls and when there is no call. In a play call,
        // only the lobby leader may invite.
        CallInviteButton.IsEnabled = state?.Call is not { Play: true } || playSnapshot?.Lobby?.Leader == state?.Me.Id;
    }

    private async void Invite_Click(object sender, RoutedEventArgs e)
    {
        await Run(async () =>
        {
            if (state?.Call is { Play: true })
            {
                await InvitePlayFriends(null);
                return;
            }
            // Without state, the dialog is built from the view model's friend list.
            var friends = state?.Friends ?? vm.Friends.Select(p => new Person(p.Id, p.Name, p.Online)).ToArray();
            // Ids of current members and invitees are passed to the dialog. Outside a call the
            // list is empty.
            var ids = state?.Call is null
                ? []
                : state.Call.Members.Concat(state.Call.Invited).Select(p => p.Id).ToArray();
            Guid selected; bool shareChatHistory;
            SetShade(true);
            // In preview mode, or when the dialog is cancelled, nothing is sent. `quietSince` is
            // updated either way when the dialog closes.
            try { var invite = ThemedDialog.InviteFriend(this, friends, ids); if (invite is null || preview) return; selected = invite.Value.Item1; shareChatHistory = invite.Value.Item2; }
            finally { SetShade(false); quietSince = DateTimeOffset.UtcNow; }
            await api.Send("api/calls/invite", new CallInput(selected, shareChatHistory), false);
        });
    }

    private void CancelIncomingInvitation()
    {
        // Cancelling the session also cancels the linked token inside `ShowIncoming`, which ends
        // its waits and runs its cleanup.
        incomingSession?.Cancel();
        incomingWindow?.Dismiss();
        observedInvitation = lastIncoming = null;
    }

    /// <summary>
    /// False once this invitation has been answered or has expired. A new id may ring. An id
    /// already observed may ring again only within 35 seconds of when it was first observed: seen
    /// at t = 0, it may ring at t = 34 s but not at t = 36 s.
    /// </summary>
    private bool InvitationCanRing(Guid id) =>
        answeredInvitation != id && expiredInvitation != id &&
        (observedInvitation != id || DateTimeOffset.UtcNow - invitationObservedAt < TimeSpan.FromSeconds(35));

    /// <summary>
    /// Called with the current call from state. A missing or already joined call closes any alert.
    /// </summary>
    private void UpdateIncomingInvitation(CallView? call)
    {
        if (call is null || call.Joined)
        {
            CancelIncomingInvitation();
            return;
        }
        // A new invitation id resets the answered and expired markers and restarts the 35-second
        // window.
        if (observedInvitation != call.Id)
        {
            observedInvitation = call.Id;
            expiredInvitation = answeredInvitation = null;
            invitationObservedAt = DateTimeOffset.UtcNow;
        }
        // An alert for a different call is closed before the new one is considered.
        if (incomingCallId is not null && incomingCallId != call.Id)
        {
            incomingSession?.Cancel();
            incomingWindow?.Dismiss();
        }
        if (incomingCallId == call.Id) incomingWindow?.UpdateCall(call);
        // `lastIncoming` stops repeated state refreshes from opening a second alert for the same
        // invitation.
        if (lastIncoming == call.Id) return;
        lastIncoming = call.Id;
        // `NotificationPolicy` decides from the settings and the local time whether the alert
        // opens on its own.
        if (NotificationPolicy.Incoming(settings, DateTime.Now)) _ = Run(() => ShowIncoming(call));
    }

    /// <summary>
    /// `manual` is true when the user reopens a pending call. In that case a session that is still
    /// open is only brought forward.
    /// </summary>
    private async Task ShowIncoming(CallView call, bool manual = false)
    {
        if (manual && (incomingSession is { Finished: false }))
        {
            incomingSession.Bring();
            return;
        }
        // The new session becomes the current one in the shared fields before any await, so a
        // later call can replace or cancel it.
        var session = new CallSession();
        incomingSession = session;
        incomingCallId = call.Id;
        var ringtone = incomingRingtone = new Ringtone(settings, new RingtoneState(!call.Joined, DateTime.Now, call.Invited.Length));
        // Prefers the newest call from state over the one passed in.
        call = state?.Call ?? call;
        // The call counts as a group when it is already joined or has more than one invitee. Only
        // then are invitee names shown.
        var incomingGroup = call.Joined || call.Invited.Length > 1;
        var prompt = IncomingCallText.Prompt(call.Title, incomingGroup ? call.Invited.Select(person => person.Username) : [], incomingGroup);
        // Cancels when this session is cancelled or when the window's lifetime ends.
        var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(session.Token, lifetime.Token);
        try
        {
            // Voice is muted while the alert is up. The finally block unmutes it on every path.
            voice?.Mute(settings.IncomingEffect);
            var activateOnAccept = settings.ActivateOnCallAccepted;
            // Stays `No` for joined calls, which skip the wait and are always accepted.
            DialogResult result = Rentaro.Wpf.DialogResult.No;
            var window = new CallAlertWindow(settings, IncomingCallText.CallType(call.Play), call.Title, prompt,
                incomingGroup ? call.Invited.Select(person => person.Username) : [], tokenSource.Token, cancelIcon: "IPhoneEnd")
            {
                AllowResponsesDuringAnimation = true,
                SecondaryText = UiText.Translate("Игра")
            };
            window.SetAlert(finalFrame: settings.Alarm == Rentaro.Desktop.AlarmAction.DisplayFinalAnimationFrame);
            incomingWindow = session.Window = window;
            if (manual)
            {
                window.Prepare();
                window.Bring();
            }
            else window.Show();
            if (!call.Joined)
            {
                quietSince = DateTime.UtcNow;
                result = await window.ResponseAsync;
            }
            window.BeginCancellation();
            // `Yes` maps to accept, `Second` to accept-play, and anything else, such as a closed
            // window, to reject.
            var response = call.Joined ? "accept" : result switch { Rentaro.Wpf.DialogResult.Yes => "accept", Rentaro.Wpf.DialogResult.Second => "accept-play", _ => "reject" };
            StateView? accepted = null;
            if (response is "accept" or "accept-play")
            {
                // Marking the invitation as answered stops `InvitationCanRing` from ringing for it
                // again.
                answeredInvitation = call.Id;
                var acceptState = await api.Post<StateView>($"api/calls/{response}?invitationAttempt={window.InvitationAttemptId}&callId={call.Id}", null, tokenSource.Token);
                // A manual late join in mute-microphone mode keeps the window open and leaves
                // `state` unchanged until the acceptance review runs. Every other accept applies
                // the new state and closes the window.
                if (manual && settings.LateCallMode == LateCallJoinMode.MuteMicrophone) accepted = acceptState;
                else { state = acceptState; await window.Dismiss(tokenSource.Token); }
                voice?.Unmute();
                if (activateOnAccept) Activate();
            }
            else
            {
                try
                {
                    // A cancellation that did not come from this method's token is ignored, and
                    // the window is still dismissed.
                    await api.Send($"api/calls/{response}?invitationAttempt={window.InvitationAttemptId}&callId={call.Id}", null, false, tokenSource.Token);
                }
                catch (OperationCanceledException) when (!tokenSource.IsCancellationRequested) { }
                // 408, 410 and 404 mean the invitation expired. This is recorded, not reported
                // as an error.
                catch (ServiceException ex) when (ex.StatusCode is System.Net.HttpStatusCode.RequestTimeout or System.Net.HttpStatusCode.Gone or System.Net.HttpStatusCode.NotFound)
                {
                    // Recording the expiry stops `InvitationCanRing` from ringing again for this
                    // call.
                    expiredInvitation = call.Id;
                }
                await window.Dismiss(tokenSource.Token);
                voice?.Unmute();
            }
            if (accepted is not null) await PresentAcceptanceReview(accepted, manual, tokenSource.Token);
        }
        catch (OperationCanceledException) when (tokenSource.IsCancellationRequested) { }
        catch (Exception ex) { AppDiagnostics.Record(ex); AddError(UiText.Translate("Не удалось обработать входящий звонок.")); }
        finally
        {
            // Runs on every path: the token source and ringtone are released, and the voice is
            // unmuted.
            tokenSource.Dispose();
            ringtone?.Dispose();
            if (ReferenceEquals(incomingRingtone, ringtone)) incomingRingtone = null;
            // The shared fields are cleared only if they still belong to this session. A newer
            // alert may already have replaced them.
            if (ReferenceEquals(incomingSession, session)) { incomingSession = null; incomingWindow = null; incomingCallId = null; }
            voice?.Unmute();
        }
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => ShowSettings();

    /// <summary>
    /// Returns the dialog's title and flag, or null when the dialog is cancelled. The shade is
    /// always removed, and `quietSince` is set when the dialog closes.
    /// </summary>
    private (string Title, bool Mature)? ShowInput(string title, string hint, string text = "", bool share = false)
    {
        SetShade(true);
        try { return ThemedDialog.Input(this, title, hint, text, share); }
        finally { SetShade(false); quietSince = DateTimeOffset.UtcNow; }
    }

    private void SetShade(bool value) => ModalShade.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
}
