/*
 * Manages two features of the main window: one-at-a-time in-app notification popups, and the
 * network-quality panel for an active call. ShowAppNotification replaces any open popup. It wraps
 * the click action so the action runs only if the session token and user captured at creation
 * still pass Operational. The friend-online, friend-request and error paths all feed it.
 * RefreshVoiceQuality updates the quality label and colour, and when asked to collect it calls
 * ObserveNetwork. ObserveNetwork keeps a short sample history for the panel and an optional batch
 * for diagnostics sharing. The panel opens beside its button and closes on an outside click,
 * Escape, deactivation or the button hiding.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Interop;
using Rentaro.Core;
using Rentaro.LiveKit;
using ChatMessage = Rentaro.Core.ChatMessage;
using Point = System.Windows.Point;
using DragDropEffects = System.Windows.DragDropEffects;
using DataObject = System.Windows.DataObject;
using Clipboard = System.Windows.Clipboard;

namespace Rentaro.Wpf;

public partial class MainWindow : Window
{
    private AppNotificationWindow? appNotification;

    internal void ShowAppNotification(string title, string message, string? avatarUrl = null, string? initial = null, Action? activate = null, string? actionLabel = null, string? context = null, bool clickableCard = false)
    {
        // Nothing is shown while the window is disposed, exiting or updating.
        if (disposed || exiting || updating) return;
        DismissAppNotification();
        // Token and user are captured now, so a click that arrives after logout or an account
        // switch does not restore the window or run the action.
        var token = api.Token;
        var actor = state?.Me.Id;
        var popup = new AppNotificationWindow(this, title, message, avatarUrl, initial,
            activate == null ? null : () => { if (Operational(token, actor)) { Restore(); activate(); } },
            actionLabel ?? UiText.Translate("Открыть"), context ?? UiText.Translate("УВЕДОМЛЕНИЕ"), clickableCard);
        appNotification = popup;
        // The field is cleared only if it still points at this popup, so a late Closed event from
        // a replaced popup cannot erase the newer one.
        popup.Closed += (_, _) => { if (appNotification == popup) appNotification = null; };
        popup.Show();
    }

    private void DismissAppNotification()
    {
        var popup = appNotification;
        // The field is cleared before Dismiss, so the Closed handler sees a different popup and
        // leaves the field alone.
        appNotification = null;
        popup?.Dismiss();
    }

    /// <summary>
    /// Ids of friend requests already processed, whether or not they produced a notification.
    /// </summary>
    private readonly HashSet<Guid> seenFriendRequests = new();

    internal void NotifyFriendsOnline(FriendOnlineTracker tracker, StateView next)
    {
        // At this point the value means "suppressed": with presence settings, it is true when the
        // resolved mode is "dnd"; otherwise the quiet check decides.
        var deliver = next.PresenceSettings is { } presence ? PresencePolicy.Resolve(presence, DateTimeOffset.UtcNow).Mode == "dnd" : NotificationPolicy.Quiet(settings, DateTime.Now);
        deliver = !preview && settings.NotifyFriendsOnline && !deliver;
        // The tracker is called even when delivery is off, so it keeps observing; a null result
        // means there is nothing to announce.
        var names = tracker.Observe(next, Environment.TickCount64, deliver);
        if (names is null) return;
        var single = names.Count == 1 ? names[0] : null;
        var visible = settings.HideNotificationText ? null : single?.Username;
        var title = visible ?? UiText.Translate("Друзья в сети");
        // With one friend and text shown, the title is the username and the text is "now online".
        // If text is hidden, the title is generic and the text says "your friend". With three
        // friends, the count 3 goes into the format.
        var text = visible is not null ? UiText.Translate("Сейчас в сети") : single is not null ? UiText.Translate("Ваш друг теперь в сети.") : string.Format(UiText.Translate("Друзей появилось в сети: {0}"), names.Count);
        ShowAppNotification(title, text, null, visible, () => OpenFriendOnline(single), single is not null ? UiText.Translate("Открыть переписку") : UiText.Translate("Показать друзей в сети"), UiText.Translate("ДРУЗЬЯ"), true);
    }

    private void NotifyFriendRequests(StateView next)
    {
        foreach (var request in next.Requests)
        {
            // Add runs first in the condition, so requests seen before the baseline, in preview or
            // during quiet time are recorded and never notified later.
            if (!seenFriendRequests.Add(request.Id) || !notificationBaseline || preview || !settings.NotifyMessages || NotificationPolicy.Quiet(settings, DateTime.Now)) continue;
            var hidden = settings.HideNotificationText;
            ShowAppNotification(hidden ? UiText.Translate("Новая заявка в друзья") : request.From.Username, hidden ? UiText.Translate("В Rentaro вас ждёт новая заявка в друзья.") : UiText.Translate("Хочет добавить вас в друзья"), hidden ? null : request.From.AvatarUrl, hidden ? null : request.From.Username, () => { vm.FriendFilter = FriendsFilter.Requests; Navigate("friends"); }, UiText.Translate("Посмотреть заявку"), UiText.Translate("ДРУЗЬЯ"));
        }
    }

    internal void ShowUnexpectedError(string message)
    {
        // While the window is on screen, the error appears as an in-window notice. Otherwise a
        // popup is used, and its empty action still restores the window through the wrapper.
        if (IsVisible && WindowState != WindowState.Minimized)
        {
            ShowNotice(UiText.Translate("Не удалось выполнить действие"), message, false, false);
            return;
        }
        ShowAppNotification(UiText.Translate("Не удалось выполнить действие"), message, activate: () => { }, actionLabel: UiText.Translate("Открыть Rentaro"));
    }

    /// <summary>
    /// Recent samples shown in the panel; ObserveNetwork keeps at most 16, none older than 60
    /// seconds.
    /// </summary>
    private readonly List<VoiceNetworkSample> networkHistory = new();

    /// <summary>
    /// Samples gathered for sharing, capped at 60 per batch.
    /// </summary>
    private readonly List<VoiceNetworkSample> sharedSamples = new();

    /// <summary>
    /// Call and user the history belongs to; when either changes, the history is reset.
    /// </summary>
    private Guid? networkCall;

    private Guid? networkOwner;

    /// <summary>
    /// Tick of the last accepted sample; later samples with an equal or older tick are ignored.
    /// </summary>
    private long lastNetworkSample;

    /// <summary>
    /// Tick at which the first sample of the current shared batch arrived.
    /// </summary>
    private long batchStarted;

    private CancellationTokenSource? uploadingNetwork;

    private void InitializeCallNetwork()
    {
        var name = UiText.Translate("Качество связи");
        NetworkButton.ToolTip = name;
        AutomationProperties.SetName(NetworkButton, name);
        // Explicit closes (close request, Escape, the button) return focus to the button;
        // incidental closes do not.
        NetworkDetails.CloseRequested += () => HideCallNetwork(true);
        NetworkDetails.SharingChanged += ChangeNetworkSharing;
        NetworkButton.IsVisibleChanged += (_, _) =>
        {
            if (!NetworkButton.IsVisible) HideCallNetwork(false);
        };
        AppRoot.PreviewMouseDown += (_, e) =>
        {
            if (NetworkDetails.IsVisible && !IsWithin(e.OriginalSource as DependencyObject, NetworkDetails) &&
                !IsWithin(e.OriginalSource as DependencyObject, NetworkButton)) HideCallNetwork(false);
        };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && NetworkDetails.IsVisible)
            {
                HideCallNetwork(true);
                e.Handled = true;
            }
        };
        SizeChanged += (_, _) => { if (NetworkDetails.IsVisible) PositionNetworkPanel(); };
        // Layout changes of the button reposition the open panel, which is why
        // PositionNetworkPanel only assigns Margin when it differs.
        NetworkButton.LayoutUpdated += (_, _) => { if (NetworkDetails.IsVisible) PositionNetworkPanel(); };
        Deactivated += (_, _) => HideCallNetwork(false);
    }

    private void NetworkButton_Click(object sender, RoutedEventArgs e)
    {
        if (NetworkDetails.IsVisible)
        {
            HideCallNetwork(true);
            return;
        }
        if (!vm.HasCall) return;
        NetworkDetails.Visibility = Visibility.Visible;
        RefreshVoiceQuality(Environment.TickCount64);
        PositionNetworkPanel();
        NetworkDetails.Focus();
    }

    /// <summary>
    /// Example: root height 600, button at Y 500 with height 32. Then top is 538, space below is 54
    /// and space above is 446. A 300-high body does not fit below, so the panel flips: max height
    /// 446, top 194.
    /// </summary>
    private void PositionNetworkPanel()
    {
        var panel = NetworkDetails;
        var anchor = NetworkButton.TranslatePoint(default, AppRoot);
        // Left is clamped to keep an 8-pixel gap from both root edges; Math.Max stops the upper
        // bound dropping below 8 when the root is narrow.
        var left = Math.Clamp(anchor.X, 8, Math.Max(8, AppRoot.ActualWidth - panel.Width - 8));
        var top = anchor.Y + NetworkButton.ActualHeight + 6;
        var below = Math.Max(1, AppRoot.ActualHeight - 8 - top);
        // Space above leaves a 48-pixel reserve at the top of the root.
        var above = Math.Max(1, anchor.Y - 6 - 48);
        panel.FitAvailableHeight(Math.Max(below, above));
        var padding = panel.Frame.Padding.Top * 2 + 2;
        panel.PanelBody.Measure(new System.Windows.Size(panel.Width - padding, double.PositiveInfinity));
        var height = panel.PanelBody.DesiredSize.Height + padding;
        var maxHeight = below;
        if (below < height && above > below)
        {
            maxHeight = above;
            top = anchor.Y - 6 - Math.Min(height, above);
        }
        panel.MaxHeight = Math.Floor(maxHeight);
        var margin = new Thickness(Math.Round(left), Math.Round(top), 0, 0);
        // Setting Margin triggers layout, which fires LayoutUpdated and calls back here; skipping
        // equal values stops that cycle.
        if (panel.Margin != margin) panel.Margin = margin;
    }

    private void HideCallNetwork(bool focus)
    {
        if (NetworkDetails.Visibility == Visibility.Collapsed) return;
        NetworkDetails.Visibility = Visibility.Collapsed;
        if (focus && NetworkButton.IsVisible) NetworkButton.Focus();
    }

    private void ObserveNetwork(long now, ConnectionQuality? quality, bool recovering)
    {
        var call = state?.Call is { Joined: true } active ? active.Id : (Guid?)null;
        if (networkCall != call || networkOwner != state?.Me.Id)
        {
            // The pending summary is flushed before the history is cleared, while the fields still
            // name the previous call and user.
            FlushNetworkSummary();
            networkHistory.Clear();
            lastNetworkSample = 0;
            networkCall = call;
            networkOwner = state?.Me.Id;
            if (call is null) HideCallNetwork(false);
        }
        if (call is null) return;
        VoiceNetworkSample? sample = null;
        // LiveKit clients supply their own sample. Other clients get a synthetic one from the
        // round-trip time at most every 5000 ms, and only when not recovering.
        if (voiceRoom == call && !recovering && voice is LiveKitVoiceClient livekit) sample = livekit.LatestSample;
        else if (voiceRoom == call && !recovering && quality is not null && now - lastNetworkSample >= 5000)
            sample = new VoiceNetworkSample(now, quality.RoundTripMs, null, null, null, null);
        if (sample is null || sample.Tick <= lastNetworkSample) return;
        lastNetworkSample = sample.Tick;
        // Samples older than 60000 ms are pruned first; then the oldest is dropped if 16 remain.
        networkHistory.RemoveAll(point => now - point.Tick > 60000);
        if (networkHistory.Count >= 16) networkHistory.RemoveAt(0);
        networkHistory.Add(sample);
        if (!settings.ShareNetworkDiagnostics) return;
        if (sharedSamples.Count == 0) batchStarted = now;
        if (sharedSamples.Count < 60) sharedSamples.Add(sample);
        // A batch is flushed once 60 seconds have passed since its first sample; samples past the
        // cap of 60 are simply not added.
        if (now - batchStarted >= 60000) FlushNetworkSummary();
    }

    private bool IsVoiceRecovering(ConnectionQuality? quality) =>
        reconnecting || quality?.State == ConnectionQualityState.Reconnecting || voice?.NeedsReconnect == true;

    private void RefreshVoiceQuality(long now, bool collectSample = false)
    {
        var quality = voice?.Quality;
        var recovering = IsVoiceRecovering(quality);
        if (collectSample && !preview) ObserveNetwork(now, quality, recovering);
        var label = UiText.Translate(recovering ? "Восстанавливаем связь…" : quality?.Label ?? "Проверяем связь…");
        // Three bars map to success, two to warning, and any other count to danger; a missing or
        // disconnected quality is muted.
        var color = recovering ? "Status.Warning" :
            quality is null || quality.State == ConnectionQualityState.Disconnected ? "Text.Muted" :
            quality.Bars switch { 3 => "Status.Success", 2 => "Status.Warning", _ => "Status.Danger" };
        // In preview, the view model keeps its values until a real quality or a recovery exists.
        if (!preview || quality is not null || recovering)
        {
            // A round trip of 42.6 ms renders as the label followed by "· 43 мс"; during recovery
            // only the label is shown.
            vm.Quality = recovering ? label : quality?.RoundTripMs is { } delay ? $"{label} · {delay:0} {UiText.Translate("мс")}" : label;
            vm.QualityColor = RentaroDesign.Hex(color);
        }
        if (NetworkDetails.IsVisible) NetworkDetails.Present(networkHistory, now, label, color, settings.ShareNetworkDiagnostics);
        // When quality returns for the joined call in the current voice room, a status still
        // showing recovery text is replaced by the normal call status.
        if (!recovering && quality is not null && state?.Call is { Joined: true } joined && voiceRoom == joined.Id && vm.Status == VoiceRecoveryStatus)
            vm.Status = CallStatus(joined, false);
    }

    private void ChangeNetworkSharing(bool enabled)
    {
        // The pending batch is discarded and any in-flight upload cancelled before the setting
        // changes, so samples from the old mode are not sent.
        sharedSamples.Clear();
        uploadingNetwork?.Cancel();
        settings.ShareNetworkDiagnostics = enabled;
        if (!preview) settings.Save();
    }
}
