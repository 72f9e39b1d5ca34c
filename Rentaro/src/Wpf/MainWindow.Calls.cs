using System.Collections.Concurrent;
using ShapePath = System.Windows.Shapes.Path;

namespace Rentaro.Wpf;

public partial class MainWindow
{
    /// <summary>The statuses are kept untranslated in vm.Status; StatusChanged translates them for display.</summary>
    private const string VoiceRecoveryStatus = "Восстанавливаем голосовую связь…";
    private const string OutgoingCallStatus = "Вызываем собеседника…";

    private Guid? voiceRoom, incomingCallId, observedInvitation, expiredInvitation, answeredInvitation, lastIncoming, participantId, groupJoiningId;
    private DateTimeOffset invitationObservedAt;
    private CallSession? incomingSession;
    private CallAlertWindow? incomingWindow;
    private Ringtone? incomingRingtone;
    private bool reconnecting, voiceStarting, hadConnectedCall, recoveryRunning, joiningLate, loadingParticipant;
    private readonly SemaphoreSlim voiceGate = new(1, 1);
    private readonly ReconnectSchedule reconnectSchedule = new();
    /// <summary>Written from the voice client's receive thread, read by Tick.</summary>
    private readonly ConcurrentDictionary<Guid, long> speakerTimes = new();
    private long lastQualityTick, groupRejoinEpoch;
    private readonly Dictionary<Guid, string> groupRejoinErrors = [];
    private (bool, bool, bool)? renderedAudio;
    /// <summary>Created with the window's settings in the constructor.</summary>
    private readonly CallSounds sounds, notificationSounds;
    /// <summary>The joined call the last state showed; feedback is asked once it is over.</summary>
    private Guid? feedbackCall;
    private CancellationTokenSource? feedbackSession;

    private void AddError(string message) => ShowNotice(UiText.Translate("Не удалось выполнить действие"), message);

    /// <summary>
    /// A late join in the microphone-off mode: the call starts muted, and the accepted state is
    /// applied only while the invitation it answers is still the one this window shows (AcceptanceReview.StillCurrent);
    /// the call's chat then opens. The prompt closes either way.
    /// </summary>
    private async Task PresentAcceptanceReview(StateView accepted, bool manual, CancellationToken ct)
    {
        vm.Muted = true;
        if (voice is not null) voice.Muted = true;
        RefreshMuteIcons();
        var review = new AcceptanceReview { ct = ct, window = this, operation = incomingSession!, token = api.Token!, actor = accepted.Me.Id, call = accepted.Call };
        if (review.StillCurrent())
        {
            state = accepted;
            RefreshState(accepted);
            if (manual && accepted.Chats?.FirstOrDefault(review.IsCallChat) is { } callChat) await OpenChat(callChat);
        }
        ShowNotice(Text("Вы в разговоре", "Ви в розмові", "You are in the call"), Text("Микрофон выключен. Включите его, когда будете готовы.", "Мікрофон вимкнено. Увімкніть його, коли будете готові.", "Your microphone is off. Turn it on when you are ready."));
        if (incomingWindow is { } window) await window.Dismiss(ct);
    }

    /// <summary>
    /// Joinable group calls can be joined while no call runs and no other join is under way; the
    /// one being joined and the ones that failed say so. A chat with a missed call offers to join it.
    /// </summary>
    private void RefreshGroupRejoin()
    {
        var calls = state?.JoinableCalls ?? [];
        foreach (var item in vm.JoinableCalls)
        {
            item.CanJoin = !joiningLate && state?.Call is null && calls.Any(call => call.Id == item.Id && call.CanJoin);
            item.Status = groupJoiningId == item.Id ? Text("Подключаемся…", "Підключаємося…", "Joining…") : groupRejoinErrors.GetValueOrDefault(item.Id) ?? "";
        }
        foreach (var conversation in vm.Conversations)
        {
            var live = calls.FirstOrDefault(call => call.Id == conversation.Chat.CallId);
            conversation.HasActiveGroupCall = live is not null;
            conversation.ActiveCallHint = live is null ? "" : string.Join(", ", live.Members.Select(member => member.Username));
        }
        var missed = state?.Call is null && currentChat is { } open ? vm.Missed.FirstOrDefault(item => item.ChatId == open) : null;
        ActiveGroupCallCard.DataContext = missed;
        ActiveGroupCallCard.Visibility = missed is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Drops every join in progress on sign-out: the newer epoch keeps a running join from applying
    /// its result. A lifetime no join runs under any more is disposed here; a running join disposes
    /// its own.
    /// </summary>
    private void ResetGroupRejoin()
    {
        Interlocked.Increment(ref groupRejoinEpoch);
        var running = groupRejoinLifetime;
        groupRejoinLifetime = null;
        running?.Cancel();
        if (!joiningLate) running?.Dispose();
        joiningLate = false;
        groupJoiningId = null;
        groupRejoinErrors.Clear();
    }

    /// <summary>
    /// The play layout hides the sidebar's profile bar, so the rail's compact buttons carry its
    /// microphone and sound state.
    /// </summary>
    private void UpdatePlayVoiceStatus()
    {
        RefreshMuteIcons();
        var mic = (ShapePath)CompactMicButton.Content;
        mic.Data = ProfileMic.Data;
        mic.Stroke = ProfileMic.Stroke;
        CompactMicButton.Background = ProfileMicButton.Background;
        CompactMicButton.ToolTip = ProfileMicButton.ToolTip;
        var headphones = (ShapePath)CompactDeafenButton.Content;
        headphones.Data = ProfileHeadphones.Data;
        headphones.Stroke = ProfileHeadphones.Stroke;
        CompactDeafenButton.Background = ProfileDeafenButton.Background;
        CompactDeafenButton.ToolTip = ProfileDeafenButton.ToolTip;
    }

    /// <summary>
    /// Once the joined call the last state showed is over, the service's pending feedback is asked
    /// for, and the first prompt not answered in this session is shown.
    /// </summary>
    private void ObserveFeedbackCall(CallView? call)
    {
        var joined = call is { Joined: true } ? call.Id : (Guid?)null;
        var ended = feedbackCall is not null && feedbackCall != joined;
        feedbackCall = joined;
        if (ended && !preview && feedbackSession is null) _ = AskFeedback();
    }

    private async Task AskFeedback()
    {
        var stop = feedbackSession = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            var prompts = await api.GetPendingFeedback(stop.Token);
            if (stop.IsCancellationRequested || prompts.FirstOrDefault(LeaveCompletedFeedback) is not { } prompt) return;
            completedFeedback.Add(prompt.CallId);
            FeedbackSubmission answer;
            SetShade(true);
            try { answer = CallFeedbackDialog.Ask(this, prompt); }
            finally { SetShade(false); quietSince = DateTimeOffset.UtcNow; }
            if (!stop.IsCancellationRequested) await api.SubmitFeedback(prompt.CallId, answer, stop.Token);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception exception) { AppDiagnostics.Record(exception); }
        finally
        {
            if (feedbackSession == stop) feedbackSession = null;
            stop.Dispose();
        }
    }

    /// <summary>On sign-out and close: a running request stops and the next account starts afresh.</summary>
    private void ResetFeedback()
    {
        feedbackSession?.Cancel();
        feedbackSession = null;
        feedbackCall = null;
        completedFeedback.Clear();
    }
}
