/*
 * Drives the in-app update panel and the shutdown paths. RenderUpdate reflects an UpdateStatus on
 * the UI thread. The update buttons go through RequestUpdate, which secures drafts and any active
 * call before asking the updater to proceed. ApplyUpdate rechecks UpdatePolicy against
 * ReadActivity under voiceGate and, if allowed, hands the package to Velopack and closes the
 * window. Exit and DisposeResources tear down timers, sessions, sounds, the tray and the API
 * client.
 */
using Rentaro.Core;
using Rentaro.Desktop;
using Velopack;

namespace Rentaro.Wpf;

public partial class MainWindow
{
    private void RenderUpdate(UpdateStatus status)
    {
        // Calls from other threads are re-posted to the dispatcher, and nothing renders after
        // disposal.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => RenderUpdate(status)); return; }
        if (disposed) return;
        updateStatus = status;
        UpdateButton.Visibility = status.Phase == "idle" ? Visibility.Collapsed : Visibility.Visible;
        UpdateProgress.Value = status.Percent;
        // Any phase not listed, such as idle, falls to the available text. Idle also hides the
        // button and, below, collapses the panel, while other phases never open it.
        var text = status.Phase switch
        {
            "downloading" => UiText.Translate("Загрузка") + $" {status.Version} · {status.Percent}%",
            "ready" => string.Format(UiText.Translate("Версия {0} готова к установке"), status.Version),
            "paused" => UiText.Translate("Загрузка приостановлена на время звонка"),
            "error" => UiText.Translate("Не удалось загрузить обновление. Можно повторить."),
            _ => string.Format(UiText.Translate("Доступна версия {0}"), status.Version),
        };
        UpdateDescription.Text = text;
        UpdateButton.ToolTip = text;
        UpdateHint.Text = UiText.Translate(status.Phase == "ready" ? "Rentaro перезапустится. Ваши настройки сохранятся." : "При обрыве сети загрузка продолжится с сохранённого места.");
        InstallUpdate.Content = UiText.Translate(status.Phase == "ready" ? "Обновить и перезапустить" : status.Phase == "error" ? "Повторить загрузку" : "Обновить сейчас");
        // Install stays disabled while downloading and is enabled in every other phase.
        InstallUpdate.IsEnabled = status.Phase != "downloading";
        if (status.Phase == "idle") UpdatePanel.Visibility = Visibility.Collapsed;
    }

    private async void Update_Click(object sender, RoutedEventArgs? e)
    {
        // Opening this panel intentionally suspends the user's participant controls.
        CloseParticipant();
        UpdatePanel.Visibility = Visibility.Visible;
        await RequestUpdate();
    }

    private async void InstallUpdate_Click(object sender, RoutedEventArgs e) { await RequestUpdate(); }

    private void CloseUpdate_Click(object sender, RoutedEventArgs e) { UpdatePanel.Visibility = Visibility.Collapsed; }

    private async Task RequestUpdate()
    {
        // Nothing happens in preview or without an updater. Pending image drafts or a failed draft
        // save each stop the request with a hint before any call is touched.
        if (preview || updater is null) return;
        if (HasPendingImageDrafts)
        {
            UpdateHint.Text = UiText.Translate("Перед обновлением отправьте или уберите прикреплённые изображения из черновиков.");
            return;
        }
        if (!SaveDrafts())
        {
            UpdateHint.Text = UiText.Translate("Не удалось сохранить черновики. Освободите место и повторите обновление.");
            return;
        }
        // Captured before the dialog; if activity reports a call but state holds none, no leave
        // request is sent. A failed leave records the error and stops before the update is
        // requested.
        var activeCall = state?.Call?.Id;
        var activity = ReadActivity();
        if (activity.InCall || activity.HasInvitation)
        {
            if (!ThemedDialog.Confirm(this, UiText.Translate("Обновить Rentaro?"),
                UiText.Translate("Разговор завершится, затем Rentaro обновится и перезапустится."),
                UiText.Translate("Завершить и обновить"), UiText.Translate("Продолжить разговор")))
                return;
            UpdatePanel.Visibility = Visibility.Visible;
            try { if (activeCall is { } callId) await api.Send($"api/calls/leave?callId={callId}"); }
            catch (Exception ex) { AppDiagnostics.Record(ex); UpdateHint.Text = UiText.Translate("Не удалось завершить звонок. Повторите попытку."); return; }
        }
        updater.RequestUpdate();
        UpdateHint.Text = UiText.Translate(updateStatus.Phase == "ready" ? "Перезапускаем Rentaro…" : "Подготавливаем обновление…");
    }

    private UpdateActivity ReadActivity() => new(!IsVisible || WindowState == WindowState.Minimized,
        voice is not null || state?.Call?.Joined == true, state?.Call is { Joined: false }, signingIn,
        OwnedWindows.Count > 0 || incomingWindow?.IsVisible == true || PlayScreen.IsRoomFormOpen,
        exiting || updating, voiceStarting,
        actions > 0 || sending || draftTimer.IsEnabled || HasPendingImageDrafts, DateTimeOffset.UtcNow - quietSince);

    private async Task<bool> ApplyUpdate(UpdateManager manager, VelopackAsset asset)
    {
        // voiceGate is held for the whole check and apply, so other code waiting on it cannot
        // interleave. false means nothing was staged and the window stays open.
        await voiceGate.WaitAsync();
        try
        {
            if (!UpdatePolicy.CanApply(ReadActivity(), updater?.ManualRequested == true)) return false;
            if (!SaveDrafts()) return false;
            CloseParticipant();
            settings.Save();
            // Even a manually requested update waits for the same ready state. Velopack waits
            // for every Rentaro process to exit, then installs that staged package.
            manager.WaitExitThenApplyUpdates(asset, true, true,
                updater?.ManualRequested == true ? [] : ["--background"]);
            // Set before Close, along with cancelling the session and lifetime tokens, so
            // ReadActivity reports exiting from here on.
            updating = exiting = true;
            session?.Cancel();
            lifetime.Cancel();
            tray.Visible = false;
            Close();
            return true;
        }
        finally { voiceGate.Release(); }
    }

    private async Task Exit(bool restart = false)
    {
        // A failed draft save aborts the exit entirely, while a failed call leave below is only
        // recorded and shutdown continues.
        if (!SaveDrafts()) return;
        exiting = true;
        if (currentChat is { } chat) await StopTyping(chat);
        CancelIncomingInvitation();
        sounds.Stop();
        session?.Cancel();
        chatSession?.Cancel();
        loginSession?.Cancel();
        if (state?.Call is { } call)
        {
            try { await api.Send($"api/calls/leave?callId={call.Id}"); }
            catch (Exception ex) { AppDiagnostics.Record(ex); }
        }
        await StopVoice();
        settings.Save();
        lifetime.Cancel();
        tray.Visible = false;
        if (restart) Program.RequestRestart();
        Close();
    }

    private void DisposeResources()
    {
        if (ownProfilePopup is not null) ownProfilePopup.IsOpen = false;
        HeaderCallButton.Visibility = Visibility.Collapsed;
        ResetFeedback();
        runningGames?.Dispose();
        // The steps before the disposed check run on every call; everything after it runs once.
        if (disposed) return; ChatImagesCache.Dispose(); DismissAppNotification(); SaveDrafts(); draftTimer.Stop(); disposed = true; noticeTimer.Stop(); timer.Stop(); lifetime.Cancel(); session?.Cancel(); chatSession?.Cancel(); loginSession?.Cancel();
        callPause.Cancel();
        CancelIncomingInvitation();
        sounds.Dispose(); notificationSounds.Dispose();
        MicrophoneShortcut.Unregister(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        hwnd?.RemoveHook(WindowMessage);
        updater?.Dispose(); tray.ContextMenuStrip?.Dispose(); tray.Visible = false; tray.Dispose();
        var pending = loginWork;
        // If login work is still running, the API client is disposed only after it finishes,
        // otherwise right away.
        if (pending is not null && !pending.IsCompleted) _ = DisposeLoginApi(pending); else api.Dispose();
        session?.Dispose();
        chatSession?.Dispose();
        callPause.Dispose();
        lifetime.Dispose();
    }

    private async Task DisposeLoginApi(Task pending)
    {
        // Failures of the login work are swallowed because only its completion matters here; the
        // API is disposed in every case.
        try { await pending.ConfigureAwait(false); }
        catch (Exception) { }
        finally { api.Dispose(); }
    }
}
