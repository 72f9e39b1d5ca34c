/*
 * Handles reactions, edits and deletions for messages in the open chat, the in-chat message search
 * panel, and the play-rooms feature: game detection, room invitations and background polling. In
 * preview mode, message actions patch the local item. Otherwise they send a request, set
 * messageRevision to -1 and reload changed messages if the same chat is still open. Play state
 * belongs to one signed-in user through EnsurePlayOwner. PollPlay loops on catalogue refreshes and
 * RefreshPlay, which serializes through playGate and drops results if the user, token or client id
 * changed mid-request. Detection callbacks carry activityEpoch, so scans queued before a session
 * reset or restart are ignored.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rentaro.Core;
using Rentaro.Desktop;
using MediaColor = System.Windows.Media.Color;
using MenuItemItem = System.Windows.Controls.MenuItem;
using MenuItemUI = System.Windows.UIElement;

namespace Rentaro.Wpf;

public partial class MainWindow
{
	private async void ReactionChip_Click(object sender, RoutedEventArgs e)
	{
		// Chip buttons carry the reaction in DataContext and the owning message in Tag; clicks
		// from any other element shape are ignored.
		if (sender is Button { DataContext: ReactionView r, Tag: MessageItem m })
			await Run(() =>ChangeReaction(m, r.Emoji));
	}

	private async Task ChangeReaction(MessageItem message, string emoji)
	{
		if (currentChat is not { } id || !message.CanReact) return;
		// Reacting toggles: if the user already has this emoji, the call removes it, otherwise it
		// adds it.
		var mine = message.Reactions.Any(r => r.Emoji == emoji && r.Mine);
		if (preview)
		{
			var list = message.Reactions.Where(r =>r.Emoji != emoji).ToList();
			// Example: count 3 with mine true gives 2, re-added with Mine false; count 1 with mine
			// true gives 0, so the emoji is dropped; an absent emoji gives 0 + 1 = 1.
			var count = (message.Reactions.FirstOrDefault(r => r.Emoji == emoji)?.Count ?? 0) + (mine ? -1 : 1);
			if (count > 0) list.Add(new ReactionView(emoji, count, !mine));
			message.Apply(message.Value with { Reactions = list.ToArray() }); return;
		}
		await api.Send($"api/chats/{id}/messages/{message.Id}/reaction", new ReactionInput(emoji, !mine));
		// The refresh runs only if a session exists and the same chat is still current, because
		// the user may have switched chats while the request was in flight.
		messageRevision = -1; if (chatSession is not null && currentChat == id) await RefreshChangedMessages(0, chatSession.Token);
	}

	private async void EditMessage_Click(object sender, RoutedEventArgs e)
	{
		await Run(async () =>
		{
			if (sender is not FrameworkElement { DataContext: MessageItem m } || !m.CanEdit || currentChat is not { } id) return;
			string? text;
			// The shade is on only while the dialog is open; finally turns it off even if the
			// dialog throws.
			SetShade(true);
			try { text = ThemedDialog.EditMessage(this, m.Text); }
			finally { SetShade(false); }
			// Null means the dialog was cancelled. Text that is unchanged after trimming, such as
			// added trailing spaces, is not sent.
			if (text is null || text.Trim() == m.Text) return;
			// Preview stores the trimmed text and stamps EditedAt with the current Unix time in
			// milliseconds, while the server path sends the text as entered.
			if (preview) { m.Apply(m.Value with { Text = text.Trim(), EditedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }); return; }
			await api.Send($"api/chats/{id}/messages/{m.Id}/edit", new EditMessageInput(text));
			messageRevision = -1; if (chatSession is not null && currentChat == id) await RefreshChangedMessages(0, chatSession.Token);
		});
	}

	private async void DeleteMessage_Click(object sender, RoutedEventArgs e)
	{
		await Run(async () =>
		{
			// Only messages with CanModify in an open chat reach the confirmation dialog.
			if (sender is not FrameworkElement { DataContext: MessageItem message } || !message.CanModify || currentChat is not { } id) return;
			bool confirmed;
			SetShade(true);
			try
			{
				confirmed = ThemedDialog.Confirm(this, UiText.Translate("Удалить сообщение?"),
					UiText.Translate("Оно будет удалено у всех участников переписки. Отменить это действие нельзя."),
					UiText.Translate("Удалить"), UiText.Translate("Отмена"));
			}
			finally { SetShade(false); }
			if (!confirmed) return;
			// Preview deletion blanks the text, reply and reactions and marks the message Deleted,
			// going through ApplyChatMessage instead of message.Apply.
			if (preview) { ApplyChatMessage(message, message.Value with { Text = "", Deleted = true, Reply = null, Reactions = [] }); return; }
			await api.Send($"api/chats/{id}/messages/{message.Id}/delete", new { });
			// Cached images are forgotten only after Send returns; if the request throws, they
			// stay cached.
			foreach (var image in message.Images) ChatImagesCache.Forget(id, image.Id, true);
			messageRevision = -1; if (chatSession is not null && currentChat == id) await RefreshChangedMessages(0, chatSession.Token);
		});
	}

	private void SearchChat_Click(object sender, RoutedEventArgs e)
	{
		// Search opens only when a chat is selected.
		if (currentChat is null) return;
		MessageSearchPanel.Visibility = Visibility.Visible;
		MessageSearchInput.Focus();
	}

	private void CloseMessageSearch()
	{
		MessageSearchPanel.Visibility = Visibility.Collapsed;
		MessageSearchInput.Text = "";
		ClearSearchResults();
	}

	private void ClearSearchResults()
	{
		// Incrementing searchGeneration marks every earlier search as a previous generation before
		// its results are cleared.
		searchGeneration++;
		findingMessages = false;
		searchedText = "";
		searchResults.Clear();
		MessageSearchResults.ItemsSource = null;
		MoreSearchResults.Visibility = Visibility.Collapsed;
	}

	private void MessageSearch_TextChanged(object sender, TextChangedEventArgs e)
	{
		// TextChanged can fire before the named controls exist, and also from CloseMessageSearch
		// clearing the text after collapsing the panel; both cases return here.
		if (
			MessageSearchPanel is not { Visibility: Visibility.Visible } || MessageSearchResults is null
		) return;
		ClearSearchResults();
		// The hint counts trimmed characters, so " a " counts as 1 and still shows the
		// minimum-length hint.
		MessageSearchHint.Text = MessageSearchInput.Text.Trim().Length < 2 ? UiText.Translate("Введите минимум 2 символа") : "";
	}

	private void CloseSearch_Click(object sender, RoutedEventArgs e) => CloseMessageSearch();

	private async void MessageSearch_KeyDown(object sender, KeyEventArgs e)
	{
		// Enter starts a fresh search (false) and is marked handled so it goes no further; Escape
		// closes the panel; other keys do nothing.
		if (e.Key == Key.Enter)
		{
			e.Handled = true;
			await Run(() => FindMessages(false));
			return;
		}
		if (e.Key != Key.Escape) return;
		CloseMessageSearch();
	}

	private async void FindMessages_Click(object sender, RoutedEventArgs e) => await Run(() => FindMessages(false));

	/// <summary>
	/// Passing true asks FindMessages for further results rather than a new search.
	/// </summary>
	private async void MoreSearch_Click(object sender, RoutedEventArgs e) => await Run(() => FindMessages(true));

	private async void SearchResult_Changed(object sender, SelectionChangedEventArgs e)
	{
		// Selecting a result jumps the chat history to that message id.
		if (MessageSearchResults.SelectedItem is
			Rentaro.Core.ChatMessage message
		)
			await Run(() => NavigateHistory(message.Id));
	}

	private Task RefreshGameIcons(PlayGame[] games, CancellationToken ct)
	{
		// The artwork sync is created once and reused; its callback ignores results that arrive
		// after the window is disposed.
		artworkSync ??= new GameArtworkSync(gameIcons.Sync, images =>
		{
			if (!disposed)
			{
				GameArtwork.SetRemote(images);
				PlayScreen.RefreshArtwork();
			}
		});
		return artworkSync.Refresh(games, ct);
	}

	private void EnsurePlayOwner(Guid id)
	{
		// Calling again with the same user is a no-op. A different user resets all per-user play
		// state and gets a new client id, which in-flight refreshes compare against.
		if (playOwner == id) return;
		playOwner = id;
		playClient = Guid.NewGuid();
		playHeartbeatAt = default;
		playSnapshot = null;
		PlayScreen.ResetFeed();
		playNotices.Clear();
		playPrepared.Clear();
		subscriptionNotified = false;
		reportedActivity = null;
		activityRefreshAt = default;
		catalogueRefreshAt = default;
	}

	private void ApplyGameDetectionSettings()
	{
		PlayScreen.SetDetectionEnabled(settings.DetectRunningGames);
		// The monitor runs only when the setting is on and activity is not paused.
		if (runningGames is not null) runningGames.Enabled = settings.DetectRunningGames && !activityPaused;
		if (!settings.DetectRunningGames || activityPaused)
		{
			detectedGames = [];
			PlayScreen.UpdateDetection([]);
		}
		// Fire-and-forget report of the current list, which is empty if detection was just turned
		// off or paused.
		if (!preview) _ = ReportActivity(detectedGames);
		runningGames?.RequestScan();
	}

	private void StartGameDetectionSession()
	{
		activityPaused = false;
		// Bumping the epoch makes Changed callbacks queued under the old epoch return without
		// updating the screen.
		Interlocked.Increment(ref activityEpoch);
		catalogueRefreshAt = default;
		reportedActivity = null;
		activityRefreshAt = default;
		ApplyGameDetectionSettings();
	}

	private void ResetGameDetectionSession()
	{
		artworkSync?.Cancel();
		activityPaused = true;
		Interlocked.Increment(ref activityEpoch);
		activityPending = false; detectedGames = []; detectedActivity = null;
		// Clearing playOwner makes the next EnsurePlayOwner perform a full reset, even for the
		// same user.
		reportedActivity = null; activityRefreshAt = default; playOwner = null;
		playClient = Guid.NewGuid(); playHeartbeatAt = default; playSnapshot = null;
		PlayScreen.ResetFeed();
		playNotices.Clear(); playPrepared.Clear(); subscriptionNotified = false;
		catalogueRefreshAt = default;
		if (runningGames is not null)
		{
			// Clearing the catalogue as well as disabling the monitor leaves it nothing to match
			// until PollPlay loads the catalogue again.
			runningGames.Enabled = false; runningGames.SetCatalogue([]);
		}
		PlayScreen.UpdateDetection([]);
	}

	private void InitializePlayFeatures()
	{
		PlayScreen.SetDetectionEnabled(settings.DetectRunningGames);
		if (!preview)
		{
			// Remote artwork starts as an empty dictionary until the first sync.
			GameArtwork.SetRemote(new Dictionary<string, ImageSource>());
			runningGames = new RunningGameMonitor(settings.DetectRunningGames);
			runningGames.Changed += games =>
			{
				// The epoch is read on the monitor's thread before marshalling, so the UI-thread
				// check detects any reset or restart that happened in between.
				var epoch = Interlocked.Read(ref activityEpoch);
				if (Dispatcher.HasShutdownStarted) return;
				Dispatcher.BeginInvoke(new Action(async () =>
				{
					if (disposed || activityPaused || epoch != activityEpoch) return;
					// Detected games are shown only while the setting is on.
					PlayScreen.UpdateDetection(settings.DetectRunningGames ? games : []);
					await ReportActivity(games);
				}));
			};
		}
		PlayScreen.ExecuteCommand = ExecutePlay;
		PlayScreen.InviteFriends = InvitePlayFriends;
		// The participant popup opens only while the user has joined a play call.
		PlayScreen.VoiceParticipantRequested += (anchor, id) => { if (state?.Call is { Joined: true, Play: true }) ShowParticipant(anchor, id); };
		PlayScreen.LoadPage = LoadPlayPage;
		PlayScreen.LeaveVoice = async () =>
		{
			if (state?.Call is not { Joined: true, Play: true } || !ThemedDialog.Confirm(this, UiText.Translate("Выйти из комнаты?"), UiText.Translate("Голосовой вызов и активная игра будут завершены у всех участников."), UiText.Translate("Выйти"), UiText.Translate("Остаться"))) return;
			// The call can end while the dialog is open.
			if (state?.Call is { } call) await ExecutePlay(new PlayCommand(Guid.NewGuid(), "cancel", call.PlayStateVersion));
		};
		PlayScreen.BlockPerson = async id =>
		{
			if (!ThemedDialog.Confirm(this, UiText.Translate("Заблокировать участника?"), UiText.Translate("Новые заявки будут недоступны. Вы останетесь в текущей комнате; можно выйти или исключить участника, если вы ведущий."), UiText.Translate("Заблокировать"), UiText.Translate("Отмена"))) return;
			// After blocking, the play page is reloaded.
			await api.Send("api/profiles/blocks/" + id); await LoadPlayPage();
		};
	}

	private async Task InvitePlayFriends(Guid? preselected)
	{
		// Only the room leader can invite, and only while play is enabled for the user and in the
		// snapshot.
		if (
			state?.PlayEnabled is not true || playSnapshot?.Enabled is not true ||
			playSnapshot.Lobby is not { } room || state.Me.Id != room.Leader
		) throw new InvalidOperationException(UiText.Translate("Приглашать друзей может ведущий комнаты."));
		// User, token and client id are captured here and compared after the dialog closes,
		// because state can change while it is open.
		var actor = state.Me.Id; var token = api.Token; var client = playClient;
		var game = playSnapshot.Games.FirstOrDefault(g => g.Id == room.Preferences.Game && g.Enabled) ??
			throw new InvalidOperationException(UiText.Translate("Эта игра сейчас недоступна для приглашений."));
		var currentInvitations = playSnapshot.Requests.Where(r => r.Kind == "invite" && r.Status == "pending" && r.SessionId == room.Id && r.Sender == actor).ToArray();
		// Example: capacity 4, 2 confirmed, 1 reserved and 1 pending invite give 2 + 1 + 1 + 1 =
		// 5, so capacity becomes 5. If the game's MaxPartySize is 4, this throws.
		var capacity = Math.Max(room.Capacity, room.Confirmed + room.Reserved + currentInvitations.Length + 1);
		if (capacity > game.MaxPartySize)
			throw new InvalidOperationException(UiText.Translate("Нет свободных мест для новых приглашений."));
		// Members, pending invitees and the user themself cannot be picked in the dialog.
		var blocked = room.Members.Select(m => m.Id).Concat(currentInvitations.Select(r => r.Recipient)).Append(actor).ToArray();
		Guid? selected;
		SetShade(true);
		try
		{
			selected = ThemedDialog.InvitePlayFriend(this, state.Friends, blocked,
				game.Name, room.Capacity, capacity, preselected);
		}
		finally { SetShade(false); quietSince = DateTimeOffset.UtcNow; }
		if (selected is null) return;
		// Everything checked before the dialog is checked again against the latest snapshot; any
		// change of user, token, client, room, leader or game aborts.
		if (actor != state?.Me.Id || token != api.Token || client != playClient || state?.PlayEnabled is not true ||
			playSnapshot?.Enabled is not true || playSnapshot.Lobby is not { } latest ||
			latest.Id != room.Id || latest.Leader != actor || latest.Preferences.Game != room.Preferences.Game)
			throw new InvalidOperationException(UiText.Translate("Комната изменилась. Откройте приглашения заново."));
		var person = state.Friends.FirstOrDefault(p => p.Id == selected.Value) ??
			throw new InvalidOperationException(UiText.Translate("Друг сейчас недоступен для приглашения."));
		if (!ThemedDialog.CanInviteToPlay(person))
			throw new InvalidOperationException(UiText.Translate("Друг сейчас недоступен для приглашения."));
		var latestCurrentInvitations = playSnapshot.Requests.Where(r => r.Kind == "invite" && r.Status == "pending" && r.SessionId == latest.Id && r.Sender == actor).ToArray();
		if (latest.Members.Any(m => m.Id == selected) || latestCurrentInvitations.Any(r => r.Recipient == selected))
			throw new InvalidOperationException(UiText.Translate("Друг уже в комнате или приглашение уже отправлено."));
		var latestMaxPartySize = playSnapshot.Games.FirstOrDefault(g => g.Id == latest.Preferences.Game && g.Enabled)?.MaxPartySize ?? 0;
		// Capacity never drops below what the dialog showed, and the seat count is rechecked with
		// the latest pending invitations.
		var latestCapacity = Math.Max(latest.Capacity, capacity);
		if (latestCapacity > latestMaxPartySize || latest.Confirmed + latest.Reserved +
			latestCurrentInvitations.Length + 1 > latestCapacity)
			throw new InvalidOperationException(UiText.Translate("Число свободных мест изменилось. Откройте приглашения заново."));
		// The command carries the latest room version.
		await PlayScreen.SendRoomInvitation(new PlayCommand(Guid.NewGuid(), "invite",
			latest.Version, latest.Id, PeerId: selected, Capacity: latestCapacity));
	}

	private async void PlayNav_Click(object sender, RoutedEventArgs e)
	{
		await Run(async () =>
		{
			Navigate("play");
			await LoadPlayPage();
		});
	}

	private async Task PollPlay(CancellationToken ct)
	{
		while (!ct.IsCancellationRequested)
		{
			try
			{
				// A null state also fails the check against false, so polling waits while signed
				// out or during onboarding.
				if (api.Token is null || state?.NeedsOnboarding != false)
				{
					await Task.Delay(1000, ct); continue;
				}
				EnsurePlayOwner(state.Me.Id);
				if (DateTimeOffset.UtcNow >= catalogueRefreshAt)
				{
					// The deadline is set to 30 seconds first, so a failed catalogue request
					// retries after 30 seconds; success pushes it to 5 minutes.
					catalogueRefreshAt = DateTimeOffset.UtcNow.AddSeconds(30);
					try { var catalogue = await api.GetGameCatalogue(ct); if (ct.IsCancellationRequested) break; runningGames?.SetCatalogue(catalogue.Games); RefreshGameIcons(playSnapshot?.Games ?? catalogue.Games, ct); catalogueRefreshAt = DateTimeOffset.UtcNow.AddMinutes(5); }
					catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
					catch (Exception ex) { AppDiagnostics.Record(ex); }
				}
				// A sign-out during the catalogue request leaves no state.
				if (state is null) continue;
				if (!state.PlayEnabled)
				{ PlayScreen.ResetFeed(); playSnapshot = null; await Task.Delay(5000, ct); continue; }
				await RefreshPlay(state, ct);
				// The loop waits until the next heartbeat is due, or 5 seconds if it is already
				// due.
				var wait = playHeartbeatAt > DateTimeOffset.UtcNow ? playHeartbeatAt - DateTimeOffset.UtcNow : TimeSpan.FromSeconds(5);
				await api.WaitForPlayChange(wait, ct, vm.ShowPlay);
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
			catch (Exception ex)
			{
				AppDiagnostics.Record(ex); try { await Task.Delay(5000, ct); } catch (OperationCanceledException) { break; }
			}
		}
	}

	private async Task RefreshPlay(StateView next, CancellationToken ct)
	{
		if (!next.PlayEnabled) return;
		// playGate lets only one refresh run at a time.
		await playGate.WaitAsync(ct);
		try
		{
			if (state?.Me.Id != next.Me.Id || !state.PlayEnabled) return;
			EnsurePlayOwner(next.Me.Id);
			var client = playClient;
			var owner = next.Me.Id;
			var token = api.Token;
			var includeFeed = vm.ShowPlay;
			var offset = PlayScreen.RefreshOffset;
			// Legacy pagination always requests 5 items.
			var limit = PlayScreen.LegacyPagination ? 5 : PlayScreen.FeedLimit;
			PlaySnapshot snapshot;
			// A heartbeat is sent only when due; otherwise a plain GetPlay read is used and the
			// heartbeat schedule stays unchanged.
			if (DateTimeOffset.UtcNow >= playHeartbeatAt)
			{
				snapshot = await api.Heartbeat(new PlayHeartbeat(playClient, offset, limit, PlayScreen.LanguageFilter, PlayScreen.GameFilter, includeFeed), ct);
				if (client != playClient || owner != state?.Me.Id || token != api.Token) return;
				if (state?.PlayEnabled != true) return;
				playHeartbeatAt = NextPlayHeartbeat(snapshot, includeFeed);
			}
			else snapshot = await api.GetPlay(offset, limit, ct, PlayScreen.LanguageFilter, PlayScreen.GameFilter, includeFeed);
			// The result is discarded if the client id, user or token changed during the request,
			// for example after a sign-out or an account switch.
			if (client != playClient || owner != state?.Me.Id || token != api.Token) return;
			if (state?.PlayEnabled != true) return;
			// With the feed hidden, only the user's own room is tracked, with a page size of 5.
			if (includeFeed) ApplyFetchedPlay(snapshot, limit, offset);
			else ApplyPlay(snapshot, 5, false, trackOwnRoom: true);
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
		catch (Exception ex)
		{
			AppDiagnostics.Record(ex); if (vm.ShowPlay) ShowNotice(UiText.Translate("Не удалось обновить комнаты"), UiText.Translate("Проверьте соединение и нажмите «Играть» для повтора."));
		}
		finally { playGate.Release(); }
	}

	private static DateTimeOffset NextPlayHeartbeat(PlaySnapshot snapshot, bool includeFeed)
	{
		// The short interval applies while the feed is shown, a lobby exists, a request is pending
		// or a subscription is active. Otherwise the idle interval is used if it is positive.
		// Example: idle, with HeartbeatSeconds 10 and IdleHeartbeatSeconds 0, gives 10, and any
		// result below 1 second is raised to 1.
		var interval = includeFeed || snapshot.Lobby is not null || snapshot.Requests.Any(r => r.Status == "pending") ||
			snapshot.SubscriptionUntil > snapshot.ServerTime
			? snapshot.HeartbeatSeconds
			: snapshot.IdleHeartbeatSeconds > 0 ? snapshot.IdleHeartbeatSeconds : snapshot.HeartbeatSeconds;
		return DateTimeOffset.UtcNow.AddSeconds(Math.Max(1, interval));
	}
}
