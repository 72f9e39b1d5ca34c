/*
 * Organisation and quick-navigation features of the main window. It covers favourite friends,
 * pinned chats, saved and pinned messages, joining a friend's game room, and the Ctrl+K switcher
 * with its keyboard reference. Organisation changes build a new organisationPreferences record and
 * pass it to SaveOrganisation. Message marks go to the service, or in preview mode are applied
 * locally through MessagePreview and previewSavedMessages. Open library windows are tracked in
 * organisationLibraries and keyed by a (pinned, chatId) Tag, so updates and reloads reach the
 * right list. The one open switcher is held in quickSwitcher and closed whenever the API token
 * changes.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Rentaro.Core;
using System.IO.Compression;
using Rentaro.LiveKit;
using System.Collections;
using Rentaro.Desktop;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows.Resources;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Media = System.Windows.Media;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using DataFormats = System.Windows.DataFormats;
using DateTime = System.DateTime;
using DragEventArgs = System.Windows.DragEventArgs;
using IDataObject = System.Windows.IDataObject;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace Rentaro.Wpf;

public partial class MainWindow
{
    internal ChatImageCache ChatImagesCache { get; private set; }

    public string CaptureDirectory { get; set; }

    public bool LoginPreview { get; set; }

    public bool FriendsPreview { get; set; }

    /// <summary>
    /// Toggles the friend's id in FavoriteFriends, but only for ids that are in the current friend
    /// list. Removing an id can never grow the list. Adding one to a list already at
    /// MaximumIdsPerList makes Length one over the cap, so the method returns quietly and nothing
    /// is saved.
    /// </summary>
    private void ToggleFavoriteFriend(Guid friend)
    {
        if (!EnsureOrganisationAccount()
            || !vm.Friends.Any(person => person.Id == friend)) return;
        var favorites = organisationPreferences!.FavoriteFriends;
        var updated = favorites.Contains(friend)
            ? favorites.Where(item => item != friend).ToArray()
            : favorites.Append(friend).ToArray();
        if (updated.Length > ConversationOrganisationStore.MaximumIdsPerList) return;
        // The with-expression copies the preferences record with only this list replaced, and
        // SaveOrganisation receives the whole new record.
        SaveOrganisation(organisationPreferences with { FavoriteFriends = updated });
    }

    /// <summary>
    /// Always adds the favourite toggle. The join entry appears only while the friend's
    /// CanJoinGameRoom flag, set by RefreshFriendGameActions, is true.
    /// </summary>
    private void AddOrganisationFriendActions(ContextMenu menu, PersonItem person)
    {
        if (!EnsureOrganisationAccount()
            || organisationOwner is not { } account) return;
        var favorite = new MenuItem { Header = person.FavoriteHint };
        favorite.Click += (_, _) => ToggleFavoriteFriend(person.Id);
        menu.Items.Add(favorite);
        if (!person.CanJoinGameRoom) return;
        var join = new MenuItem { Header = person.GameRoomHint };
        join.Click += (_, _) =>
        {
            // The room is looked up again at click time, so a room that filled up or closed after
            // the menu opened does nothing. The join command carries the room version seen in that
            // lookup.
            if (FriendGameRoom(person.Id) is { } room)
                _ = ExecutePlay(new PlayCommand(Guid.NewGuid(),
                    "join", room.Version,
                    room.Id, null, null, null));
        };
        menu.Items.Add(join);
    }

    /// <summary>
    /// Adds a toggle that pins or unpins the conversation, followed by a separator.
    /// </summary>
    private void AddOrganisationConversationActions(ContextMenu menu, ConversationItem item)
    {
        if (!EnsureOrganisationAccount()
            || organisationOwner is not { } account) return;
        var pin = new MenuItem { Header = item.PinHint };
        pin.Click += (_, _) =>
        {
            // The captured account is checked again when clicked, so a menu opened under one
            // account does nothing after the account changes. Clicks also do nothing if the chat
            // has left the list.
            if (!OrganisationAccountCurrent(account)
                || !vm.Conversations.Any(chat => chat.Id == item.Id)) return;
            var pins = organisationPreferences!.PinnedChats;
            var updated = pins.Contains(item.Id) ? pins.Where(id => id != item.Id).ToArray()
                : pins.Append(item.Id).ToArray();
            // Same cap rule as favourites: only an addition that would exceed MaximumIdsPerList is
            // dropped.
            if (updated.Length <= ConversationOrganisationStore.MaximumIdsPerList)
                SaveOrganisation(organisationPreferences with { PinnedChats = updated });
        };
        menu.Items.Add(pin);
        menu.Items.Add(new Separator());
    }

    private void ForgetOrganisedConversation(Guid chatId)
    {
        // The membership check avoids saving when the chat was never pinned.
        if (organisationPreferences!.PinnedChats.Contains(chatId))
            SaveOrganisation(organisationPreferences with
            { PinnedChats = organisationPreferences.PinnedChats.Where(id => id != chatId).ToArray() });
    }

    /// <summary>
    /// Returns null unless play is enabled and the user is not in a lobby. Otherwise it returns the
    /// first session that is recruiting, still published at the server's time, has a free seat, and
    /// counts the friend as a confirmed member. Reserved seats count as taken: capacity 4 with 2
    /// confirmed and 2 reserved gives 4 &lt; 4, which is false, so that room is skipped.
    /// </summary>
    private PlaySessionView? FriendGameRoom(Guid friend)
    {
        // Copying the field to a local keeps every check in the lambda on one snapshot, even if
        // playSnapshot is replaced meanwhile.
        var snapshot = playSnapshot;
        if (snapshot is not { Enabled: true, Lobby: null }) return null;
        return snapshot.Sessions.FirstOrDefault(room =>
            room.Recruiting && room.PublishedUntil > snapshot.ServerTime
            && room.Confirmed + room.Reserved < room.Capacity
            && room.Members.Any(member => member.Id == friend && member.Confirmed));
    }

    private void RefreshFriendGameActions()
    {
        // An offline friend never gets the join action, even when their room qualifies.
        foreach (var person in vm.Friends)
            person.CanJoinGameRoom = person.Online && FriendGameRoom(person.Id) is not null;
    }

    private async void JoinFriendGame_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: PersonItem person })
            await Run(() => JoinFriendGame(person.Id));
    }

    /// <summary>
    /// Checks again that the friend is online and that the room still qualifies. It switches to the
    /// play page only after the join command has been awaited.
    /// </summary>
    private async Task JoinFriendGame(Guid friend)
    {
        if (!EnsureOrganisationAccount()
            || FriendGameRoom(friend) is not { } room
            || !vm.Friends.Any(person => person.Id == friend && person.Online)) return;
        await ExecutePlay(new PlayCommand(Guid.NewGuid(), "join",
            room.Version, room.Id, null, null, null));
        Navigate("play");
    }

    private void SavedMessages_Click(object sender, RoutedEventArgs e) => OpenMessageLibrary(false);

    private void PinnedMessages_Click(object sender, RoutedEventArgs e) => OpenMessageLibrary(true);

    /// <summary>
    /// Opens the saved list (identity (false, null), one for the whole app) or the current chat's
    /// pinned list (identity (true, chatId), one per chat). A pinned list needs an open chat. A
    /// matching window that is already open is activated instead of opening a duplicate.
    /// </summary>
    private void OpenMessageLibrary(bool pinned)
    {
        if (!EnsureOrganisationAccount()
            || organisationOwner is not { } actor
            || (pinned && currentChat is null)) return;
        var chatId = currentChat;
        var chatTitle = chat?.Title ?? vm.Title;
        var identity = (pinned, pinned ? chatId : null);
        var existing = organisationLibraries.FirstOrDefault(window =>
            Equals(window.Tag, identity));
        if (existing is not null)
        {
            existing.Activate();
            return;
        }
        // In preview there is no account. Otherwise one session API built with the current token
        // is shared by the loader and the remove callback.
        var account = preview ? null
            : new AccountSessionApi(api, session?.Token ?? lifetime.Token);
        MessageLibraryWindow? window = null;
        // Arguments are a page loader taking an offset cursor, an open callback, a remove callback
        // that clears the mark (active false), and a flag. The flag is true for saved lists and,
        // for a pinned list, only when the chat's CanSend is true.
        window = new MessageLibraryWindow(pinned, async offset =>
            {
                // The actor is checked on every page load. A page requested after an account
                // change throws StaleSessionException instead of loading another account's data.
                var activeAccount = OrganisationAccountCurrent(actor)
                    ? account ?? new AccountSessionApi(api, session?.Token ?? lifetime.Token)
                    : throw new StaleSessionException();
                // The saved entries are kept only for the service's saved list, because their
                // ChatTitle is read per message below.
                var saved = preview || pinned ? null : await activeAccount.Saved(offset);
                // The preview lists its local copies, newest first, as the service would.
                IReadOnlyList<ChatMessage> messages = preview
                    ? [.. (pinned ? vm.Messages.Select(m => m.Value).Where(m => m.ChatId == chatId && m.Pinned) : previewSavedMessages.Values).OrderByDescending(m => m.Id)]
                    : pinned
                    ? await activeAccount.Pinned(chatId!.Value, offset)
                    : [.. saved!.Select(entry => entry.Message)];
                ObserveSavedAliases(messages);
                // A full page of 50 means more may follow. The next offset is the last message's
                // PinnedAt or SavedAt in Unix milliseconds. A shorter page returns null and ends
                // paging. For example, 50 saved messages give the 50th one's SavedAt as the
                // cursor, while 37 give null.
                // A saved message keeps the title the service gave its chat.
                return new MessageLibraryPage([.. messages.Select((m, i) => new MessageLibraryEntry(m, saved?[i].ChatTitle ?? vm.Conversations.FirstOrDefault(c => c.Id == m.ChatId)?.Name ?? chatTitle))], messages.Count == 50
                    ? pinned ? messages[^1].PinnedAt!.Value.ToUnixTimeMilliseconds() : messages[^1].SavedAt!.Value.ToUnixTimeMilliseconds()
                    : null);
            },
            message => OpenLibraryMessage(chatTitle, message),
            message => SetMessageOrganisation(message, pinned, false,
                account ?? new AccountSessionApi(api, session?.Token ?? lifetime.Token)),
            !pinned || chat?.CanSend == true)
        { Owner = this, Tag = identity };
        // Tracking the window lets ObserveOrganisationMessage and SetMessageOrganisation reach it.
        // Removing it on Closed lets a fresh window with the same identity open later.
        organisationLibraries.Add(window);
        window.Closed += (_, _) => organisationLibraries.Remove(window);
        window.Show();
    }

    /// <summary>
    /// Deleted messages get no organisation actions. Others can always be saved, but get a pin
    /// entry only when CanReact is true.
    /// </summary>
    private void AddOrganisationMessageActions(ContextMenu menu, MessageItem message)
    {
        if (message.Value.Deleted || !EnsureOrganisationAccount()
            || organisationOwner is not { } actor) return;
        var save = new MenuItem
        {
            Header = message.Value.Saved
                ? OrganisationText.T("Убрать из сохранённых", "Прибрати зі збережених", "Remove from saved")
                : OrganisationText.T("Сохранить сообщение", "Зберегти повідомлення", "Save message"),
        };
        // The new state is computed from message.Value when clicked, so the action toggles
        // whatever the message holds then, not what the header showed.
        save.Click += (_, _) => _ = SetMessageOrganisation(message.Value,
            false, !message.Value.Saved, new AccountSessionApi(
                api, session?.Token ?? lifetime.Token));
        menu.Items.Add(save);
        if (!message.CanReact) return;
        var pin = new MenuItem
        {
            Header = message.Value.Pinned
                ? OrganisationText.T("Открепить сообщение", "Відкріпити повідомлення", "Unpin message")
                : OrganisationText.T("Закрепить сообщение", "Закріпити повідомлення", "Pin message"),
        };
        pin.Click += (_, _) => _ = SetMessageOrganisation(message.Value,
            true, !message.Value.Pinned, new AccountSessionApi(
                api, session?.Token ?? lifetime.Token));
        menu.Items.Add(pin);
    }

    /// <summary>
    /// The pinned argument chooses the mark (pin or save), and active sets or clears it. Without an
    /// existing session API a new one is built from lifetime.Token, except in preview, where no API
    /// is needed.
    /// </summary>
    private async Task SetMessageOrganisation(ChatMessage message, bool pinned,
        bool active, AccountSessionApi? existingAccount = null)
    {
        if (!EnsureOrganisationAccount()
            || organisationOwner is not { } actorId) return;
        var account = existingAccount is null && !preview
            ? new AccountSessionApi(api, lifetime.Token)
            : existingAccount;
        try
        {
            // Preview edits only the chosen mark. Pinning with active true sets Pinned, stamps
            // PinnedAt with the current UTC time and PinnedBy with the actor. Unpinning nulls
            // both, and Saved and SavedAt stay as they were.
            var updated = preview
                ? MessagePreview(message with
                {
                    Saved = pinned ? message.Saved : active,
                    SavedAt = pinned ? message.SavedAt : active ? DateTimeOffset.UtcNow : null,
                    Pinned = pinned ? active : message.Pinned,
                    PinnedAt = !pinned ? message.PinnedAt : active ? DateTimeOffset.UtcNow : null,
                    PinnedBy = !pinned ? message.PinnedBy : active ? actorId : null
                })
                : account is null ? throw new StaleSessionException()
                : await account.SetMessageOrganisation(message.ChatId,
                    message.Id, pinned, active);
            if (updated is not null)
            {
                ObserveOrganisationMessage(updated);
                // The loaded timeline takes the new marks, and an open list the message now joins reloads.
                ObserveSavedAliases([updated]);
                // Only a newly set mark triggers a reload. The tag tuple matches
                // OpenMessageLibrary's identity: (false, null) for saved, or (true, chatId) for
                // that chat's pins.
                if (active)
                    foreach (var window in organisationLibraries.Where(window => Equals(window.Tag, (pinned, pinned ? updated.ChatId : (Guid?)null))).ToArray())
                        window.Invalidate();
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception) when (exception is UnauthorizedAccessException or ServiceException { StatusCode: System.Net.HttpStatusCode.Forbidden })
        {
            BeginApplicationReset(OrganisationText.T("Сессия больше не действует",
                "Сесію більше не діє", "This session is no longer active"));
        }
        catch (ServiceException exception) when (exception.Message == "PINNED_MESSAGES_FULL")
        {
            ThemedDialog.Notice(this, OrganisationText.T("Закрепление", "Закріплення", "Pinning"),
                OrganisationText.T($"В чате может быть до {MessageItem.PinnedMessageLimit} закреплённых сообщений.",
                    $"У чаті може бути до {MessageItem.PinnedMessageLimit} закріплених повідомлень.",
                    $"A chat can have up to {MessageItem.PinnedMessageLimit} pinned messages."));
        }
        catch (ServiceException exception)
        {
            ThemedDialog.Notice(this, OrganisationText.T("Сохранённые сообщения",
                "Збережені повідомлення", "Saved messages"), VisibleApiMessage(exception));
        }
    }

    /// <summary>
    /// Entries in previewSavedMessages are keyed by (chatId, messageId). A deleted message is
    /// removed and an existing entry is replaced, but entries are never added here.
    /// </summary>
    private void ObserveOrganisationMessage(ChatMessage updated)
    {
        var locator = (updated.ChatId, updated.Id);
        if (updated.Deleted) previewSavedMessages.Remove(locator);
        else if (previewSavedMessages.ContainsKey(locator))
            previewSavedMessages[locator] = updated;
        // Iterates over a copy, so windows may leave organisationLibraries during the loop without
        // disturbing it.
        foreach (var window in organisationLibraries.ToArray())
            window.Observe(updated);
    }

    /// <summary>
    /// Hooks window-wide shortcuts on the tunnelling PreviewKeyDown, so they are seen before the
    /// focused control. Keys are ignored once handled, while signed out, or while settings are
    /// open. Modifiers must match exactly, so Ctrl+Shift+K does not open the switcher.
    /// </summary>
    private void InitializeQuickNavigation()
    {
        PreviewKeyDown += (_, e) =>
        {
            if (e.Handled || !vm.SignedIn || settingsOpen) return;
            if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                OpenQuickSwitcher();
            }
            else if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control && vm.ShowChat && currentChat is not null)
            {
                e.Handled = true;
                SearchChat_Click(this, new RoutedEventArgs());
            }
            else if (e.Key == Key.F1 && Keyboard.Modifiers == ModifierKeys.None
                     || (e.Key == Key.OemQuestion && Keyboard.Modifiers == ModifierKeys.Control))
            {
                e.Handled = true;
                ShowKeyboardReference();
            }
        };
        // A token change closes the switcher. The subscription is removed when the window closes,
        // so the API no longer holds this handler.
        api.TokenChanged += NavigationCredentialsChanged;
        Closed += (_, _) =>
        {
            api.TokenChanged -= NavigationCredentialsChanged;
            CloseQuickSwitcher();
        };
    }

    /// <summary>
    /// Closing is queued on the window's dispatcher, so it runs on the UI thread whatever thread
    /// raises TokenChanged.
    /// </summary>
    private void NavigationCredentialsChanged() =>
        Dispatcher.BeginInvoke(CloseQuickSwitcher);

    private void CloseQuickSwitcher()
    {
        quickSwitcher?.Close();
        quickSwitcher = null;
    }

    private void QuickNavigate_Click(object sender, RoutedEventArgs e) => OpenQuickSwitcher();

    /// <summary>
    /// An open, loaded switcher is focused instead of opening a second one.
    /// </summary>
    private async void OpenQuickSwitcher()
    {
        if (!vm.SignedIn || settingsOpen) return;
        if (quickSwitcher is { IsLoaded: true })
        {
            quickSwitcher.Focus();
            return;
        }
        var window = new QuickSwitcherWindow(QuickDestinations()) { Owner = this };
        quickSwitcher = window;
        // The field is cleared only if it still points at this window, so a late Closed from an
        // older switcher cannot drop a newer one.
        window.Closed += (_, _) => { if (ReferenceEquals(quickSwitcher, window)) quickSwitcher = null; };
        await window.ShowCentered();
    }

    /// <summary>
    /// The iterator is lazy: the conversation and friend lists are read when the switcher
    /// enumerates it. Keys are prefixed by kind ("chat/", "friend/", "setting/") followed by the id
    /// or target, and each action switches page before opening the item.
    /// </summary>
    private IEnumerable<QuickDestination> QuickDestinations()
    {
        foreach (var item in vm.Conversations)
        {
            var id = item.Id;
            yield return new QuickDestination("chat/" + id, "chat",
                item.Name, Text("Переписка", "Листування", "Conversation"), "message-square-text", () =>
                {
                    Navigate("messages");
                    return OpenSidebarItem(item);
                });
        }
        foreach (var item in vm.Friends)
        {
            var id = item.Id;
            yield return new QuickDestination("friend/" + id, "friend",
                item.Name, item.Online ? UiText.Translate("В сети") : UiText.Translate("Не в сети"), "user", () =>
                {
                    Navigate("friends");
                    return OpenSidebarItem(item);
                });
        }
        // Each target string is passed unchanged to ShowSettings to choose the settings section.
        foreach (var (target, title, subtitle) in new[]
        {
            ("audio", Text("Микрофон и голос", "Мікрофон і голос", "Microphone and voice"), Text("Звук, шумоподавление, громкость", "Звук, шумозаглушення, гучність", "Audio, noise reduction, volume")),
            ("hotkeys", Text("Горячие клавиши", "Гарячі клавіші", "Keybinds"), Text("Клавиша для разговора и микрофона", "Клавіша для розмови й мікрофона", "Push to talk and mute")),
            ("notifications", Text("Уведомления", "Сповіщення", "Notifications"), Text("Не беспокоить, друзья в сети", "Не турбувати, друзі в мережі", "Do not disturb, online friends")),
            ("sounds", Text("Звуки событий", "Звуки подій", "Event sounds"), Text("Звонки и сообщения", "Дзвінки та повідомлення", "Calls and messages")),
            ("app", Text("Вид и язык приложения", "Вигляд і мова застосунку", "Appearance and language"), Text("Размер текста, плотность, анимации", "Розмір тексту, щільність, анімації", "Text size, density, animations"))
        })
            yield return new QuickDestination("setting/" + target, "setting",
                title, subtitle, "settings", () => { ShowSettings(target); return Task.CompletedTask; });
        yield return new QuickDestination("friends", "action", UiText.Translate("Друзья"),
            Text("Открыть список друзей", "Відкрити список друзів", "Open your friends"), "users", () => { Navigate("friends"); return Task.CompletedTask; });
        yield return new QuickDestination("saved", "action", Text("Сохранённые сообщения", "Збережені повідомлення", "Saved messages"),
            Text("Ваши сохранённые сообщения", "Ваші збережені повідомлення", "Your saved messages"), "bookmark", () =>
        {
            SavedMessages_Click(this, new RoutedEventArgs());
            return Task.CompletedTask;
        });
        yield return new QuickDestination("keyboard", "action", Text("Сочетания клавиш", "Сполучення клавіш", "Keyboard shortcuts"),
            Text("Быстрые действия Dranodex", "Швидкі дії Dranodex", "Dranodex shortcuts"), "keyboard", () =>
        {
            ShowKeyboardReference();
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// The Ctrl+K, Ctrl+F and F1 behaviour listed here matches InitializeQuickNavigation. The same
    /// reference is given in Russian, Ukrainian and English, and each copy must be edited alongside
    /// the others.
    /// </summary>
    private void ShowKeyboardReference() => ThemedDialog.Notice(this,
        QuickSwitcherWindow.T("Сочетания клавиш", "Сполучення клавіш", "Keyboard shortcuts"),
        QuickSwitcherWindow.T(
            "Ctrl+K — друг, чат или настройка\nCtrl+F — поиск в открытом чате\nEnter — отправить сообщение\nShift+Enter — новая строка\nEsc — закрыть меню или просмотр\n\nВ просмотре изображений:\nКолесо мыши — масштаб\nCtrl+C — копировать\nCtrl+S — сохранить\nF — вписать; 0 — размер 100%\n← → — предыдущее / следующее\n\nКлавиши микрофона настраиваются в разделе «Горячие клавиши».",
            "Ctrl+K — друг, чат або налаштування\nCtrl+F — пошук у відкритому чаті\nEnter — надіслати повідомлення\nShift+Enter — новий рядок\nEsc — закрити меню або перегляд\n\nУ перегляді зображень:\nКоліщатко миші — масштаб\nCtrl+C — копіювати\nCtrl+S — зберегти\nF — вписати; 0 — розмір 100%\n← → — попереднє / наступне\n\nКлавіші мікрофона налаштовуються в розділі «Гарячі клавіші».",
            "Ctrl+K — friend, chat or setting\nCtrl+F — search the open chat\nEnter — send a message\nShift+Enter — new line\nEsc — close a menu or viewer\n\nIn the image viewer:\nMouse wheel — zoom\nCtrl+C — copy\nCtrl+S — save\nF — fit; 0 — 100% size\n← → — previous / next\n\nConfigure microphone keys in Keybinds."));
}
