/*
 * Shows the play screen from PlaySnapshot values and turns each button into a call on delegates
 * set from outside. ExecuteCommand carries room commands, LoadPage carries feed reads, and the
 * other delegates cover invites, blocking and leaving voice. Show stores a snapshot and rebuilds
 * everything in Render. A filter change resets the feed and loads its first page, while Show more
 * raises FeedLimit or PageOffset for the next read. All actions pass through Act, which runs one
 * at a time and writes failures into the status line. The resetting flag silences picker events
 * while the panel refills the pickers itself.
 */
namespace Rentaro.Wpf;

/// <summary>
/// The play screen: the game running on this PC, one's own room with its members and voice, the
/// requests and invitations waiting for an answer, the form that publishes a room, and the feed of
/// open rooms with its filters and paging. The window fetches and applies the snapshots; the panel
/// shows them and hands every action back through its delegates.
/// </summary>
public sealed class PlayPanel : UserControl
{
    private static string T(string ru, string uk, string en) => OrganisationText.T(ru, uk, en);
    private readonly TextBlock detection = ProfileVisuals.Text("", 12, "Text.Secondary");
    private readonly TextBlock status = ProfileVisuals.Text("", 12, "Text.Secondary");
    /// <summary>
    /// Rebuilt from scratch by Render: requests holds pending invitations and join requests, room
    /// the user's own lobby, and rooms the open-room feed.
    /// </summary>
    private readonly StackPanel room = new(), requests = new(), rooms = new();
    /// <summary>
    /// filterGame narrows the feed, and formGame picks the game of the room being published.
    /// </summary>
    private readonly GamePicker filterGame = new() { Width = 220 }, formGame = new();
    private readonly ComboBox filterLanguage = new() { Width = 150, Margin = new Thickness(8, 0, 0, 0) };
    private readonly ComboBox formCapacity = new() { Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBox formText = new() { MaxLength = 200 };
    private readonly FrameworkElement form;
    private readonly Button create = Action(T("Создать комнату", "Створити кімнату", "Create a room"), "Rentaro.Primary");
    private readonly Button more = Action(T("Показать ещё", "Показати ще", "Show more"), "Rentaro.Ghost");
    /// <summary>
    /// The snapshot on screen; ResetFeed sets it to null, which makes Render show nothing below the
    /// header.
    /// </summary>
    private PlaySnapshot? shown;
    /// <summary>
    /// Only the enabled games of the last snapshot, in snapshot order; used for names, party sizes
    /// and picker contents.
    /// </summary>
    private PlayGame[] games = [];
    private Guid me;
    /// <summary>
    /// busy makes Act drop actions while one runs. resetting marks picker changes made by the panel
    /// itself, so their SelectionChanged handlers do nothing.
    /// </summary>
    private bool offerVoice, detectionEnabled = true, busy, resetting;
    private RunningGame[] detected = [];
    /// <summary>
    /// The game id the feed was last filtered by; a SelectionChanged that leaves the selection
    /// equal to it does not reload.
    /// </summary>
    private string? filteredGame;
    /// <summary>One publication keeps its operation id until it succeeds, so a retry is the same command.</summary>
    private Guid publishId = Guid.NewGuid();

    /// <summary>
    /// Must be set before any button is pressed. Calls from buttons go through Act, so a thrown
    /// exception becomes the status text.
    /// </summary>
    public Func<PlayCommand, Task> ExecuteCommand { get; set; } = null!;
    public Func<Guid?, Task> InviteFriends { get; set; } = null!;
    public Func<Guid, Task> BlockPerson { get; set; } = null!;
    public Func<Task> LeaveVoice { get; set; } = null!;
    public Func<Task> LoadPage { get; set; } = null!;
    /// <summary>A member on the room's voice was clicked: the element to anchor details to, and the member.</summary>
    public event Action<FrameworkElement, Guid>? VoiceParticipantRequested;

    /// <summary>The rows kept by the feed: sessions and paging.</summary>
    internal PlaySessionFeed Feed { get; } = new();
    /// <summary>The limit the next read asks for: the feed's, or one page more once "Show more" is pressed.</summary>
    public int FeedLimit { get; private set; } = PlaySessionFeed.PageSize;
    /// <summary>In page-by-page reading, the page the next load asks for (0 unless "Show more" is pending).</summary>
    internal int PageOffset { get; private set; }
    /// <summary>
    /// Pass Feed's refresh position and paging mode through unchanged.
    /// </summary>
    public int RefreshOffset => Feed.RefreshOffset;
    public bool LegacyPagination => Feed.LegacyMode;
    public string? GameFilter => filterGame.SelectedGameId;
    /// <summary>
    /// Null for the first item, any language.
    /// </summary>
    public string? LanguageFilter => (filterLanguage.SelectedItem as ComboBoxItem)?.Tag as string;
    public bool IsRoomFormOpen => form.Visibility == Visibility.Visible;

    public PlayPanel()
    {
        var body = new StackPanel { Margin = new Thickness(24, 16, 24, 24), MaxWidth = 880 };
        var title = ProfileVisuals.Text(T("Играть", "Грати", "Play"), RentaroDesign.Number("Font.Section"), "Text.Primary");
        title.FontWeight = FontWeights.SemiBold;
        body.Children.Add(title);
        body.Children.Add(detection);
        body.Children.Add(status);
        body.Children.Add(requests);
        body.Children.Add(room);
        create.HorizontalAlignment = HorizontalAlignment.Left;
        create.Click += (_, _) => OpenForm();
        body.Children.Add(create);
        form = BuildForm();
        body.Children.Add(form);
        var filters = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 20, 0, 8) };
        var heading = ProfileVisuals.Text(T("Открытые комнаты", "Відкриті кімнати", "Open rooms"), RentaroDesign.Number("Font.Body"), "Text.Primary");
        heading.FontWeight = FontWeights.SemiBold;
        heading.Margin = new Thickness(0, 0, 16, 0);
        heading.VerticalAlignment = VerticalAlignment.Center;
        filters.Children.Add(heading);
        filters.Children.Add(filterGame);
        foreach (var (text, tag) in new[] { (T("Любой язык", "Будь-яка мова", "Any language"), (string?)null), ("Русский", "ru"), ("Українська", "uk"), ("English", "en") })
            filterLanguage.Items.Add(new ComboBoxItem { Content = text, Tag = tag });
        // Selected before the SelectionChanged handler is attached below, so the initial choice
        // does not trigger a reset and load.
        filterLanguage.SelectedIndex = 0;
        filters.Children.Add(filterLanguage);
        body.Children.Add(filters);
        body.Children.Add(rooms);
        more.HorizontalAlignment = HorizontalAlignment.Left;
        more.Visibility = Visibility.Collapsed;
        more.Click += (_, _) => Act(() =>
        {
            // Page-by-page reading asks for the next page; otherwise the limit grows by a page.
            if (Feed.LegacyMode) PageOffset = Feed.Offset + PlaySessionFeed.PageSize;
            else FeedLimit = Math.Min(Feed.Limit + PlaySessionFeed.PageSize, PlaySessionFeed.MaximumLimit);
            // LoadPage runs after FeedLimit or PageOffset changed. Show later sets them back to
            // Feed.Limit and 0, so each request is used by one load only.
            return LoadPage();
        });
        body.Children.Add(more);
        // A new filter starts the feed again from its first page.
        filterGame.SelectionChanged += (_, _) => { if (!resetting && filterGame.SelectedGameId != filteredGame) { filteredGame = filterGame.SelectedGameId; FilterChanged(); } };
        // Every language change reloads; the resetting check in FilterChanged skips the change
        // made by ResetAccount.
        filterLanguage.SelectionChanged += (_, _) => FilterChanged();
        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        AutomationProperties.SetName(this, T("Играть", "Грати", "Play"));
        // Renders the empty state: with no snapshot, the create and more buttons stay hidden.
        Render();
    }

    private static Button Action(string text, string style)
    {
        var button = new Button { Content = text, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 8, 8, 0) };
        // A resource reference, so the style is looked up from the resources around the button and
        // follows changes to them.
        button.SetResourceReference(StyleProperty, style);
        return button;
    }

    /// <summary>
    /// The form is built collapsed; OpenForm shows it and hides the create button.
    /// </summary>
    private FrameworkElement BuildForm()
    {
        var content = new StackPanel();
        content.Children.Add(ProfileVisuals.FieldLabel(T("Игра", "Гра", "Game")));
        content.Children.Add(formGame);
        content.Children.Add(ProfileVisuals.FieldLabel(T("Мест в комнате", "Місць у кімнаті", "Seats in the room")));
        content.Children.Add(formCapacity);
        content.Children.Add(ProfileVisuals.FieldLabel(T("Описание", "Опис", "Description")));
        content.Children.Add(formText);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var publish = Action(T("Опубликовать", "Опублікувати", "Publish"), "Rentaro.Primary");
        publish.Click += (_, _) => Act(Publish);
        var cancel = Action(T("Отмена", "Скасувати", "Cancel"), "Rentaro.Ghost");
        cancel.Click += (_, _) => CloseForm();
        actions.Children.Add(publish);
        actions.Children.Add(cancel);
        content.Children.Add(actions);
        formGame.SelectionChanged += (_, _) =>
        {
            // Seats run from two to the game's party size.
            var size = games.FirstOrDefault(g => g.Id == formGame.SelectedGameId)?.MaxPartySize ?? 2;
            var chosen = formCapacity.SelectedItem as int? ?? 2;
            formCapacity.Items.Clear();
            for (var seats = 2; seats <= Math.Max(2, size); seats++) formCapacity.Items.Add(seats);
            // The previous choice survives when it still fits. Example: 5 seats and a new party
            // size of 4 lists 2 to 4 and selects 4. A party size of 1 still offers 2.
            formCapacity.SelectedItem = Math.Min(chosen, Math.Max(2, size));
        };
        var panel = ProfileVisuals.Panel(content, 16);
        panel.Margin = new Thickness(0, 8, 0, 0);
        panel.Visibility = Visibility.Collapsed;
        return panel;
    }

    private void OpenForm()
    {
        form.Visibility = Visibility.Visible;
        create.Visibility = Visibility.Collapsed;
        // The game running on this PC is offered first.
        formGame.SelectedGameId = formGame.SelectedGameId ?? RunningGames.Choose(detected)?.GameId;
    }

    private void CloseForm()
    {
        form.Visibility = Visibility.Collapsed;
        formText.Text = "";
        // A fresh id on every close, Cancel included, so a later form is a new command.
        publishId = Guid.NewGuid();
        // Render brings back the create button, which was hidden while the form was open.
        Render();
    }

    private async Task Publish()
    {
        // Thrown as InvalidOperationException so Act shows this text as written.
        if (shown is null || games.FirstOrDefault(g => g.Id == formGame.SelectedGameId) is not { } game)
            throw new InvalidOperationException(T("Выберите игру.", "Виберіть гру.", "Choose a game."));
        // The snapshot's preferences, or defaults, with the game, its name, a single selected game
        // and the trimmed description replacing theirs.
        var preferences = (shown.Preferences ?? new PlayPreferences()) with
        {
            Game = game.Id, GameName = game.Name, SelectedGames = [game.Id], Description = formText.Text.Trim()
        };
        // The version comes from the shown snapshot, and capacity falls back to 2 if no seat count
        // is selected.
        await ExecuteCommand(new PlayCommand(publishId, "publish", shown.PreferencesVersion, null, null, null, preferences, formCapacity.SelectedItem as int? ?? 2));
        // Reached only after the command succeeds, so a failure leaves the form open with its text
        // and operation id.
        CloseForm();
    }

    private void FilterChanged()
    {
        if (resetting) return;
        // ResetFeed drops the shown snapshot, so the screen empties before the first page is
        // requested.
        ResetFeed();
        Act(LoadPage);
    }

    /// <summary>Runs one action at a time; its failure is shown above the room.</summary>
    private async void Act(Func<Task> action)
    {
        // A second press while an action runs is ignored, not queued.
        if (busy) return;
        busy = true;
        // The previous failure is cleared when a new action starts.
        status.Text = "";
        // InvalidOperationException messages, like Publish's, are shown as written; other
        // exceptions go through AppDiagnostics.UserMessage.
        try { await action(); }
        catch (Exception exception) { status.Text = exception is InvalidOperationException ? exception.Message : AppDiagnostics.UserMessage(exception); }
        finally { busy = false; }
    }

    /// <summary>
    /// Shows what the feed made of a snapshot. offerVoice: the user is a confirmed member of the
    /// room who is not on its voice yet.
    /// </summary>
    internal void Show(PlaySnapshot snapshot, Guid user, bool offerVoice)
    {
        shown = snapshot;
        me = user;
        this.offerVoice = offerVoice;
        // The snapshot uses up any pending Show more request: the limit returns to what the feed
        // now holds and the page offset to 0.
        FeedLimit = Feed.Limit;
        PageOffset = 0;
        PlayGame[] enabled = [.. snapshot.Games.Where(g => g.Enabled)];
        // The pickers are filled again only when the games change, so an open list stays open.
        var changed = !enabled.Select(g => g.Id).SequenceEqual(games.Select(g => g.Id));
        games = enabled;
        if (changed)
        {
            // The pickers are refilled with the current selections kept where possible, and
            // resetting mutes the filter handler meanwhile.
            resetting = true;
            try
            {
                filterGame.SetGames(games, filterGame.SelectedGameId);
                formGame.SetGames(games, formGame.SelectedGameId);
            }
            finally { resetting = false; }
            // A filtered game that left the catalogue no longer filters the feed.
            if (filterGame.SelectedGameId != filteredGame) { filteredGame = filterGame.SelectedGameId; FilterChanged(); }
        }
        // If the filtered game left, FilterChanged has already cleared the snapshot, so this
        // Render shows the empty feed until the first page loads.
        Render();
    }

    public async Task SendRoomInvitation(PlayCommand command)
    {
        await ExecuteCommand(command);
        // Set only after the command returns; a failure propagates to the caller and leaves the
        // status as it was.
        status.Text = T("Приглашение отправлено.", "Запрошення надіслано.", "Invitation sent.");
    }

    public void SetDetectionEnabled(bool enabled)
    {
        detectionEnabled = enabled;
        RenderDetection();
    }

    public void UpdateDetection(RunningGame[] games)
    {
        detected = games;
        RenderDetection();
    }

    /// <summary>Game icons changed: the pickers and the rows take them again.</summary>
    public void RefreshArtwork()
    {
        filterGame.RefreshArtwork();
        formGame.RefreshArtwork();
        Render();
    }

    /// <summary>Drops the rows and the paging, as for a new owner or new filters.</summary>
    public void ResetFeed()
    {
        // Clears the feed and paging, and a null shown hides the create and more buttons and
        // empties every list.
        Feed.Reset();
        FeedLimit = PlaySessionFeed.PageSize;
        PageOffset = 0;
        shown = null;
        Render();
    }

    /// <summary>Forgets everything of the signed-out account: rows, filters, the form and the detected game.</summary>
    public void ResetAccount()
    {
        // resetting keeps the cleared pickers and the language reset from each starting a load;
        // ResetFeed below then empties the screen once.
        resetting = true;
        try
        {
            filterGame.SetGames([], null);
            formGame.SetGames([], null);
            filterLanguage.SelectedIndex = 0;
        }
        finally { resetting = false; }
        games = [];
        filteredGame = null;
        detected = [];
        status.Text = "";
        form.Visibility = Visibility.Collapsed;
        formText.Text = "";
        ResetFeed();
        RenderDetection();
    }

    private void RenderDetection()
    {
        var game = RunningGames.Choose(detected);
        // Detection switched off wins over a detected game; with detection on and nothing running,
        // the line collapses.
        detection.Text = !detectionEnabled ? T("Определение запущенных игр выключено в настройках.", "Визначення запущених ігор вимкнено в налаштуваннях.", "Running game detection is off in settings.")
            : game is null ? "" : T("Запущена: ", "Запущено: ", "Running: ") + game.Label;
        detection.Visibility = detection.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// An id outside the enabled games is shown as the id itself.
    /// </summary>
    private string GameName(string id) => games.FirstOrDefault(g => g.Id == id)?.Name ?? id;

    private void Render()
    {
        requests.Children.Clear();
        room.Children.Clear();
        rooms.Children.Clear();
        var lobby = shown?.Lobby;
        // Create shows only when play is enabled, the user has no room and the form is closed.
        create.Visibility = shown is { Enabled: true } && lobby is null && !IsRoomFormOpen ? Visibility.Visible : Visibility.Collapsed;
        // Computed before the null check, so both buttons hide when there is no snapshot.
        more.Visibility = shown?.HasMore == true ? Visibility.Visible : Visibility.Collapsed;
        if (shown is null) return;
        // With play disabled or no enabled games in the snapshot, only the notice is shown: no
        // requests, room or feed.
        if (!shown.Enabled || shown.Games.Length == 0)
        {
            rooms.Children.Add(ProfileVisuals.Text(T("Игры сейчас недоступны.", "Ігри зараз недоступні.", "Play is not available right now."), 13, "Text.Muted"));
            return;
        }
        // Invitations to the user, and requests to join the user's room.
        foreach (var request in shown.Requests.Where(r => r.Status == "pending" && r.Recipient == me))
        {
            var text = request.Kind == "invite"
                ? request.Name + T(" зовёт в ", " кличе до ", " invites you to ") + GameName(request.Preferences?.Game ?? "")
                : request.Name + T(" хочет в комнату", " хоче до кімнати", " wants to join the room");
            var accept = Action(T("Принять", "Прийняти", "Accept"), "Rentaro.Primary");
            // Each accept gets a new command id and carries the request's version, session and id.
            accept.Click += (_, _) => Act(() => ExecuteCommand(new PlayCommand(Guid.NewGuid(), "accept", request.Version, request.SessionId, request.Id)));
            requests.Children.Add(Row(GameArtwork.Icon(request.Preferences?.Game ?? "", 32), text, "", accept));
        }
        if (lobby is not null) RenderRoom(lobby);
        foreach (var session in shown.Sessions)
        {
            var join = Action(T("Вступить", "Приєднатися", "Join"), "Rentaro.Secondary");
            // Joining is offered only while the user has no room of their own.
            join.Visibility = lobby is null ? Visibility.Visible : Visibility.Collapsed;
            join.Click += (_, _) => Act(() => ExecuteCommand(new PlayCommand(Guid.NewGuid(), "join", session.Version, session.Id)));
            // Example: 2 confirmed of 4, with languages ru and en and the description Casual,
            // reads 2/4 · ru, en · Casual; null languages are skipped.
            var detail = session.Confirmed + "/" + session.Capacity + (session.Languages is { Length: > 0 } languages ? " · " + string.Join(", ", languages.OfType<string>()) : "")
                + (string.IsNullOrWhiteSpace(session.Preferences.Description) ? "" : " · " + session.Preferences.Description);
            rooms.Children.Add(Row(GameArtwork.Icon(session.Preferences.Game, 40), GameName(session.Preferences.Game), detail, join));
        }
        // The empty notice appears even when requests and a room were drawn above it.
        if (shown.Sessions.Length == 0)
            rooms.Children.Add(ProfileVisuals.Text(T("Открытых комнат пока нет.", "Відкритих кімнат поки немає.", "No open rooms yet."), 13, "Text.Muted"));
    }

    private void RenderRoom(PlaySessionView lobby)
    {
        var content = new StackPanel();
        // The cover is added only when artwork exists for the game.
        if (GameArtwork.Source(lobby.Preferences.Game, cover: true) is { } cover)
            content.Children.Add(ProfileVisuals.Cover(new Image { Source = cover, Height = 96, Stretch = Stretch.UniformToFill }));
        var heading = ProfileVisuals.Text(GameName(lobby.Preferences.Game) + " · " + lobby.Confirmed + "/" + lobby.Capacity, RentaroDesign.Number("Font.Body"), "Text.Primary");
        heading.FontWeight = FontWeights.SemiBold;
        content.Children.Add(heading);
        if (!string.IsNullOrWhiteSpace(lobby.Preferences.Description))
            content.Children.Add(ProfileVisuals.Text(lobby.Preferences.Description, 12, "Text.Secondary"));
        foreach (var member in lobby.Members)
        {
            // The host label takes precedence over confirmation, and an unconfirmed member reads
            // waiting. On voice is appended to either.
            var row = Row(ProfileVisuals.Avatar(new Image(), string.IsNullOrEmpty(member.Name) ? "?" : member.Name[..1].ToUpperInvariant(), 28), member.Name,
                (member.Id == lobby.Leader ? T("ведущий", "ведучий", "host") : member.Confirmed ? "" : T("ждёт подтверждения", "чекає підтвердження", "waiting")) + (member.Voice ? " · " + T("в голосе", "у голосі", "on voice") : ""), null);
            // Only members on voice open participant details, with the row itself passed as the
            // anchor.
            if (member.Voice) row.MouseLeftButtonUp += (_, _) => VoiceParticipantRequested?.Invoke(row, member.Id);
            // The user's own row gets no block entry.
            if (member.Id != me)
            {
                var block = new MenuItem { Header = T("Заблокировать", "Заблокувати", "Block") };
                block.Click += (_, _) => Act(() => BlockPerson(member.Id));
                row.ContextMenu = new ContextMenu { Items = { block } };
            }
            content.Children.Add(row);
        }
        var actions = new WrapPanel();
        // Entering is offered only while the room has a reservation time.
        if (lobby.ReserveUntil is not null)
            actions.Children.Add(Command(T("Войти в комнату", "Увійти до кімнати", "Enter the room"), "Rentaro.Primary", () => ExecuteCommand(new PlayCommand(Guid.NewGuid(), "enter", lobby.Version, lobby.Id))));
        if (offerVoice)
            actions.Children.Add(Command(T("Подключить голос", "Підключити голос", "Join voice"), "Rentaro.Primary", () => ExecuteCommand(new PlayCommand(Guid.NewGuid(), "voice", lobby.Version, lobby.Id))));
        // Only the leader sees the invite action.
        if (lobby.Leader == me)
            actions.Children.Add(Command(T("Пригласить друга", "Запросити друга", "Invite a friend"), "Rentaro.Secondary", () => InviteFriends(null)));
        // On the room's voice, leaving ends the play call; otherwise the place in the room is given up.
        var onVoice = lobby.Members.Any(m => m.Id == me && m.Voice);
        actions.Children.Add(Command(T("Выйти из комнаты", "Вийти з кімнати", "Leave the room"), "Rentaro.Danger",
            () => onVoice ? LeaveVoice() : ExecuteCommand(new PlayCommand(Guid.NewGuid(), "cancel", lobby.Version, lobby.Id))));
        content.Children.Add(actions);
        var panel = ProfileVisuals.Panel(content, 16);
        panel.Margin = new Thickness(0, 8, 0, 0);
        room.Children.Add(panel);
    }

    private Button Command(string text, string style, Func<Task> action)
    {
        var button = Action(text, style);
        // Runs through Act, like every other action button.
        button.Click += (_, _) => Act(action);
        return button;
    }

    private static DockPanel Row(FrameworkElement icon, string title, string detail, Button? action)
    {
        // A transparent background makes the whole row hit-testable, so clicks between the icon
        // and text reach row handlers such as the voice one.
        var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0), Background = Brushes.Transparent };
        icon.Margin = new Thickness(0, 0, 12, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        if (action is not null)
        {
            action.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(action, Dock.Right);
            // The action is docked before the text is added, so the text, as the last child, fills
            // the space between the icon and the button.
            row.Children.Add(action);
        }
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var name = ProfileVisuals.Text(title, RentaroDesign.Number("Font.Body"), "Text.Primary");
        name.Margin = new Thickness(0);
        text.Children.Add(name);
        // An empty detail adds no second line.
        if (detail.Length > 0)
        {
            var meta = ProfileVisuals.Text(detail, RentaroDesign.Number("Font.Meta"), "Text.Secondary");
            meta.Margin = new Thickness(0);
            text.Children.Add(meta);
        }
        row.Children.Add(text);
        return row;
    }
}
