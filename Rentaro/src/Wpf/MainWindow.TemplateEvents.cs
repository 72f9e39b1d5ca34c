/*
 * Handlers for template events that read the sender element's DataContext (a person, joinable call
 * or message item) and pass it to window operations such as calling, chatting, opening profiles,
 * history navigation and friend responses. Most work goes through Run, while profile opening and
 * friend responses are awaited directly. The largest method joins a running group call late. It
 * uses an epoch counter and a linked cancellation source so that stale attempts stop, then reloads
 * state, syncs voice and opens the call's chat.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Rentaro.Core;
using Rentaro.Desktop;

namespace Rentaro.Wpf;

public partial class MainWindow
{
    private async void OnCallPerson(object sender, MouseEventArgs e)
    {
        // When the sender is not a FrameworkElement, or its DataContext is not a PersonItem, the
        // handler does nothing.
        if ((sender as System.Windows.FrameworkElement)?.DataContext is PersonItem person)
        {
            await this.Run(() => this.StartCallAsync(person.Id));
        }
    }

    private async void OnMessagePerson(object sender, MouseEventArgs e)
    {
        if ((sender as System.Windows.FrameworkElement)?.DataContext is PersonItem person)
        {
            await this.Run(() => this.DirectChat(person.Id, person.Name));
        }
    }

    private async void OnOpenPersonProfile(object sender, MouseEventArgs e)
    {
        if ((sender as System.Windows.FrameworkElement)?.DataContext is PersonItem person)
        {
            await this.OpenUserProfile(person.Id, person.Name);
        }
    }

    private async void OnOpenPersonProfileClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as System.Windows.FrameworkElement)?.DataContext is PersonItem person)
        {
            // The event is marked handled before the await so the click does not also reach parent
            // handlers.
            e.Handled = true;
            await this.OpenUserProfile(person.Id, person.Name);
        }
    }

    private async Task JoinAvailableGroupCall(JoinableCallItem clicked)
    {
        // Returns early while another late join or update is running, when there is no token or
        // state, or when a call is already active.
        if (this.disposed || this.updating || this.joiningLate || this.api.Token == null || this.state == null || this.state.Call != null)
        {
            return;
        }
        // The item is looked up again by Id so the check uses the view model's current CanJoin
        // rather than the clicked instance; if the item is gone, this yields null and the method
        // returns.
        JoinableCallItem call = this.vm.JoinableCalls.FirstOrDefault(item => item.Id == clicked.Id);
        if (call?.CanJoin != true)
        {
            return;
        }
        Guid actor = this.state.Me.Id;
        string token = this.api.Token;
        Guid callId = call.Id;
        // Any earlier attempt's source is cancelled and disposed before the new one is installed,
        // so only one late join holds groupRejoinLifetime.
        CancellationTokenSource previous = this.groupRejoinLifetime;
        this.groupRejoinLifetime = null;
        if (previous != null)
        {
            previous.Cancel();
            previous.Dispose();
        }
        CancellationToken lifetimeToken = this.lifetime.Token;
        CancellationTokenSource session = this.session;
        // Linked to both the window lifetime and the current session, so either one ending cancels
        // the join; with no session, only the lifetime applies.
        CancellationTokenSource rejoinLifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetimeToken, session?.Token ?? CancellationToken.None);
        this.groupRejoinLifetime = rejoinLifetime;
        CancellationToken ct = rejoinLifetime.Token;
        // A later attempt increments the epoch again, which makes this attempt's IsCurrent false
        // and stops its finally block from clearing the newer attempt's flags.
        long epoch = Interlocked.Increment(ref this.groupRejoinEpoch);
        this.joiningLate = true;
        this.groupJoiningId = callId;
        this.groupRejoinErrors.Remove(callId);
        this.RefreshGroupRejoin();
        this.actions++;

        // An attempt stays current only while its epoch is the latest, it is not cancelled, the
        // window is not disposed, and the same token and user are still signed in; each await is
        // followed by this check.
        bool IsCurrent() => epoch == Interlocked.Read(in this.groupRejoinEpoch)
            && !ct.IsCancellationRequested
            && !this.disposed
            && this.api.Token == token
            && this.state?.Me.Id == actor;

        using AccountSessionApi account = new(this.api, ct);
        try
        {
            await account.Send($"api/calls/{callId}/join-late", null, false);
            StateView loaded = await account.Get<StateView>("api/state");
            if (!IsCurrent() || loaded.Me.Id != actor)
            {
                return;
            }
            // Keeps the state with the higher Version. For example, a local 12 against a loaded 11
            // keeps the local one, so a newer push is not overwritten by this reload.
            StateView updated = this.state.Version > loaded.Version ? this.state : loaded;
            this.state = updated;
            this.RefreshState(updated);
            CallView callView = updated.Call;
            if (callView == null || !callView.Joined || callView.Id != callId)
            {
                return;
            }
            // Preview mode skips voice sync; the predicate lets SyncVoiceCore stop once the
            // attempt is stale or the call has changed.
            if (!this.preview)
            {
                await this.SyncVoiceCore(callView, ct, () => IsCurrent() && this.state?.Call?.Id == callId);
            }
            if (!IsCurrent())
            {
                return;
            }
            CallView current = this.state?.Call;
            if (current == null || !current.Joined || current.Id != callId)
            {
                return;
            }
            ChatSummary chat = this.state.Chats?.FirstOrDefault(c => c.CallId == callId);
            if (chat != null)
            {
                await this.OpenChat(chat);
            }
            if (IsCurrent() && this.state?.Call?.Id == callId)
            {
                this.Navigate("chat");
            }
        }
        catch (OperationCanceledException) when (!IsCurrent())
        {
        }
        catch (Exception exception)
        {
            if (!IsCurrent())
            {
                return;
            }
            string message = AppDiagnostics.UserMessage(exception);
            // Stored per call for RefreshGroupRejoin to show; the entry was removed when the
            // attempt started.
            this.groupRejoinErrors[callId] = message;
            try
            {
                // Best-effort reload after a failure: its own errors are swallowed, and it is
                // applied only if it is not older than the current state.
                StateView refreshed = await account.Get<StateView>("api/state");
                if (IsCurrent() && refreshed.Me.Id == actor && refreshed.Version >= this.state.Version)
                {
                    this.state = refreshed;
                    this.RefreshState(refreshed);
                }
            }
            catch (Exception)
            {
            }
            if (IsCurrent())
            {
                this.ShowNotice(UiText.Translate("Не удалось выполнить действие"), message, false, false);
            }
        }
        finally
        {
            this.actions--;
            this.quietSince = DateTimeOffset.UtcNow;
            // Only the latest attempt clears the joining flags, so an overlapping newer join keeps
            // its state.
            if (epoch == Interlocked.Read(in this.groupRejoinEpoch))
            {
                this.joiningLate = false;
                this.groupJoiningId = null;
                if (!this.disposed)
                {
                    this.RefreshGroupRejoin();
                }
            }
            // The source is disposed here only when another attempt has already replaced it; if it
            // is still installed, the next attempt cancels and disposes it.
            if (this.groupRejoinLifetime != rejoinLifetime)
            {
                rejoinLifetime.Dispose();
            }
        }
    }

    private async void OnObservedJoinableCall(object sender, RoutedEventArgs e)
    {
        if ((sender as System.Windows.FrameworkElement)?.DataContext is JoinableCallItem clicked)
        {
            await this.JoinAvailableGroupCall(clicked);
        }
    }

    private async void OnObservedHistoryReply(object sender, RoutedEventArgs e)
    {
        if ((sender as System.Windows.FrameworkElement)?.DataContext is MessageItem clicked)
        {
            e.Handled = true;
            await this.OpenUserProfile(clicked.SenderId, clicked.Sender);
        }
    }

    private async void OnObservedReplyMenu(object sender, RoutedEventArgs e)
    {
        // Triggering again while the switcher is open activates the existing window instead of
        // opening a second one.
        if ((this.quickSwitcher != null)) this.quickSwitcher.Activate();
        else if (this.vm.SignedIn)
        {
            // Token and user are captured before the modal dialog, and a choice made after the
            // account changed is discarded, except in preview.
            string token = this.api.Token;
            Guid? me = this.state?.Me.Id;
            QuickSwitcherWindow switcher = this.quickSwitcher = new(this, this.QuickDestinations);
            this.SetShade(true);
            // The finally block clears the field and the shade even if ShowDialog throws.
            try { switcher.ShowDialog(); }
            finally
            {
                this.quickSwitcher = null;
                this.SetShade(false);
            }
            if (switcher.Chosen is { } destination && (this.preview || this.api.Token == token && this.state?.Me.Id == me)) await this.Run(destination.Open);
        }
    }

    private async void OnObservedHistoryReplyClear(object sender, MouseButtonEventArgs e)
    {
        // Only replies marked Available navigate; anything else is ignored.
        if ((sender as System.Windows.FrameworkElement)?.DataContext is MessageItem message
            && message.Reply is { Available: true })
        {
            await this.Run(() => this.NavigateHistory(message.Reply.Id));
        }
    }

    private async void OnObservedResponseAccept(object sender, RoutedEventArgs e)
    {
        if ((sender as System.Windows.FrameworkElement)?.DataContext is PersonItem person)
        {
            await this.RespondToFriend(person, true);
        }
    }
}
