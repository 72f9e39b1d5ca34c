/*
 * Runs the main window's user commands: starting a call or inviting someone into the current one,
 * opening or creating a direct chat, and sending play actions. In preview mode each method stops
 * before any server call. ExecutePlay runs play actions one at a time through playGate. It
 * captures the play client, the current user and the API token before awaiting, and checks them
 * again after each reply, so a result that arrives after a sign-out or account change is dropped.
 * Failures become notices, or, for play actions, a feed refresh followed by a rethrow.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using Rentaro.Core;
using Rentaro.Desktop;
namespace Rentaro.Wpf;

public partial class MainWindow
{
    private async Task StartCallAsync(Guid user)
    {
        // Preview mode shows preview data and never reaches the API.
        if (preview) { LoadPreview(true); return; }
        var shareChatHistory = false;
        var inCall = state?.Call?.Joined == true;
        if (inCall)
        {
            // In a joined call, the dialog's answer decides whether chat history is shared. A null
            // answer means the dialog was dismissed and cancels the invite. The finally block
            // clears the shade on that early return too.
            SetShade(true); try { var choice = ThemedDialog.Invite(this, state.Friends.FirstOrDefault(f => f.Id == user)?.Username ?? UiText.Translate("Друг")); if (choice is null) { return; } shareChatHistory = choice.Value; }
            finally { SetShade(false); }
        }
        // This is read again after the dialog. It chooses between the invite endpoint, which adds
        // the user to the running call, and the endpoint that starts a new call.
        bool move = state?.Call?.Joined == true;
        var calleeName = state?.Friends.FirstOrDefault(f => f.Id == user)?.Username ?? chat?.Title ?? UiText.Translate("Собеседник");
        // The filter lets a cancellation through only when the window's lifetime token caused it.
        // Any other failure becomes a notice.
        try { await api.Send(move ? "api/calls/invite" : "api/calls", new CallInput(user, shareChatHistory), false, default); }
        catch (Exception exc) when (exc is not OperationCanceledException || !lifetime.IsCancellationRequested) {
            var message = AppDiagnostics.UserMessage(exc);
            // When the service reports the friend as offline, the generic text is replaced with a
            // message that names the callee.
            if (exc is ServiceException && exc.Message == "Друг сейчас не в сети.") { message = calleeName + UiText.Translate(" сейчас не в сети. Попробуйте позвонить позже."); }
            ShowNotice(move ? UiText.Translate("Не удалось пригласить в разговор") : UiText.Translate("Не удалось позвонить"), message);
        }
    }

    private async Task OpenFriendChatAsync(Guid friendId, string name)
    {
        // Preview mode opens a local summary built from the friend's id and name.
        if (preview) { await OpenChat(new ChatSummary(friendId, name, false, 0, null, 0, true, 0, null, 0, 0, null, null)); return; }
        // An existing direct chat with this user is reused, so no second one is created.
        var existing = state?.Chats?.FirstOrDefault(c => c.Direct && c.UserId == friendId);
        if (existing is not null) { await OpenChat(existing); return; }
        using var session = new AccountSessionApi(api, this.session?.Token ?? lifetime.Token);
        // Errors are ignored only after the session stops being current. While it is still current
        // they propagate.
        try { var created = await session.Post<ChatSummary>($"api/chats/direct/{friendId}"); await OpenChat(created); }
        catch (Exception) when (!session.IsCurrent) { }
    }

    private async Task ExecutePlay(PlayCommand command)
    {
        if (preview) throw new InvalidOperationException(UiText.Translate("Предпросмотр: серверные действия недоступны."));
        // A stored command with the same OperationId replaces the incoming one. A retry therefore
        // keeps a Replace flag the user already confirmed.
        if (playPrepared.TryGetValue(command.OperationId, out var prepared)) command = prepared;
        // A new request while the user's own join request is still pending needs confirmation. The
        // command is then resent with Replace set.
        if (command.Kind == "request" && (playSnapshot?.Requests.Any(r => r.Kind == "join" && r.Status == "pending" && r.Sender == state?.Me.Id) ?? false) && !command.Replace)
        {
            if (!ThemedDialog.Confirm(this, UiText.Translate("Заменить предыдущую заявку?"), UiText.Translate("Предыдущая заявка будет отменена только после успешной отправки новой."), UiText.Translate("Заменить заявку"), UiText.Translate("Отмена"))) return;
            command = command with { Replace = true };
        }
        if (command.Kind == "voice")
        {
            var call = state?.Call;
            if (call is not null && call.Joined && !call.Play && !command.Replace)
            {
                var other = call.Members.FirstOrDefault(p => p.Id != state.Me.Id)?.Username ?? call.StartedBy.Username;
                if (!ThemedDialog.Confirm(this, UiText.Translate("Перейти в голос команды?"), UiText.Translate("Сейчас вы в голосовой комнате с ") + other + UiText.Translate(". Участие в новой комнате сохранится при любом выборе."), UiText.Translate("Перейти в голос команды"), UiText.Translate("Остаться здесь"))) return;
                command = command with { Replace = true };
            }
        }
        // The prepared-command map is capped at 100 entries by dropping one key before the new
        // entry is stored.
        if (playPrepared.Count >= 100) playPrepared.Remove(playPrepared.Keys.First());
        playPrepared[command.OperationId] = command;
        // These values identify the account and client that the action belongs to. Every later
        // step compares against them.
        var owner = state?.Me.Id; var client = playClient; var token = api.Token;
        // The lobby reserved before the action. Further down, it tells whether an accept moved the
        // user into a different lobby.
        var reservation = playSnapshot?.Lobby;
        await playGate.WaitAsync(lifetime.Token);
        try
        {
            // This identity check runs before the request and after every await. It also aborts
            // when play is disabled.
            if (!(client == playClient && owner == state?.Me.Id && token == api.Token && state is null or { PlayEnabled: true })) return;
            var snapshot = await api.Post<PlaySnapshot>("api/play/action?directJoinOnly=true", command, lifetime.Token);
            if (!(client == playClient && owner == state?.Me.Id && token == api.Token && state is null or { PlayEnabled: true })) return;
            ApplyPlay(snapshot, 5, metadataOnly: true);
            // If an accept on the play screen returns a reservation, an enter command is sent
            // straight away with that lobby's id and version.
            if (snapshot.Lobby?.ReserveUntil is not null && vm.Section == "play" && command.Kind == "accept")
            {
                snapshot = await api.Post<PlaySnapshot>("api/play/action?directJoinOnly=true", new PlayCommand(Guid.NewGuid(), "enter", snapshot.Lobby.Version, snapshot.Lobby.Id, null, null, null, 2, false, "", null), lifetime.Token);
                if (!(client == playClient && owner == state?.Me.Id && token == api.Token && state is null or { PlayEnabled: true })) return;
                ApplyPlay(snapshot, 5, metadataOnly: true);
            }
            // Voice is offered only when the user is a member of the returned lobby and just
            // arrived there. That covers enter or join, an accept into a lobby other than the
            // reserved one, and publishing with no prior reservation.
            if (snapshot.Lobby is { } joined && joined.Members.Any(p => p.Id == owner) && (command.Kind is "enter" or "join" || command.Kind == "accept" && reservation?.Id != joined.Id || command.Kind == "publish" && reservation is null))
            {
                var call = state?.Call;
                var move = false;
                var voice = true;
                // In a regular call, declining keeps the user in the call and skips team voice.
                // Accepting sends voice with the move flag set.
                if (call is not null && call.Joined && !call.Play)
                {
                    var other = call.Members.FirstOrDefault(p => p.Id != state.Me.Id)?.Username ?? call.StartedBy.Username;
                    move = ThemedDialog.Confirm(this, UiText.Translate("Перейти в голос команды?"), UiText.Translate("Сейчас вы разговариваете с ") + other + UiText.Translate(". Комната останется доступной, даже если вы останетесь в разговоре."), UiText.Translate("Перейти"), UiText.Translate("Остаться в разговоре"));
                    voice = move;
                }
                if (voice)
                {
                    try
                    {
                        snapshot = await api.Post<PlaySnapshot>("api/play/action?directJoinOnly=true", new PlayCommand(Guid.NewGuid(), "voice", joined.Version, joined.Id, null, null, null, 2, move, "", null), lifetime.Token);
                        if (!(client == playClient && owner == state?.Me.Id && token == api.Token && state is null or { PlayEnabled: true })) return;
                        ApplyPlay(snapshot, 5, metadataOnly: true);
                    }
                    catch (Exception exc) when (exc is not OperationCanceledException) { AppDiagnostics.Record(exc); ShowNotice(UiText.Translate("Не удалось подключить голос"), UiText.Translate("Комната создана или открыта. Попробуйте подключиться к голосу ещё раз.")); }
                }
            }
            // Filters, or a longer feed without legacy paging, require a fresh fetch at the
            // screen's limit. Otherwise the action's own snapshot fills the feed with a limit of
            // 5.
            int feedLimit = PlayScreen.FeedLimit;
            if (PlayScreen.LanguageFilter is not null || PlayScreen.GameFilter is not null || feedLimit > 5 && !PlayScreen.LegacyPagination)
            {
                try
                {
                    var fetched = await api.GetPlay(0, feedLimit, lifetime.Token, PlayScreen.LanguageFilter, PlayScreen.GameFilter, true);
                    if (client == playClient && owner == state?.Me.Id && token == api.Token && state is null or { PlayEnabled: true }) ApplyFetchedPlay(fetched, feedLimit);
                }
                catch (Exception exc) { AppDiagnostics.Record(exc); }
            }
            else if (client == playClient && owner == state?.Me.Id && token == api.Token && state is null or { PlayEnabled: true }) ApplyFetchedPlay(snapshot, 5);
        }
        catch (ServiceException exc)
        {
            // If the identity changed, the error is rethrown without refreshing a feed that
            // belongs to someone else.
            if (client != playClient || owner != state?.Me.Id || token != api.Token) { throw; }
            var refreshOffset = PlayScreen.RefreshOffset;
            var refreshLimit = PlayScreen.LegacyPagination ? 5 : PlayScreen.FeedLimit;
            // The current page is refreshed so the feed matches the server after a rejected
            // action. A network failure here is ignored and the original error is still rethrown.
            try { var refreshed = await api.GetPlay(refreshOffset, refreshLimit, lifetime.Token, PlayScreen.LanguageFilter, PlayScreen.GameFilter, true); if (client == playClient && owner == state?.Me.Id && token == api.Token && state is null or { PlayEnabled: true }) { ApplyFetchedPlay(refreshed, refreshLimit, refreshOffset); } }
            catch (HttpRequestException) { }
            throw;
        }
        finally { playGate.Release(); }
    }
}
