/*
 * Handles the account side of the main window: the settings dialog, sign-in and sign-out, clearing
 * all per-account UI state, the global mute shortcut and window message hook, the periodic tick,
 * typing indicators, the notice card and the per-participant audio popup. ShowSettings runs a
 * modal dialog whose callbacks go through an AccountSessionApi scoped to that dialog, then pushes
 * only the changed audio settings to the live voice session. Logout cancels the live sessions and
 * revokes the token, then calls ResetAccountUi and ShowLogin in that order. Login stores the token
 * handed back by BrowserLogin, then restores the window and starts polling. Tick is called
 * repeatedly and limits its quality refresh and read marking to once per second. The statusNotice
 * field records which status currently owns the notice card, so that later status changes know
 * whether to replace or dismiss it.
 */
namespace Rentaro.Wpf;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using Rentaro.Core;
using Rentaro.Desktop;

public partial class MainWindow
{
        /// <summary>
        /// Opens settings modally, jumping to section when one is given. The old microphone options
        /// and volume are captured first, so that after the dialog closes only values that actually
        /// changed are pushed to the running voice session.
        /// </summary>
        private void ShowSettings(string section = null)
        {
                // The shade and settingsOpen are set before the try, so the finally block always
                // undoes them, even if building or showing the dialog throws.
                this.SetShade(true);
                this.settingsOpen = true;
                MicrophoneOptions oldMicrophone = MicrophoneOptions.From(this.settings);
                float oldVolume = this.settings.Volume;
                bool changedLanguage = false;
                try
                {
                        // The third argument is true while a call is shown or a voice object
                        // exists. LiveLevel reports the current microphone level, or 0 when there
                        // is no voice session.
                        SettingsWindow settingsWindow = new(this.settings, this.preview, this.vm.HasCall || this.voice is not null)
                        {
                                Owner = this,
                                LiveLevel = () => this.voice?.MicrophoneLevel ?? 0
                        };
                        settingsWindow.AppearanceChanged += () => InterfaceAppearance.Configure(this.settings);
                        if (section is not null)
                                settingsWindow.ShowSection(section);
                        // The token at opening time is kept so that a logout request from the
                        // dialog is ignored if the account has changed while the dialog was open.
                        string openingToken = this.api.Token;
                        // The account API is tied to the dialog's cancellation and disposed when
                        // this method leaves. SessionIsCurrent lets the dialog ask whether its
                        // session is still valid; in preview it always is.
                        using var account = new AccountSessionApi(
                                this.api,
                                settingsWindow.SessionCancellation);
                        settingsWindow.SessionIsCurrent = () => this.preview || account.IsCurrent;
                        if (!this.preview)
                        {
                                // While the dialog records a new key, the global shortcut is
                                // unregistered so the key press reaches the dialog. When recording
                                // ends, the saved shortcut is bound again.
                                settingsWindow.ShortcutRecordingChanged = recording =>
                                {
                                        if (recording)
                                                MicrophoneShortcut.Unregister(new WindowInteropHelper(this).Handle);
                                        else
                                                this.BindShortcut(
                                                        this.settings.MuteShortcut);
                                };
                                // A key that is both saved and already registered is accepted at
                                // once. Any other key is bound as a trial and the saved key is
                                // rebound right after, so validation never leaves the candidate
                                // active. Example: F8 saved and registered, user tries F9;
                                // BindShortcut(F9) returns true, BindShortcut(F8) restores F8, and
                                // true is returned.
                                settingsWindow.ValidateShortcut = key =>
                                {
                                        if (key == this.settings.MuteShortcut
                                                && key == this.registeredShortcut)
                                                return true;
                                        bool available = this.BindShortcut(key);
                                        this.BindShortcut(
                                                this.settings.MuteShortcut);
                                        return available;
                                };
                        }
                        // The presence is sent, and the session is checked to be still active,
                        // before the local setting changes. If either step throws,
                        // settings.ServerPresence keeps its old value. In preview only the local
                        // value is set.
                        settingsWindow.SavePresenceRequested = async input =>
                        {
                                if (!this.preview)
                                        await account.Send("api/profiles/presence", input);
                                if (!this.preview)
                                        account.EnsureActive();
                                this.settings.ServerPresence = input;
                        };
                        settingsWindow.RenameRequested += async () =>
                        {
                                await this.OpenProfile();
                        };
                        settingsWindow.LogoutRequested += async () =>
                        {
                                // Skips the logout when the token differs from the one in use at
                                // opening, so a dialog left over from an earlier account cannot
                                // sign out a newer one.
                                if (!this.preview && this.api.Token != openingToken)
                                        return;
                                await Logout();
                        };
                        // Blocks until the dialog closes; the steps below apply its effects
                        // afterwards.
                        settingsWindow.ShowDialog();
                        changedLanguage = settingsWindow.LanguageChanged;
                        this.ApplyGameDetectionSettings();
                        this.sounds.RefreshRing();
                        // A deafened user gets volume 0 even when the stored volume changed.
                        if (this.settings.Volume != oldVolume)
                                this.voice?.SetVolume(this.vm.Deafened ? 0 : this.settings.Volume);
                        // Microphone settings are reapplied only when the options snapshot differs
                        // from the one taken at opening.
                        if (MicrophoneOptions.From(this.settings) != oldMicrophone)
                                this.voice?.ApplyMicrophoneSettings();
                }
                finally
                {
                        // Runs whether or not the dialog threw. Outside preview it rebinds the
                        // saved mute shortcut, since recording or validation may have left another
                        // key registered.
                        this.settingsOpen = false;
                        this.renderedAudio = null;
                        this.RefreshMuteIcons();
                        this.SetShade(false);
                        if (!this.preview) this.BindShortcut(this.settings.MuteShortcut);
                        this.quietSince = DateTimeOffset.UtcNow;
                }
                // The restart is queued on the Dispatcher rather than awaited here, so it runs
                // after this method and its finally block have completed.
                if (changedLanguage && !this.preview)
                        this.Dispatcher.BeginInvoke(new Action(async () => await this.Exit(restart: true)));
        }

        /// <summary>
        /// Signs out. If SaveDrafts returns false, the whole logout is abandoned, and in preview it
        /// stops after saving drafts. Typing is stopped before the sessions are cancelled, because
        /// StopTyping sends its notice with the lifetime token.
        /// </summary>
        private async Task Logout()
        {
                if (!this.SaveDrafts()) return;
                if (this.preview) return;
                this.ResetGameDetectionSession();
                if (this.currentChat is { } chatId) await this.StopTyping(chatId);
                this.CancelIncomingInvitation();
                this.sounds.Stop();
                this.session?.Cancel();
                this.chatSession?.Cancel();
                this.loginSession?.Cancel();
                // Voice is stopped before the token is removed, while the API can still
                // authenticate.
                await this.StopVoice();
                // Any revocation failure is swallowed, so the local token is always cleared and
                // the login screen shown.
                if (this.api.Token is not null)
                        try { await api.RevokeLoginToken(api.Token); }
                        catch (Exception) { }
                this.api.SetToken(null);
                this.settings.Token = null;
                this.ResetAccountUi();
                ShowLogin();
        }

        /// <summary>
        /// Returns the window to a blank signed-out state so nothing from the previous account
        /// survives into the next sign-in. Sessions, sounds, notifications, the chat cursor and
        /// read markers, typing, history navigation, drafts and the view model collections are all
        /// cleared, and the support panel is removed and disposed.
        /// </summary>
        private void ResetAccountUi()
        {
                this.ResetGroupRejoin();
                this.CloseQuickSwitcher();
                this.ResetOrganisation();
                if (this.supportPanel is not null)
                {
                        // The support panel is detached from its parent panel before disposal,
                        // then the field is nulled so it can be rebuilt later.
                        if (this.supportPanel.Parent is System.Windows.Controls.Panel root) root.Children.Remove(this.supportPanel);
                        this.supportPanel.Dispose();
                        this.supportPanel = null;
                }
                this.previousSupportUnread = 0;
                this.previousSupportRevision = 0;
                this.supportLastError = null;
                if (!this.preview && this.supportNavHolder is not null) this.supportNavHolder.Visibility = Visibility.Collapsed;
                if (this.supportBadge is not null) this.supportBadge.Visibility = Visibility.Collapsed;
                // Only gallery windows owned by this window are closed. ToArray takes a snapshot
                // first, because closing windows changes the application's window collection.
                foreach (var imageWindow in System.Windows.Application.Current.Windows.OfType<ChatImageGallery>()
                        .Where(w => w.Owner == this).ToArray()) imageWindow.Close();
                ChatImagesCache.Clear();
                this.ClearImageDrafts();
                if (this.ownProfilePopup is not null) this.ownProfilePopup.IsOpen = false;
                this.HeaderCallButton.Visibility = Visibility.Collapsed;
                this.ResetFeedback();
                this.chatSession?.Cancel();
                this.chatSession?.Dispose();
                this.chatSession = null;
                this.loginSession?.Cancel();
                CancelIncomingInvitation();
                ResetGameDetectionSession();
                this.sounds.Stop();
                this.notificationSounds.Stop();
                this.DismissAppNotification();
                this.seenFriendRequests.Clear();
                this.state = null;
                this.chat = null;
                this.currentChat = null;
                this.cursor = 0;
                this.readThrough = 0;
                this.firstUnread = 0;
                // The message revision goes to -1 while the cursor and read markers go to 0;
                // historyGeneration is incremented rather than reset.
                this.messageRevision = -1;
                this.pendingMessage = null;
                this.pendingText = null;
                this.pendingReply = null;
                this.typingPeople = [];
                this.typingActive = false;
                this.nextTypingPulse = this.lastKeystroke = 0;
                TypingLabel.Text = "";
                this.messageFlash?.Cancel();
                this.messageFlash = null;
                this.flashedMessage = null;
                this.historyMode = false;
                this.historyNavigation = null;
                this.historyGeneration++;
                this.followLatest = true;
                this.scrollLatestQueued = false;
                this.notifications.Clear();
                this.seenMissed.Clear();
                this.notificationBaseline = false;
                this.lastIncoming = null;
                this.hadConnectedCall = false;
                this.speakerTimes.Clear();
                this.reconnecting = false;
                this.reconnectSchedule.Reset();
                PendingCallButton.Visibility = Visibility.Collapsed;
                PendingCallButton.Content = null;
                this.openMessageMenu?.SetCurrentValue(System.Windows.Controls.ContextMenu.IsOpenProperty,
                        false);
                CloseMessageSearch();
                MessageSearchHint.Text = "";
                CloseEmoji();
                CloseParticipant();
                // Both flags are raised around the bulk clearing and always lowered in the finally
                // block, even if a step throws.
                this.changingDraft = true;
                this.loadingChat = true;
                try
                {
                        this.draftTimer.Stop();
                        this.drafts.Clear();
                        this.draftOwner = null;
                        this.reply = null;
                        this.vm.Draft = "";
                        RefreshReply();
                        this.ConversationList.SelectedItem = null;
                        this.MessageList.SelectedItem = null;
                        this.vm.JoinableCalls.Clear();
                        this.vm.Messages.Clear();
                        this.vm.Conversations.Clear();
                        this.vm.Friends.Clear();
                        this.vm.Requests.Clear();
                        this.vm.Missed.Clear();
                        this.vm.Members.Clear();
                        this.vm.Title = UiText.Translate("Выберите переписку");
                        this.vm.Subtitle = "";
                        this.vm.CanSend = false;
                        this.vm.Search = "";
                        this.vm.FriendsSearch = "";
                        this.vm.OnlineOnly = false;
                        this.vm.OwnAvatarUrl = null;
                        this.vm.GameStatus = null;
                        this.vm.PresenceMode = "online";
                        this.vm.HasCall = false;
                        this.vm.OutgoingCall = false;
                        this.vm.OutgoingCallTargets = "";
                        this.vm.OutgoingCallAvatar = null;
                        this.vm.PlayEnabled = false;
                        this.settings.ServerPresence = null;
                        PlayScreen.ResetAccount();
                        this.playConversationsExpanded = false;
                        this.vm.Section = "chat";
                        this.EarlierMessages.Visibility = this.NewerMessages.Visibility =
                                ReadOnlyHint.Visibility = Visibility.Collapsed;
                        UpdateEmpty();
                        RefreshHistoryActions();
                        // Raises change notifications for the count and layout properties, since
                        // these are presumably derived from the collections just cleared.
                        this.vm.Changed(nameof(MainViewModel.FriendCount),
                                nameof(MainViewModel.OnlineCount),
                                nameof(MainViewModel.MemberCount),
                                nameof(MainViewModel.MemberColumns),
                                nameof(MainViewModel.MemberCardHeight));
                }
                finally
                {
                        this.loadingChat = false;
                        this.changingDraft = false;
                }
                // A snapshot of owned windows is taken because closing them changes OwnedWindows.
                // Profile and settings windows are told to end their session instead of being
                // closed; every other owned window is closed.
                foreach (Window window in this.OwnedWindows.Cast<Window>().ToArray())
                        if (window is ProfileWindow profile) profile.EndSession();
                        else if (window is SettingsWindow settings)
                                settings.EndSession();
                        else window.Close();
                this.SetShade(false);
        }

        /// <summary>
        /// Switches to the login screen. It collapses the navigation rail and conversation columns
        /// to zero width, hides the search boxes and sidebars, and shows a welcome text in the top
        /// context area.
        /// </summary>
        private void ShowLogin()
        {
                this.CancelIncomingInvitation();
                this.DismissNotice();
                this.vm.SignedIn = false;
                this.LoginScreen.Visibility = Visibility.Visible;
                // The username is replaced with a fixed display string while signed out.
                this.vm.Username = "Dranodex";
                this.vm.HasCall = false;
                this.vm.OutgoingCall = false;
                this.vm.Status = "";
                NavRailColumn.Width = new GridLength(
                        0);
                ConversationsColumn.Width = new GridLength(
                        0);
                ConversationsSidebar.Visibility = CompactProfilePanel.Visibility =
                        PlayConversationsButton.Visibility = Visibility.Collapsed;
                TopSearch.Visibility = PlayTopSearch.Visibility = Visibility.Collapsed;
                ContextDivider.Visibility = TopContext.Visibility = Visibility.Visible;
                TopContext.Text = UiText.Translate("Добро пожаловать");
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
		await Run(Login);
	}

        /// <summary>
        /// Cancels the current sign-in attempt; it does nothing when no attempt is running.
        /// </summary>
        private void CancelLogin_Click(object sender, RoutedEventArgs e) =>
                this.loginSession?.Cancel();

        /// <summary>
        /// When pending is true, the sign-in button is disabled, the waiting label and hint are
        /// shown, and the cancel button appears. When false, all of these return to the idle state.
        /// </summary>
        private void RenderLoginAttempt(bool pending)
        {
                this.SteamLogin.IsEnabled = !pending;
                this.SteamLogin.Content = ProfileVisuals.SteamLabel(
                        UiText.Translate(pending
                                ? "Ожидаем подтверждение…"
                                : "Войти через Steam"));
                this.LoginHint.Text = UiText.Translate(pending
                        ? "Завершите вход на сайте Steam в открывшемся браузере"
                        : "Вход откроется на сайте Steam в вашем браузере");
                this.CancelLogin.Visibility = pending
                        ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Signs in through the browser. In preview it only shows a notice. signingIn blocks a
        /// second attempt while one is running, and nothing happens once the window is disposed.
        /// </summary>
        private async Task Login()
        {
                if (this.preview)
                {
                        this.ShowNotice("Предпросмотр экрана входа",
                                UiText.Translate("В приложении откроется официальный сайт Steam для подтверждения входа."));
                        return;
                }
                if (signingIn || this.disposed) return;
                this.signingIn = true;
                RenderLoginAttempt(true);
                this.vm.Status = "";
                // The attempt is linked to the window lifetime and also cancels itself after five
                // minutes. It is stored in loginSession so the cancel button and Logout can stop
                // it.
                using var operation =
                        CancellationTokenSource.CreateLinkedTokenSource(
                                this.lifetime.Token);
                operation.CancelAfter(TimeSpan.FromMinutes(5));
                this.loginSession = operation;
                CancellationToken ct = operation.Token;
                bool authenticated = false;
                try
                {
                        // The launcher opens the sign-in URL with the shell's default handler. The
                        // callback receives the token once the browser flow finishes.
                        this.loginWork = BrowserLogin.SignIn(api, url =>
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }),
                                token =>
                                {
                                        // The token is rejected if the attempt was cancelled, the
                                        // window was disposed, or a newer attempt has replaced
                                        // loginSession, so a stale browser flow cannot sign in.
                                        ct.ThrowIfCancellationRequested();
                                        if (this.disposed || this.loginSession != operation)
                                                throw new OperationCanceledException(ct);
                                        // If storing the token throws, the previous protected
                                        // token is restored and saved on a best-effort basis, then
                                        // the error is rethrown.
                                        string previous = this.settings.ProtectedToken;
                                        try
                                        {
                                                this.settings.Token = token;
                                                api.SetToken(token);
                                                authenticated = true;
                                        }
                                        catch
                                        {
                                                this.settings.ProtectedToken = previous;
                                                try { this.settings.Save(); } catch { }
                                                throw;
                                        }
                                }, ct);
                        await this.loginWork;
                }
                catch (OperationCanceledException) when (!this.lifetime.IsCancellationRequested)
                {
                        this.vm.Status = "Вход не завершён. Вы можете повторить попытку.";
                }
                finally
                {
                        // loginSession is cleared only if it still refers to this attempt, so a
                        // newer attempt is not wiped out.
                        if (this.loginSession == operation) this.loginSession = null;
                        this.loginWork = null;
                        this.signingIn = false;
                        if (!this.disposed) RenderLoginAttempt(false);
                }
                // Continues only after a token was actually stored and the window is still alive.
                if (!authenticated || this.disposed || this.lifetime.IsCancellationRequested) return;
                Restore();
                try
                {
                        // Accounts that still need onboarding get the profile editor before
                        // polling starts. The finally block starts polling even if the state
                        // request or the profile step throws.
                        StateView signedInState = await api.Get<StateView>("api/state",
                                this.lifetime.Token);
                        if (signedInState.NeedsOnboarding) await this.OpenProfile();
                }
                finally
                {
                        if (!this.disposed && !this.lifetime.IsCancellationRequested)
                                StartPolling();
                }
        }

        /// <summary>
        /// Unregisters the current key and tries to register the new one. On success it records the
        /// new key and returns true. On failure it re-registers the previously recorded key, so a
        /// working shortcut is not lost. Example: F8 registered and F9 refused; F8 is registered
        /// again, registeredShortcut stays F8, and false is returned.
        /// </summary>
        private bool BindShortcut(Keys key)
        {
                nint handle = new WindowInteropHelper(this).Handle;
                MicrophoneShortcut.Unregister(handle);
                if (MicrophoneShortcut.Register(handle, key))
                {
                        this.registeredShortcut = key;
                        return true;
                }
                MicrophoneShortcut.Register(handle, this.registeredShortcut);
                return false;
        }

        /// <summary>
        /// Converts a screen point into window coordinates and hit-tests it. It returns true when
        /// the hit element lies within any of the three microphone buttons, as judged by IsWithin.
        /// </summary>
        private bool HitsMicrophoneButton(System.Drawing.Point screenPoint)
        {
                System.Windows.Point clientPoint = PointFromScreen(new System.Windows.Point(
                        screenPoint.X, screenPoint.Y));
                DependencyObject hit = this.InputHitTest(clientPoint) as DependencyObject;
                return IsWithin(hit, this.ProfileMicButton)
                        || IsWithin(hit, this.CompactMicButton)
                        || IsWithin(hit, this.CallMicButton);
        }

        /// <summary>
        /// Window message hook; it always returns 0 and reports handling through handled.
        /// </summary>
        private nint WindowMessage(nint window, int message, nint wParam, nint lParam, ref bool handled)
        {
                // For message 0x0024, MonitorBounds.Apply receives the minimum window size
                // converted from device-independent units to pixels and rounded up. Example:
                // MinWidth 801 at scale 1.25 gives 1001.25, rounded up to 1002.
                if (message == 0x0024)
                {
                        DpiScale dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
                        MonitorBounds.Apply(window, lParam, (int)Math.Ceiling(this.MinWidth * dpi.DpiScaleX),
                                (int)Math.Ceiling(this.MinHeight * dpi.DpiScaleY));
                        handled = true;
                }
                // Shortcut messages are acted on only when not updating and when no dialog is in
                // the way. That means there are no owned windows, or only a settings window that
                // is not recording a key and has no windows of its own.
                if (MicrophoneShortcut.Matches(window, message, wParam, lParam) && !updating
                        && (OwnedWindows.Count == 0
                                || (OwnedWindows.Count == 1
                                        && OwnedWindows[0] is SettingsWindow
                                                { RecordingShortcut: false, OwnedWindows.Count: 0 })))
                {
                        // Message 0x0312 always toggles mute. For any other matching message, the
                        // toggle is skipped when IsLocalToggleClick reports a local click
                        // involving the tray menu or a microphone button.
                        if (message == 0x0312 || !MicrophoneShortcut.IsLocalToggleClick(
                                window, this.tray.ContextMenuStrip,
                                this.HitsMicrophoneButton))
                                this.ToggleMute();
                        // Only 0x0312 is marked handled, so other matching messages continue to
                        // normal WPF processing.
                        handled = message == 0x0312;
                }
                return 0;
        }

        /// <summary>
        /// Runs on every timer tick.
        /// </summary>
        private void Tick()
        {
                if (this.vm.ShowPlay) this.UpdatePlayVoiceStatus();
                long now = Environment.TickCount64;
                // Voice recovery starts only when none is running, the user has joined a call, a
                // reconnect is needed, and the reconnect schedule allows it at this time. It runs
                // without being awaited.
                if (!this.preview && !this.recoveryRunning && this.state?.Call is { Joined: true } call
                        && (this.reconnecting || this.voice?.NeedsReconnect == true)
                        && this.reconnectSchedule.Ready(now))
                        _ = RecoverVoice(call);
                // The typing indicator is stopped after 3000 ms without a keystroke, or as soon as
                // the window loses focus or the chat view is hidden.
                if (!this.preview && this.typingActive && (now - this.lastKeystroke > 3000
                        || !IsActive || !this.vm.ShowChat)
                        && this.currentChat is { } activeChat)
                        _ = StopTyping(activeChat);
                RefreshTypingLabel();
                RefreshMuteIcons();
                if (settings.ServerPresence is { } saved)
                        this.vm.PresenceMode = PresencePolicy.Resolve(saved,
                                DateTimeOffset.UtcNow).Mode;
                // The incoming ring plays only for a call not yet joined, while signed in, and
                // when InvitationCanRing allows it for that call id; otherwise the ring is
                // cleared.
                if (this.state?.Call is { Joined: false } invited)
                        this.sounds.SetRing(vm.SignedIn && InvitationCanRing(invited.Id)
                                ? "incoming" : null);
                // A member counts as speaking for 450 ms after the time recorded for them.
                // Example: with a recorded time of 10000, now 10300 gives 300 and speaking; now
                // 10500 gives 500 and not speaking. This step is skipped while the window is
                // hidden or minimized.
                if (this.voice is not null && this.IsVisible
                        && this.WindowState != WindowState.Minimized)
                        foreach (PersonItem member in this.vm.Members)
                                member.IsSpeaking = speakerTimes.TryGetValue(member.Id, out long speakingUntil)
                                        && now - speakingUntil < 450;
                // Everything below runs at most once per 1000 ms.
                if (now - this.lastQualityTick < 1000) return;
                this.lastQualityTick = now;
                RefreshVoiceQuality(now, collectSample: true);
                MarkRead();
        }

        /// <summary>
        /// Resynchronises a joined call. recoveryRunning stops Tick from starting a second recovery
        /// while this one runs.
        /// </summary>
        private async Task RecoverVoice(Rentaro.Core.CallView call)
        {
                this.recoveryRunning = true;
                this.reconnecting = true;
                this.vm.Status = VoiceRecoveryStatus;
                // Uses the session token when there is a session, otherwise the window lifetime.
                // Cancellation is ignored; other failures are recorded and reported to the
                // reconnect schedule so it can delay the next attempt.
                try { await SyncVoice(call, this.session?.Token ?? this.lifetime.Token); }
                catch (OperationCanceledException) { }
                catch (Exception exception)
                {
                        AppDiagnostics.Record(exception);
                        this.reconnectSchedule.Failed(Environment.TickCount64);
                }
                finally
                {
                        this.recoveryRunning = false;
                        // The status is reset only if it still shows the recovery text and a voice
                        // session still exists, so a message set in the meantime is not
                        // overwritten.
                        if (this.voice is not null && this.vm.Status == VoiceRecoveryStatus)
                                this.vm.Status = CallStatus(this.state?.Call,
                                        IsVoiceRecovering(this.voice.Quality));
                }
        }

        /// <summary>
        /// Sends a typing pulse at most every 3000 ms, and never while a send is in progress.
        /// nextTypingPulse is set before sending, so a failed send also waits the full interval.
        /// Send errors are swallowed.
        /// </summary>
        private async Task SendTyping()
        {
                long now = Environment.TickCount64;
                if (this.preview || this.typingSending || now < this.nextTypingPulse
                        || this.currentChat is not { } id || !this.vm.CanSend) return;
                this.typingSending = true;
                this.nextTypingPulse = now + 3000;
                this.typingActive = true;
                try { await api.Send($"api/chats/{id}/typing", new TypingInput(true),
                        ct: this.chatSession?.Token ?? this.lifetime.Token); }
                catch (Exception) { }
                finally { this.typingSending = false; }
        }

        /// <summary>
        /// Clears the active flag and the pulse time so the next keystroke sends a pulse at once.
        /// It uses the lifetime token, so the stop notice is still sent after the chat session has
        /// been cancelled, as in Logout.
        /// </summary>
        private async Task StopTyping(Guid id)
        {
                if (this.preview || !this.typingActive) return;
                this.typingActive = false;
                this.nextTypingPulse = 0;
                try { await api.Send($"api/chats/{id}/typing", new TypingInput(false),
                        ct: lifetime.Token); }
                catch (Exception) { }
        }

        /// <summary>
        /// Polls the chat's typing list, passing the last version received, starting at -1. While
        /// the window is hidden or minimized it waits 3 s without sending a request. A reply with
        /// version 0 adds a 5 s pause. Any other error waits 10 s before retrying. The loop ends
        /// when ct is cancelled.
        /// </summary>
        private async Task PollTyping(Guid id, CancellationToken ct)
        {
                long version = -1;
                while (!ct.IsCancellationRequested)
                {
                        try
                        {
                                if (!this.IsVisible || this.WindowState == WindowState.Minimized)
                                {
                                        await Task.Delay(3000, ct);
                                        continue;
                                }
                                TypingView view = await this.api.Get<TypingView>(
                                        $"api/chats/{id}/typing?version={version}", ct);
                                if (ct.IsCancellationRequested) break;
                                version = view.Version;
                                this.typingPeople = view.People;
                                RefreshTypingLabel();
                                if (version == 0) await Task.Delay(5000, ct);
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                        catch (Exception)
                        {
                                try { await Task.Delay(10000, ct); }
                                catch (OperationCanceledException) { break; }
                        }
                }
        }

        /// <summary>
        /// Lists up to three people whose typing time has not expired: one name takes the singular
        /// suffix, two or three are joined with commas and take the plural suffix. Example: four
        /// active typists show only the first three.
        /// </summary>
        private void RefreshTypingLabel()
        {
                string[] names = this.typingPeople.Where(p => p.Until > DateTimeOffset.UtcNow)
                        .Select(p => p.Username).Take(3).ToArray();
                this.TypingLabel.Text = names.Length == 0 ? ""
                        : names.Length == 1 ? names[0] + UiText.Translate(" печатает…")
                        : string.Join(", ", names) + UiText.Translate(" печатают…");
        }

        /// <summary>
        /// Shows the notice card. statusNotice is cleared here, and callers that tie a notice to a
        /// status set it afterwards. The body is cut to 512 characters plus an ellipsis. The colour
        /// is the success colour first, the accent colour for persistent notices, and the warning
        /// colour otherwise.
        /// </summary>
        private void ShowNotice(string title, string message, bool persistent = false,
		bool success = false)
        {
		this.statusNotice = null;
                this.persistentNotice = persistent;
                this.noticeTimer.Stop();
                this.NoticeTitle.Text = title;
                this.NoticeBody.Text = message.Length <= 512
                        ? message : message[..512] + "…";
                var color = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter()
                        .ConvertFromString(success ? RentaroDesign.Hex("Status.Success")
                                : persistent ? RentaroDesign.Hex("Accent.Foreground")
                                : RentaroDesign.Hex("Status.Warning"));
                this.NoticeCard.BorderBrush = color;
                this.NoticeIcon.Stroke = color;
                this.NoticeIcon.Data = LucideIcons.Get(success ? "check" : "info");
                this.NoticeCard.Visibility = Visibility.Visible;
                UiMotion.Reveal(this.NoticeCard, 160);
                ResumeNoticeTimer();
        }

        /// <summary>
        /// Turns status changes into notices while signed in. A notice owned by a different status
        /// is dismissed first. Blank text and the two routine statuses show nothing.
        /// </summary>
        private void StatusChanged()
        {
                if (!this.vm.SignedIn) return;
                string status = this.vm.Status;
                if (this.statusNotice is not null && this.statusNotice != status) DismissNotice();
                if (string.IsNullOrWhiteSpace(status) || status is
                        "На связи" or "Вы в разговоре") return;
                bool connection = IsConnectionStatus(status);
		// A connection or outgoing-call status does not replace a visible, non-persistent notice
		// that is not tied to a status.
		if ((connection || status == OutgoingCallStatus)
				&& this.NoticeCard.Visibility == Visibility.Visible
				&& this.statusNotice is null && !this.persistentNotice) return;
                bool success = status == "Заявка отправлена";
                // Connection statuses are shown as persistent notices. Connection and
                // outgoing-call statuses are then recorded in statusNotice so later changes can
                // dismiss them.
                ShowNotice(connection ? UiText.Translate("Восстанавливаем связь") : success ? UiText.Translate("Готово") : "Dranodex",
                        UiText.Translate(status), connection, success);
                if (connection || status == OutgoingCallStatus) this.statusNotice = status;
        }

        /// <summary>
        /// Dismisses the outgoing-call notice once the call is not joined, does not have exactly
        /// one member, or has no invited people. Dismisses the recovery notice once the call is no
        /// longer joined.
        /// </summary>
        private void RefreshCallNotice(CallView? call)
        {
                if (this.statusNotice == OutgoingCallStatus && (call is not { Joined: true }
                        || call.Members?.Length != 1 || call.Invited?.Length is not > 0)
                        || this.statusNotice == VoiceRecoveryStatus && call?.Joined != true)
                        DismissNotice();
        }

        /// <summary>
        /// Two fixed reconnect messages plus the voice recovery message count as connection
        /// statuses.
        /// </summary>
        private static bool IsConnectionStatus(string message) => message is
                "Нет соединения. Подключаемся снова…" or "Переподключаемся к переписке…"
                || message == VoiceRecoveryStatus;

        /// <summary>
        /// Called when the notice timer runs out. If the status is still a connection status, the
        /// notice is shown again through StatusChanged.
        /// </summary>
        private void ExpireNotice()
        {
                DismissNotice();
                if (IsConnectionStatus(this.vm.Status)) StatusChanged();
        }

        /// <summary>
        /// The countdown runs only for a visible, non-persistent card that is not under the mouse,
        /// in a window that is visible and not minimized. Hovering therefore pauses it through
        /// Notice_Enter and Notice_Leave.
        /// </summary>
        private void ResumeNoticeTimer()
        {
                this.noticeTimer.Stop();
                if (this.NoticeCard.Visibility == Visibility.Visible && !this.persistentNotice
                        && !this.NoticeCard.IsMouseOver && this.IsVisible
                        && this.WindowState != WindowState.Minimized)
                        this.noticeTimer.Start();
        }
        /// <summary>
        /// Hides the card and clears both the persistent flag and status ownership, so the next
        /// status can show a fresh notice.
        /// </summary>
        private void DismissNotice()
        {
                this.noticeTimer.Stop();
                this.persistentNotice = false;
                this.statusNotice = null;
                this.NoticeCard.Visibility = Visibility.Collapsed;
        }
        private void DismissNotice_Click(object sender, RoutedEventArgs e) => DismissNotice();
        private void Notice_Enter(object sender, System.Windows.Input.MouseEventArgs e) =>
                this.noticeTimer.Stop();
        private void Notice_Leave(object sender, System.Windows.Input.MouseEventArgs e) =>
                ResumeNoticeTimer();

        /// <summary>
        /// Opens the participant popup for the person bound to the clicked element.
        /// </summary>
        private void Participant_Click(object sender, RoutedEventArgs e)
        {
                if (sender is FrameworkElement { DataContext: PersonItem person } anchor)
                        ShowParticipant(anchor, person.Id);
        }

        /// <summary>
        /// Works only during a call and for someone in the member list. Clicking your own entry
        /// shows a hint in the status instead of the popup.
        /// </summary>
        private void ShowParticipant(FrameworkElement anchor, Guid id)
        {
                if (!vm.HasCall
                        || vm.Members.FirstOrDefault(m => m.Id == id) is not { } member)
                        return;
                if (member.Id == state?.Me.Id)
                { this.vm.Status = "Ваш микрофон можно отключить кнопкой внизу"; return; }
                this.CloseParticipant();
                this.CloseEmoji();
                this.UpdatePanel.Visibility = Visibility.Collapsed;
                this.participantId = member.Id;
                // loadingParticipant is true while the controls are filled from stored audio
                // settings.
                this.loadingParticipant = true;
                // Without a stored entry the default is full volume and unmuted. The volume is
                // shown as a percentage clamped to 0 to 100; for example 0.75 becomes 75%.
                ParticipantAudio audio = this.settings.ParticipantVolumes.GetValueOrDefault(member.Id)
                        ?? new ParticipantAudio(1, false);
                ParticipantName.Text = member.Name;
                ParticipantVolume.Value = Math.Clamp(audio.Volume * 100, 0, 100);
                ParticipantMuted.IsChecked = audio.Muted;
                ParticipantPercent.Text = $"{ParticipantVolume.Value:0}%";
                this.loadingParticipant = false;
                ParticipantPanel.Visibility = Visibility.Visible;
                // The anchor's position is translated into AppRoot coordinates; if the anchor is
                // not inside AppRoot, the fixed point (8, 48) is used.
                System.Windows.Point anchorPoint = anchor.IsDescendantOf(
                                this.AppRoot)
                        ? anchor.TranslatePoint(new System.Windows.Point(),
                                this.AppRoot)
                        : new System.Windows.Point(8, 48);
                // The margin is reset before measuring so the measured height does not depend on
                // the previous position.
                this.ParticipantPanel.Margin = new Thickness(0);
                ParticipantPanel.Measure(new System.Windows.Size(ParticipantPanel.Width,
                        double.PositiveInfinity));
                double height = ParticipantPanel.DesiredSize.Height;
                // The popup is kept at least 8 px from both sides. It opens 6 px below the anchor
                // and flips above it if it would come within 8 px of the bottom. The top is then
                // clamped to at least 42. Example: AppRoot 600 high, popup 200, anchor at y 450
                // and 30 high; top 486 would end at 686, beyond 592, so top becomes 244, inside 42
                // to 392.
                double left = Math.Clamp(anchorPoint.X, 8,
                        Math.Max(8, this.AppRoot.ActualWidth - ParticipantPanel.Width - 8));
                double top = anchorPoint.Y + anchor.ActualHeight + 6;
                if (top + height > this.AppRoot.ActualHeight - 8)
                        top = anchorPoint.Y - height - 6;
                ParticipantPanel.Margin = new Thickness(left,
                        Math.Clamp(top, 42, Math.Max(42,
                                this.AppRoot.ActualHeight - height - 8)), 0, 0);
                ParticipantVolume.Focus();
        }

        /// <summary>
        /// Does nothing if the participant has left the member list. The popup is closed before the
        /// profile opens.
        /// </summary>
        private async void ParticipantProfile_Click(object sender, RoutedEventArgs e)
        {
                if (participantId is not { } id || vm.Members.FirstOrDefault(m => m.Id == id)
                        is not { } member) return;
                this.CloseParticipant();
		await OpenUserProfile(id, member.Name);
        }

        /// <summary>
        /// Updates the percentage label, with a null guard on the label, then stores the new audio
        /// setting.
        /// </summary>
        private void ParticipantVolume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
                if (this.ParticipantPercent is not null)
                        this.ParticipantPercent.Text = $"{e.NewValue:0}%";
                SetParticipantAudio();
        }

        /// <summary>
        /// Mute changes go through the same path as volume changes.
        /// </summary>
        private void ParticipantMuted_Click(object sender, RoutedEventArgs e) => SetParticipantAudio();
}
