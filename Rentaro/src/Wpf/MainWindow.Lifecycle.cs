/*
 * Runs the long-polling loop that keeps the window in step with the server. Each pass requests
 * state with the last seen version, updates call notices and voice, and hands chat summaries to a
 * channel writer. RefreshState rebuilds friends, missed calls, conversations and call members only
 * when the version changes. SyncVoiceCore, serialized by voiceGate, starts, keeps or stops the
 * voice transport to match the call and backs off after failures. StopVoiceCore expects the gate
 * to be held already, while StopVoice takes it itself.
 */
using Rentaro.Core;
using Rentaro.Desktop;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Rentaro.Wpf;

public partial class MainWindow {
    /// <summary>
    /// Loops until the token is cancelled, after a login is needed, or after an onboarding that is
    /// still unfinished; other failures are retried every five seconds.
    /// </summary>
    async Task PollState(System.Threading.Channels.ChannelWriter<ChatSummary[]> deliveries, CancellationToken ct) {
        // Starts at -1 so the first reply's version differs and RefreshState runs; it is reset to
        // -1 after onboarding for the same reason.
        var version = -1L;
        var friendOnline = new FriendOnlineTracker();
        // Holds the id of the call that was already joined before this pass, so the check at the
        // end of the pass opens a call's chat only when the joined call changes.
        Guid? joinedRoom = null;
        while (!ct.IsCancellationRequested)
            try {
                var next = await api.Get<StateView>("api/state?version=" + version, ct);
                if (ct.IsCancellationRequested) break;
                // When the server still wants a profile, the profile dialog is shown and state is
                // fetched again without a version. If onboarding is still needed, the login screen
                // is shown and the loop ends.
                if (next.NeedsOnboarding) {
                    friendOnline = new FriendOnlineTracker();
                    Restore();
                    await OpenProfile();
                    if ((await api.Get<StateView>("api/state", ct)).NeedsOnboarding) { ShowLogin(); LoginHint.Text = UiText.Translate("Чтобы продолжить, завершите создание профиля."); break; }
                    version = -1;
                    continue;
                }
                var before = state?.Call;
                joinedRoom = before?.Joined == true ? before.Id : null;
                state = next;
                NotifyFriendsOnline(friendOnline, next);
                // New members are reported only when the same call was joined in both snapshots.
                // For example, with A as me, before A,B and next A,B,C give "C".
                if (before?.Joined == true && next.Call?.Joined == true && before.Id == next.Call.Id) {
                    var arrived = next.Call.Members.Where(p => before.Members.All(old => old.Id != p.Id) && p.Id != next.Me.Id).Select(p => p.Username).ToArray();
                    if (arrived.Length > 0) ShowNotice(UiText.Translate("Участник присоединился"), string.Join(", ", arrived) + UiText.Translate(" присоединился к разговору."), false, false);
                }
                RefreshCallNotice(next.Call);
                // callPause stays cancelled while any call exists; once there is none, a cancelled
                // source is replaced so it can be cancelled again later.
                if (next.Call is not null) callPause.Cancel();
                else if (callPause.IsCancellationRequested) { callPause.Dispose(); callPause = new(); }
                await SyncVoice(next.Call, ct);
                // Cancels the incoming-call session when there is no unjoined call, or when the
                // tracked incoming id differs from the current call.
                if (next.Call is not { Joined: false } || incomingCallId is not null && incomingCallId != next.Call.Id) incomingSession?.Cancel();
                if (version != next.Version) { RefreshState(next); version = next.Version; }
                UpdatePlayVoiceStatus();
                UpdateIncomingInvitation(next.Call);
                vm.Status = CallStatus(next.Call, IsVoiceRecovering(voice?.Quality));
                // TryWrite does not wait, so this pass never blocks on the reader.
                deliveries.TryWrite(next.Chats ?? []);
                if (next.Call is { Joined: true } joined && joined.Id != joinedRoom && next.Chats?.FirstOrDefault(c => c.Id == joined.Id) is { } item) await OpenChat(item);
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; } catch (UnauthorizedAccessException) when (ct.IsCancellationRequested) { break; } catch (UnauthorizedAccessException) {
                SaveDrafts();
                // Drafts are saved before the token and account UI are cleared.
                session?.Cancel(); api.SetToken(null); settings.Token = null; ResetAccountUi();
                ShowLogin(); await StopVoice(); return;
            }
            catch (Exception ex) {
                // The online tracker is reset so friend presence is rebuilt after reconnecting. A
                // cancelled delay ends the loop.
                friendOnline = new FriendOnlineTracker(); AppDiagnostics.Record(ex); vm.Status = "Нет соединения. Подключаемся снова…";
                try { await Task.Delay(5000, ct); } catch (OperationCanceledException) { break; }
            }
    }

    void RefreshState(StateView next) {
        // The history button appears once the list holds 100 or more chats.
        ChatHistoryButton.Visibility = next.Chats?.Length >= 100 ? Visibility.Visible : Visibility.Collapsed;
        ArchivedNotesButton.Visibility = next.Preferences?.HasArchivedNotes == true ? Visibility.Visible : Visibility.Collapsed;
        ChatImagesCache.SetOwner(next.Me.Id);
        RefreshSupportState(next.SupportUnread, next.SupportRevision, next.SupportEnabled);
        RefreshCallNotice(next.Call);
        vm.PlayEnabled = next.PlayEnabled;
        if (!vm.PlayEnabled && vm.Section == "play") Navigate("chat");
        LoadDrafts(next.Me.Id);
        // Outgoing means joined alone while invitations are still pending.
        var outgoing = next.Call is { Joined: true, Members.Length: 1, Invited.Length: > 0 };
        var callState = next.Call is { Joined: false } && InvitationCanRing(next.Call.Id) ? "incoming" : outgoing ? "outgoing" : null;
        if (!preview) {
            // Connected needs at least two members. The first connected snapshot cues "connected",
            // and losing the call after that cues "ended"; otherwise only the ring state is set.
            var connected = next.Call is { Joined: true, Members.Length: >= 2 };
            if (connected && !hadConnectedCall) sounds.Cue("connected");
            else if (hadConnectedCall && next.Call is null) sounds.Cue("ended");
            else sounds.SetRing(callState);
            hadConnectedCall = connected;
        }
        ApplySectionLayout();
        if (next.Call is { Joined: false }) TopSearch.Visibility = PlayTopSearch.Visibility = Visibility.Collapsed;
        LoginScreen.Visibility = Visibility.Collapsed; vm.SignedIn = true;
        vm.Username = next.Me.Username; vm.OwnAvatarUrl = next.Me.AvatarUrl; vm.PresenceMode = next.Me.Presence; vm.GameStatus = next.Me.GameStatus;
        settings.ServerPresence = next.PresenceSettings;
        foreach (var item in vm.Messages) item.AvatarUrl = AvatarFor(item.SenderId);
        // Each friend's private note comes from preferences, and is empty when none matches.
        vm.Friends.Clear(); foreach (var person in next.Friends) vm.Friends.Add(new PersonItem(person, "") { PrivateNote = next.Preferences?.Notes.FirstOrDefault(n => n.FriendId == person.Id)?.Text ?? "" });
        SyncFriendRequests(next.Requests);
        RefreshFriendGameActions();
        var peopleById = next.Friends.ToDictionary(person => person.Id);
        vm.JoinableCalls.Clear();
        foreach (var value in next.JoinableCalls ?? [])
            vm.JoinableCalls.Add(new JoinableCallItem(value));
        vm.Missed.Clear();
        foreach (var item in next.Missed) {
            // The friend-list record is used when there is one; otherwise the caller data from the
            // missed-call entry itself. The call is joined from its own chat, else from the direct
            // chat with the caller.
            var callChat = next.Chats?.FirstOrDefault(c => c.CallId == item.Id) ?? next.Chats?.FirstOrDefault(c => c.UserId == item.From.Id);
            // Guid.Empty marks a missed call with no chat to join from.
            vm.Missed.Add(new MissedItem(peopleById.GetValueOrDefault(item.From.Id, item.From), item.At.ToLocalTime().ToString("dd.MM · HH:mm"), item.Id, callChat?.Id ?? Guid.Empty));
        }
        // seenMissed.Add is false for ids already seen, so each missed call notifies once. Calls
        // present before notificationBaseline is set are recorded without a notification.
        foreach (var item in next.Missed)
            if (seenMissed.Add(item.Id) && notificationBaseline && !preview && NotificationPolicy.Missed(settings, DateTime.Now)) ShowAppNotification(UiText.Translate("Пропущенный звонок"), settings.HideNotificationText ? UiText.Translate("В Rentaro есть пропущенный звонок") : item.From.Username + UiText.Translate(" звонил вам"), settings.HideNotificationText ? null : item.From.AvatarUrl, settings.HideNotificationText ? null : item.From.Username, () => Navigate("missed"), UiText.Translate("Посмотреть звонки"), UiText.Translate("ЗВОНКИ"));
        NotifyFriendRequests(next);
        notificationBaseline = true;
        PendingCallButton.Visibility = next.Call is { Joined: false } ? Visibility.Visible : Visibility.Collapsed;
        PendingCallButton.Content = next.Call is { Joined: false } ? UiText.Translate("Входящий · ") + next.Call.StartedBy.Username : null;
        RefreshChatNotification();
        var selected = currentChat;
        // loadingChat stops the clear and reselect from reaching Conversation_Changed and
        // reopening the chat.
        loadingChat = true; vm.Conversations.Clear();
        foreach (var item in next.Chats ?? Array.Empty<ChatSummary>()) {
            vm.Conversations.Add(new ConversationItem(item, next.Friends.Any(p => p.Username == item.Title && p.Online)) {
                AvatarUrl = next.Friends.FirstOrDefault(p => !item.Group && p.Username == item.Title)?.AvatarUrl,
                DraftText = item.CanSend && drafts.TryGetValue(item.Id, out var draft) ? draft.Text.Length > 0 ? draft.Text : UiText.Translate("Ответ на сообщение") : null
            });
            // The open chat's header and send permission follow the fresh summary.
            if (item.Id == currentChat) { chat = item; vm.Title = UiText.ChatTitle(item); vm.CanSend = item.CanSend; ReadOnlyHint.Visibility = item.CanSend ? Visibility.Collapsed : Visibility.Visible; }
        }
        ApplyOrganisationState(next.Me.Id);
        // Reselects by the id saved before the list was cleared.
        ConversationList.SelectedItem = vm.Conversations.FirstOrDefault(c => c.Id == selected);
        loadingChat = false; RefreshHeaderCall();
        if (currentChat is { } selectedChat && next.Chats?.FirstOrDefault(c => c.Id == selectedChat) is { } currentChatForReceipts) UpdateReceipts(currentChatForReceipts);
        RefreshCallInvitation();
        vm.HasCall = next.Call?.Joined == true; vm.OutgoingCall = next.Call is { Joined: true, Members.Length: 1, Invited.Length: > 0 };
        vm.OutgoingCallTargets = vm.OutgoingCall ? string.Join(", ", next.Call!.Invited.Select(p => p.Username)) : "";
        vm.OutgoingCallAvatar = vm.OutgoingCall ? next.Call!.Invited.FirstOrDefault()?.AvatarUrl : null;
        vm.Members.Clear();
        if (next.Call?.Joined == true) foreach (var person in next.Call.Members) vm.Members.Add(new PersonItem(person, "") { LocalMuted = settings.ParticipantVolumes.GetValueOrDefault(person.Id)?.Muted == true });
        // Closes the participant panel when that person is no longer in the call.
        if (participantId is { } selectedParticipant && !vm.Members.Any(p => p.Id == selectedParticipant)) CloseParticipant();
        vm.Changed(nameof(vm.FriendCount), nameof(vm.OnlineCount), nameof(vm.MemberCount), nameof(vm.MemberColumns), nameof(vm.MemberCardHeight));
        ObserveFeedbackCall(next.Call);
        RefreshGroupRejoin();
    }

    Task SyncVoice(CallView? call, CancellationToken ct) => SyncVoiceCore(call, ct, null);

    /// <summary>
    /// stillCurrent lets a caller abandon the work when it is superseded. It is checked after each
    /// await that could outlast it.
    /// </summary>
    async Task SyncVoiceCore(CallView? call, CancellationToken ct, Func<bool>? stillCurrent) {
        foreach (var window in OwnedWindows.OfType<SettingsWindow>()) window.SetCallActive(call?.Joined == true);
        // The gate keeps one start or stop running at a time, so two transports cannot be created
        // at once.
        await voiceGate.WaitAsync(ct);
        voiceStarting = true;
        try {
            if (stillCurrent?.Invoke() == false) return;
            if (call?.Joined != true) {
                await StopVoiceCore();
                reconnecting = false;
                reconnectSchedule.Reset();
                return;
            }
            // The same room with a healthy client needs no work.
            if (voiceRoom == call.Id && voice?.NeedsReconnect == false) {
                reconnecting = false;
                return;
            }
            // Returns quietly while the backoff from an earlier failure has not elapsed.
            if (!reconnectSchedule.Ready(Environment.TickCount64)) return;
            // A new call session applies the start-muted preference; a reconnect keeps
            // the current microphone state.
            var reconnect = voiceRoom == call.Id || reconnecting;
            if (!reconnect) {
                vm.Muted = vm.Muted || settings.StartMuted;
                RefreshMuteIcons();
            }
            reconnecting = reconnect;
            await StopVoiceCore();
            if (stillCurrent?.Invoke() == false) return;
            // The call's transport chooses between the LiveKit client and the built-in voice
            // client, each with its own grant.
            if (call.Transport == "livekit") {
                var grant = await api.Post<LiveKitGrant>("api/media/livekit", null, ct);
                ct.ThrowIfCancellationRequested();
                if (stillCurrent?.Invoke() == false) return;
                voice = new LiveKitVoiceClient(Path.Combine(AppContext.BaseDirectory, "livekit_ffi.dll"), grant.Url, grant.Token, settings, ct);
            } else {
                var grant = await api.Post<MediaGrant>("api/media", null, ct);
                ct.ThrowIfCancellationRequested();
                if (stillCurrent?.Invoke() == false) return;
                voice = new VoiceClient(grant, settings, ct);
            }
            // The local copy lets handlers refer to this instance; HandleVoiceError ignores events
            // from any client that has since been replaced.
            var transport = voice;
            voice.Muted = vm.Muted;
            voice.SetVolume(vm.Deafened ? 0f : settings.Volume);
            transport.Error += message => Dispatcher.BeginInvoke(() => HandleVoiceError(transport, message));
            transport.Speaking += id => { speakerTimes[id] = Environment.TickCount64; };
            await voice.Start();
            ct.ThrowIfCancellationRequested();
            // If the caller was superseded during Start, the new client is torn down instead of
            // kept.
            if (stillCurrent?.Invoke() == false) { await StopVoiceCore(); return; }
            voiceRoom = call.Id;
            reconnecting = false; reconnectSchedule.Reset();
            // Voice polling runs at 250 ms; StopVoiceCore puts it back to one second.
            timer.Interval = TimeSpan.FromMilliseconds(250);
            RefreshVoiceQuality(Environment.TickCount64, false);
        }
        catch (Exception ex) {
            // Any partly started client is stopped first. Cancellation is then rethrown, and so is
            // an authorization failure, which PollState turns into a sign-out.
            await StopVoiceCore();
            ct.ThrowIfCancellationRequested();
            if (stillCurrent?.Invoke() == false) return;
            AppDiagnostics.Record(ex);
            if (ex is UnauthorizedAccessException) throw;
            // Network, timeout and transient service errors schedule a retry, using the server's
            // RetryAfter when it gives one.
            if (ex is IOException or HttpRequestException or SocketException or OperationCanceledException or TimeoutException or ServiceException { IsTransient: true }) {
                reconnecting = true;
                reconnectSchedule.Failed(Environment.TickCount64, (ex as ServiceException)?.RetryAfter);
                vm.Status = VoiceRecoveryStatus;
            }
            else if (ex is ServiceException service) {
                // Other service errors wait 30 seconds and show a notice.
                reconnecting = false; reconnectSchedule.Failed(Environment.TickCount64, TimeSpan.FromSeconds(30));
                ShowNotice(UiText.Translate("Голосовая связь недоступна"), UiText.TranslateError(service.Message));
            }
            else {
                // Anything else is treated as a device failure, and the call is left. Errors while
                // leaving are ignored.
                reconnecting = false;
                vm.Status = "Не удалось открыть устройства звука. Проверьте подключение.";
                if (call?.Joined == true) try { await api.Send("api/calls/leave?callId=" + call.Id, null, false, ct); } catch (Exception) { }
            }
        } finally { voiceStarting = false; voiceGate.Release(); }
    }

    /// <summary>
    /// Takes the gate for callers outside SyncVoiceCore.
    /// </summary>
    async Task StopVoice() { await voiceGate.WaitAsync(); try { await StopVoiceCore(); } finally { voiceGate.Release(); } }

    async Task StopVoiceCore() {
        voiceRoom = null;
        // voice is cleared before the await, so code running during disposal sees no client.
        var old = voice; voice = null;
        if (old is not null) await old.DisposeAsync();
        speakerTimes.Clear();
        timer.Interval = TimeSpan.FromSeconds(1);
    }

    void HandleVoiceError(IVoiceTransport source, string message) {
        // Transport events can arrive after the poller replaces a recovering client.
        // Without this identity check, the previous client's late timeout can erase a
        // connection that has already started successfully.
        if (!ReferenceEquals(voice, source) || disposed) return;
        // Drops a recovery message once the transport no longer reports recovering.
        if (message == VoiceRecoveryStatus && !IsVoiceRecovering(source.Quality)) return;
        vm.Status = message;
    }

    /// <summary>
    /// Precedence is outgoing (when not recovering), then recovering, then whether a voice client
    /// exists.
    /// </summary>
    string CallStatus(CallView? call, bool recovering) => !recovering && call?.Joined == true && call.Members.Length == 1 && call.Invited.Length > 0
        ? OutgoingCallStatus
        : recovering ? VoiceRecoveryStatus
        : voice is null ? "На связи" : "Вы в разговоре";

    /// <summary>
    /// Programmatic selection changes are skipped through loadingChat; user picks open the chat
    /// through Run.
    /// </summary>
    async void Conversation_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { if (!loadingChat && ConversationList.SelectedItem is ConversationItem item) await Run(() => OpenChat(item.Chat)); }
}
