namespace Rentaro.Wpf;

/// <summary>
/// The play screen's state: the rooms feed and its heartbeat, the play actions' bookkeeping, the
/// running-game report and the game icons.
/// </summary>
public partial class MainWindow
{
    /// <summary>This client's id in the play service; a new owner or session gets a new one.</summary>
    private Guid playClient = Guid.NewGuid();
    private Guid? playOwner;
    /// <summary>The last snapshot shown, with the feed's rows.</summary>
    private PlaySnapshot? playSnapshot;
    private DateTimeOffset playHeartbeatAt, catalogueRefreshAt, activityRefreshAt;
    /// <summary>One play read or action at a time, so snapshots are applied in order.</summary>
    private readonly SemaphoreSlim playGate = new(1, 1);
    /// <summary>Commands as first sent, by operation id, so a retry resends the same command.</summary>
    private readonly Dictionary<Guid, PlayCommand> playPrepared = [];
    /// <summary>Requests already announced while the play screen was hidden.</summary>
    private readonly HashSet<Guid> playNotices = [];
    private bool subscriptionNotified, activityPaused, activityPending;
    private long activityEpoch;
    private RunningGame[] detectedGames = [];
    private RunningGame? detectedActivity;
    private GameActivityInput? reportedActivity;
    private RunningGameMonitor? runningGames;
    private GameArtworkSync? artworkSync;
    private readonly GameIconCache gameIcons = new(GameIconCache.DefaultDirectory, new HttpClient { Timeout = TimeSpan.FromSeconds(30) });

    private void TogglePlayConversations_Click(object sender, RoutedEventArgs e)
    {
        playConversationsExpanded = !playConversationsExpanded;
        ApplySectionLayout();
    }

    /// <summary>
    /// Reads the feed as the play screen asks for it now (its filters, its limit or the next page)
    /// and shows it.
    /// </summary>
    private async Task LoadPlayPage()
    {
        if (preview || api.Token is null || state is not { PlayEnabled: true, NeedsOnboarding: false } current) return;
        EnsurePlayOwner(current.Me.Id);
        var client = playClient; var owner = current.Me.Id; var token = api.Token;
        // Read before waiting, so a refresh that finishes first does not drop the page asked for.
        var offset = PlayScreen.PageOffset;
        var limit = PlayScreen.LegacyPagination ? 5 : PlayScreen.FeedLimit;
        await playGate.WaitAsync(lifetime.Token);
        try
        {
            var snapshot = await api.GetPlay(offset, limit, lifetime.Token, PlayScreen.LanguageFilter, PlayScreen.GameFilter, true);
            if (client != playClient || owner != state?.Me.Id || token != api.Token || state?.PlayEnabled != true) return;
            ApplyFetchedPlay(snapshot, limit, offset);
        }
        finally { playGate.Release(); }
    }

    /// <summary>
    /// Applies a snapshot read with its feed. A service that serves fewer rows than the limit asked
    /// (its PageLimit), or a page past the first, is read page by page from then on.
    /// </summary>
    private void ApplyFetchedPlay(PlaySnapshot snapshot, int limit, int offset = 0)
    {
        if (state is null) return;
        if (PlayScreen.LegacyPagination || offset > 0 || snapshot.PageLimit < limit)
            ShowPlay(PlayScreen.Feed.Apply(snapshot, state.Me.Id, limit, legacyOffset: offset), false);
        else ApplyPlay(snapshot, limit);
    }

    /// <summary>
    /// Applies a snapshot. metadataOnly: an action's answer, whose rows are only the first unfiltered
    /// page; trackOwnRoom: a snapshot read without the feed while the screen is hidden. Neither
    /// replaces the rows already loaded: they are filtered again against the new room and games.
    /// </summary>
    private void ApplyPlay(PlaySnapshot snapshot, int limit, bool reset = false, bool trackOwnRoom = false, bool metadataOnly = false)
    {
        if (state is null) return;
        ShowPlay(metadataOnly || trackOwnRoom ? PlayScreen.Feed.ApplyMetadata(snapshot, state.Me.Id) : PlayScreen.Feed.Apply(snapshot, state.Me.Id, limit, reset), trackOwnRoom);
    }

    private void ShowPlay(PlaySnapshot shown, bool notify)
    {
        var me = state!.Me.Id;
        playSnapshot = shown;
        PlayScreen.Show(shown, me, shown.Lobby?.Members.Any(new VoiceOfferCheck { owner = me }.IsOwnSeatWithoutVoice) == true);
        RefreshFriendGameActions();
        if (!notify || preview) return;
        // Outside the play screen, each invitation or join request addressed to the user is announced once.
        var quiet = NotificationPolicy.Quiet(settings, DateTime.Now);
        foreach (var request in shown.Requests.Where(IncomingPlayRequest))
            if (playNotices.Add(request.Id) && !quiet)
                ShowAppNotification(UiText.Translate("Игры"), request.Name + (request.Kind == "invite"
                    ? Text(" зовёт в свою комнату", " кличе до своєї кімнати", " invites you to a room")
                    : Text(" хочет в вашу комнату", " хоче до вашої кімнати", " wants to join your room")),
                    null, request.Name, OpenPlay, UiText.Translate("Открыть"), UiText.Translate("Игры"));
        // A matching room for the user's subscription is announced once until the match goes.
        if (shown.SubscriptionMatched && !subscriptionNotified && !quiet)
            ShowAppNotification(UiText.Translate("Игры"), Text("Нашлась подходящая комната", "Знайшлася відповідна кімната", "A matching room is open"), null, null, OpenPlay, UiText.Translate("Открыть"), UiText.Translate("Игры"));
        subscriptionNotified = shown.SubscriptionMatched;
    }

    private void OpenPlay() => PlayNav_Click(this, new RoutedEventArgs());

    /// <summary>
    /// Tells the service which game is being played: the chosen running game (the foreground one,
    /// else the one reported before) while detection and sharing are on, else none (an empty id).
    /// An unchanged game is repeated once a minute; a failed report is retried on the monitor's
    /// next lap.
    /// </summary>
    private async Task ReportActivity(RunningGame[] games)
    {
        detectedGames = settings.DetectRunningGames && !activityPaused ? games : [];
        detectedActivity = settings.ShareGameActivity ? RunningGames.Choose(detectedGames, detectedActivity?.GameId) : null;
        if (preview || activityPending || api.Token is null || state is null) return;
        var report = new GameActivityInput(playClient, detectedActivity?.GameId ?? "", detectedActivity?.ModeUnknown ?? false);
        if (report == reportedActivity && (report.GameId.Length == 0 || DateTimeOffset.UtcNow < activityRefreshAt)) return;
        var epoch = Interlocked.Read(ref activityEpoch);
        activityPending = true;
        try
        {
            await api.Send("api/play/activity", report, false, lifetime.Token);
            if (epoch != Interlocked.Read(ref activityEpoch)) return;
            reportedActivity = report;
            activityRefreshAt = DateTimeOffset.UtcNow.AddMinutes(1);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception) { AppDiagnostics.Record(exception); }
        finally { if (epoch == Interlocked.Read(ref activityEpoch)) activityPending = false; }
    }
}
