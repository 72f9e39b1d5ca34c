using System.Runtime.CompilerServices;
using System.Windows.Data;

namespace Rentaro.Wpf;

public partial class MainWindow
{
    /// <summary>Sends a friend request to a username.</summary>
    private Task AddFriend() => Run(async () =>
    {
        if (ShowInput(Text("Добавить друга", "Додати друга", "Add a friend"), Text("Ник пользователя", "Нік користувача", "Username")) is not { } input) return;
        var username = IdentityRules.Normalize(input.Title.TrimStart('@'));
        if (!IdentityRules.ValidUsername(username)) throw new InvalidOperationException("Ник: от 3 до 24 латинских букв, цифр или _.");
        if (!preview) await api.Send("api/requests", new NameInput(username), false);
        // StatusChanged shows this status as a success notice.
        vm.Status = "Заявка отправлена";
    });

    /// <summary>Accepts or declines a friend request; the item is busy while the answer is sent.</summary>
    private Task RespondToFriend(PersonItem person, bool accept) => Run(async () =>
    {
        if (person.IsBusy) return;
        person.IsBusy = true;
        try
        {
            if (preview) { person.Status = accept ? "friend" : "none"; vm.RefreshChipStyles(); return; }
            await api.Send(accept ? "api/requests/accept" : "api/requests/reject", new FriendInput(person.Id), false);
            state = await api.Get<StateView>("api/state");
            RefreshState(state);
        }
        finally { person.IsBusy = false; }
    });

    /// <summary>Shows the open friend requests; items still open keep their place and their busy state.</summary>
    private void SyncFriendRequests(FriendRequest[] requests)
    {
        foreach (var gone in vm.Requests.Where(item => requests.All(r => r.From.Id != item.Id)).ToArray()) vm.Requests.Remove(gone);
        foreach (var request in requests.Where(r => vm.Requests.All(item => item.Id != r.From.Id))) vm.Requests.Add(new PersonItem(request.From));
        vm.RefreshChipStyles();
    }

    /// <summary>The profile card of any user.</summary>
    private Task OpenUserProfile(Guid id, string name) => new UserProfileRequest { mainWindow = this, userId = id, username = name }.ShowAsync();

    /// <summary>The own profile window: onboarding, rename, the profile and the account sections.</summary>
    private async Task OpenProfile()
    {
        var me = (state ?? await api.Get<StateView>("api/state", lifetime.Token)).Me;
        var profile = preview
            ? new UserProfile(me.Id, me.Username, false, new ProfileInput(), me.AvatarUrl, null, true)
            : await api.Get<UserProfile>("api/profiles/" + me.Id, lifetime.Token);
        var window = new ProfileWindow(this, api, profile, preview);
        SetShade(true);
        try { window.ShowDialog(); }
        finally { SetShade(false); }
    }

    private void OwnProfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (ownProfilePopup is not null) ownProfilePopup.IsOpen = false;
        var popup = ownProfilePopup = new OwnProfilePopup((FrameworkElement)sender, vm.Username, vm.OwnAvatarUrl ?? "", vm.OwnPresence,
            OpenProfile, (mode, hours) => Run(() => SetPresence(mode, hours)));
        popup.IsOpen = true;
        if (preview || state is null) return;
        _ = Run(async () =>
        {
            try { await popup.Apply(await api.Get<UserProfile>("api/profiles/" + state.Me.Id, popup.Cancellation)); }
            catch (OperationCanceledException) when (popup.Cancellation.IsCancellationRequested) { }
        });
    }

    /// <summary>The notes kept on people who are no longer friends, page by page.</summary>
    private async void ArchivedNotes_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        var notes = new List<FriendNote>();
        Guid? after = null;
        do
        {
            var page = await api.Get<ArchivedNotePage>("api/friends/notes/archived" + (after is { } last ? "?after=" + last : ""));
            notes.AddRange(page.Items);
            after = page.NextAfter;
        } while (after is not null);
        var (window, body) = ThemedDialog.Create(this, Text("Архивные заметки", "Архівні нотатки", "Archived notes"), notes.Count == 0 ? Text("Заметок нет.", "Нотаток немає.", "No notes.") : null);
        foreach (var note in notes) body.Children.Add(ProfileVisuals.Text(note.Text, 13, "Text.Primary"));
        ThemedDialog.Show(window, body, Text("Закрыть", "Закрити", "Close"), null);
    });

    private void AllFriends_Click(object sender, RoutedEventArgs e) => vm.FriendFilter = FriendsFilter.All;

    private void OnlineFriends_Click(object sender, RoutedEventArgs e) => vm.FriendFilter = FriendsFilter.Online;

    private void OfflineFriends_Click(object sender, RoutedEventArgs e) => vm.FriendFilter = FriendsFilter.Offline;

    private void RequestsFriends_Click(object sender, RoutedEventArgs e) => vm.FriendFilter = FriendsFilter.Requests;

    /// <summary>The friends list shows the chosen filter and the search, and follows both as they change.</summary>
    private void InitializeFriendsPage()
    {
        var view = CollectionViewSource.GetDefaultView(vm.Friends);
        view.Filter = item => item is PersonItem person
            && (vm.FriendFilter != FriendsFilter.Online || person.Online)
            && (vm.FriendFilter != FriendsFilter.Offline || !person.Online)
            && person.Name.Contains(vm.FriendsSearch.Trim(), StringComparison.CurrentCultureIgnoreCase);
        // The chip of the chosen filter is marked, as the profile window marks its tab.
        void MarkFilter()
        {
            foreach (var (chip, filter) in new[] { (AllFriendsButton, FriendsFilter.All), (OnlineFriendsButton, FriendsFilter.Online), (OfflineFriendsButton, FriendsFilter.Offline), (RequestsFriendsButton, FriendsFilter.Requests) })
                if (vm.FriendFilter == filter) chip.SetResourceReference(BackgroundProperty, "Accent.Selected"); else chip.ClearValue(BackgroundProperty);
        }
        MarkFilter();
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MainViewModel.FriendFilter) or nameof(MainViewModel.FriendsSearch)) view.Refresh();
            if (e.PropertyName is nameof(MainViewModel.FriendFilter)) MarkFilter();
        };
    }

    /// <summary>A narrow page puts the search under the filters.</summary>
    private void FriendsToolbar_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The star column caps the filters' own desired width; their buttons, stacked, are
        // measured without a limit, so their sum is the width the filters need.
        var narrow = e.NewSize.Width < FriendsFilters.Children.Cast<UIElement>().Sum(button => button.DesiredSize.Width) + 240;
        FriendsToolbar.ColumnDefinitions[1].Width = new GridLength(narrow ? 0 : 240);
        Grid.SetRow(FriendsSearchHost, narrow ? 1 : 0);
        Grid.SetColumn(FriendsSearchHost, narrow ? 0 : 1);
        Grid.SetColumnSpan(FriendsSearchHost, narrow ? 2 : 1);
        FriendsSearchHost.Margin = new Thickness(0, narrow ? 8 : 0, 0, 0);
    }

    /// <summary>Edits the private note on a friend: the dialog, the save and the state reload of FriendNoteEditor.</summary>
    private Task EditFriendNote(PersonItem person) => new FriendNoteRequest { window = this, person = person }.RunAsync();

    private sealed partial class FriendNoteEditor
    {
        public MainWindow window = null!;
        public PersonItem person = null!;
        public Func<FriendNote, bool>? noteFilter;

        internal Task RunAsync()
        {
            var stateMachine = new StateMachine { builder = AsyncTaskMethodBuilder.Create(), editor = this, resumePoint = -1 };
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
    }

    private sealed partial class FriendNoteRequest
    {
        /// <summary>FriendNoteRequest's note flow runs through FriendNoteEditor's, the one note editor.</summary>
        internal struct StateMachine : IAsyncStateMachine
        {
            public int resumePoint;
            public AsyncTaskMethodBuilder builder;
            public FriendNoteRequest request;
            private TaskAwaiter pending;

            void IAsyncStateMachine.MoveNext()
            {
                try
                {
                    if (resumePoint != 0)
                    {
                        pending = new FriendNoteEditor { window = request.window, person = request.person, noteFilter = request.noteFilter }.RunAsync().GetAwaiter();
                        if (!pending.IsCompleted)
                        {
                            resumePoint = 0;
                            builder.AwaitUnsafeOnCompleted(ref pending, ref this);
                            return;
                        }
                    }
                    pending.GetResult();
                }
                catch (Exception exception)
                {
                    resumePoint = -2;
                    builder.SetException(exception);
                    return;
                }
                resumePoint = -2;
                builder.SetResult();
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) => builder.SetStateMachine(stateMachine);
        }
    }
}
