/*
 * Window actions for friend notes, presence, navigation, image-draft buttons, upload progress,
 * conversation removal and forwarding diagnostic errors into a channel. Server requests made here
 * are skipped when preview is set. Where a change must be reflected locally, the code either
 * reloads state from the server or edits the view model and fields directly.
 */
using Rentaro.Core;
using Rentaro.Desktop;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Rentaro.Wpf;
public partial class MainWindow
{

		async Task FriendNote(Person person)
		{
			using var session = new AccountSessionApi(api);
			string? value;
			// The shade covers the window only while the modal dialog is open, and the finally
			// block lifts it even if the dialog throws.
			SetShade(true);
			try
			{
				value = ThemedDialog.FriendNote(
					this,
					person.Username,
					state?.Preferences?.Notes.FirstOrDefault(n => n.FriendId == person.Id)?.Text ?? "");
			}
			finally
			{
				SetShade(false);
			}
			// A null value means the dialog was cancelled, so nothing is sent.
			if (value is null || preview) return;
			await session.Send($"api/friends/{person.Id}/note", new NoteInput(value));
			// The full state is reloaded after saving so that the refreshed preferences include
			// the new note.
			state = await session.Get<StateView>("api/state");
			RefreshState(state);
		}
    async Task SetPresence(string mode, int hours)
    {
        using var session = new AccountSessionApi(api);
        // When no settings are loaded yet, the defaults are online mode with no expiry.
        var current = state?.PresenceSettings ?? new PresenceInput("online", 0, false, "22:00", "08:00", "UTC", 0);
        // For any mode other than "dnd", PresencePolicy decides how long to skip the current
        // schedule; for "dnd" the skip stays 0.
        var skip = mode != "dnd" ? PresencePolicy.SkipCurrentSchedule(current, DateTimeOffset.UtcNow) : 0;
        // Until is stored as Unix seconds. For example, hours = 2 at 1,000,000 gives 1,007,200,
        // while hours = 0 gives 0.
        var body = current with { Mode = mode, Until = hours > 0 ? DateTimeOffset.UtcNow.AddHours(hours).ToUnixTimeSeconds() : 0, SkipUntil = skip };
        if (!preview)
            await session.Send("api/profiles/presence", body);
        vm.PresenceMode = mode;
        settings.ServerPresence = body;
    }
    async Task OpenFriendOnline(Person? friend)
    {
        // A direct chat opens only for someone in the friends list; otherwise the friends page
        // opens, unfiltered and showing online people only.
        if (friend != null && state?.Friends.Any(p => p.Id == friend.Id) == true) await Run(() => DirectChat(friend.Id, friend.Username)); else
        {
            vm.FriendsSearch = "";
            vm.OnlineOnly = true;
            Navigate("friends");
        }
    }
    async Task NavigateMessage(ReplyQuote? message)
    { if (message != null) await NavigateHistory(message.Id); }

    void AddImageDraftActions(Guid id, ImageDraftSet set, ImageDraft item, Panel actions)
    {
        Button AddButton(string label, string glyph)
        {
            var button = new Button
            {
                Content = glyph,
                Width = 32,
                Height = 32,
                Padding = new Thickness(0),
                FontSize = 16,
                ToolTip = UiText.Translate(label),
                IsEnabled = !set.Preparing && !set.PostAttempted
            };
            button.SetResourceReference(FrameworkElement.StyleProperty, "IconButton");
            AutomationProperties.SetName(button, UiText.Translate(label));
            actions.Children.Add(button);
            return button;
        }
        AddButton("Изменить изображение", "✎").Click += async (_, _) => await Run(() => ReplaceImage(id, set, item));
        AddButton("Удалить изображение", "✕").Click += async (_, _) => await Run(() => RemoveImage(id, set, item));
    }

    Action<double> ImageUploadProgress(Guid id, ImageDraftSet set, ImageDraft item, CancellationTokenSource cancel) => value =>
    {
        // Stale reports are ignored, whether they come from a replaced or cancelled upload or
        // arrive after the item has finished uploading.
        if (set.UploadCancel != cancel || cancel.IsCancellationRequested || item.Uploaded != null) return;
        item.Progress = value;
        // A value of 1 means the bytes are sent, so the status switches to processing.
        item.Status = value >= 1 ? "Обработка…" : "Загрузка…";
        // The drafts are redrawn only when this chat is the one on screen.
        if (currentChat == id)
            RefreshImageDrafts();
    };

    RoutedEventHandler RemoveConversationHandler(Guid chatId, CancellationToken token) => async (_, _) => await Run(async () =>
    {
        if (token.IsCancellationRequested || !vm.Conversations.Any(c => c.Id == chatId)) return;
        if (currentChat == chatId && sending)
        {
            ShowNotice(UiText.Translate("Подождите"), UiText.Translate("Дождитесь завершения отправки сообщения."), false, false);
            return;
        }
        if (!ThemedDialog.Confirm(this, UiText.Translate("Удалить переписку из списка?"), UiText.Translate("Переписка скроется только у вас. У остальных участников она сохранится."), UiText.Translate("Удалить"), UiText.Translate("Отмена")))
            return;
        // Cancellation is checked again because it may have happened while the confirm dialog was
        // open.
        if (token.IsCancellationRequested) return;
        if (!preview)
            await api.Send($"api/chats/{chatId}", null, true, token);
        if (token.IsCancellationRequested) return;
        // Removing the open chat tears down its session and clears the view, so the window returns
        // to the empty "choose a conversation" state.
        if (currentChat == chatId)
        {
            chatSession?.Cancel();
            chatSession?.Dispose();
            chatSession = null;
            chat = null;
            currentChat = null;
            chatLoaded = chatLoading = false;
            vm.Messages.Clear();
            vm.CanSend = false;
            vm.Title = UiText.Translate("Выберите переписку");
            vm.Subtitle = "";
            ReadOnlyHint.Visibility = Visibility.Collapsed;
            RefreshImageDrafts();
            UpdateEmpty();
        }
        var removed = vm.Conversations.FirstOrDefault(c => c.Id == chatId);
        if (removed != null)
            vm.Conversations.Remove(removed);
        ForgetOrganisedConversation(chatId);
    });

    void WatchSafeErrors(Channel<(Guid, string, string)> queue)
    {
        void Report(string code, string component)
        {
            // Work is posted to the Dispatcher before the code reads window fields or writes to
            // the queue.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // An error is recorded only while the window is alive, a token is set and state is
                // loaded, because the entry needs the current user's Id.
                if (!disposed && api.Token != null && state != null)
                {
                    supportLastError = (code, component);
                    queue.Writer.TryWrite((state.Me.Id, code, component));
                }
            }));
        }
        AppDiagnostics.SafeError += Report;
        // On close, the handler unsubscribes and the writer is completed, which lets readers of
        // the channel finish.
        Closed += (_, _) =>
        {
            AppDiagnostics.SafeError -= Report;
            queue.Writer.TryComplete();
        };
    }
}
