/*
 * Shows a window listing either a chat's pinned messages or the user's saved messages, supplying
 * it with callbacks to load pages, remove an entry and jump to a message. In preview mode, entries
 * come from local view-model data instead of the API. The organisation check is repeated after
 * every await, so it also covers the time spent waiting.
 */
using System.Windows;
using System.Windows.Media.Animation;
using Rentaro.Core;

namespace Rentaro.Wpf;

public partial class MainWindow : Window
{
    private async Task ShowMessageLibrary(AccountSessionApi account, bool pinned, Guid? chatId, string chatTitle)
    {
        MessageLibraryWindow window = null!;
        window = new MessageLibraryWindow(pinned, async before =>
        {
            ThrowIfOrganisationChanged();
            if (preview)
            {
                // Preview pinned mode filters loaded messages to this chat; preview saved mode
                // uses the local saved set.
                var items = pinned ? vm.Messages.Where(m => m.Value.ChatId == chatId && m.Value.Pinned).Select(m => m.Value) : previewSavedMessages.Values;
                // Deleted entries are dropped and the newest Id comes first; the null cursor means
                // there is no further page.
                return new MessageLibraryPage(items.Where(m => !m.Deleted).OrderByDescending(m => m.Id).Select(m => new MessageLibraryEntry(m, vm.Conversations.FirstOrDefault(c => c.Id == m.ChatId)?.Name ?? chatTitle)).ToArray(), null);
            }
            if (pinned)
            {
                // Pins arrive as one list, so the cursor is null.
                var pinnedMessages = await account.Get<ChatMessage[]>($"api/chats/{chatId}/pins");
                ThrowIfOrganisationChanged();
                return new MessageLibraryPage(pinnedMessages.Select(m => new MessageLibraryEntry(m, chatTitle)).ToArray(), null);
            }
            // Saved messages load 30 at a time; a non-null before is sent as the cursor, and
            // NextBefore becomes the next one.
            var page = await account.Get<SavedMessagePage>("api/messages/saved?limit=30" + (before is null ? "" : "&before=" + before.Value));
            ThrowIfOrganisationChanged();
            return new MessageLibraryPage(page.Items.Select(x => new MessageLibraryEntry(x.Message, x.ChatTitle)).ToArray(), page.NextBefore);
        }, remove: async message =>
        {
            ThrowIfOrganisationChanged();
            // Clears the pin in pinned mode and the save otherwise, using this window's account.
            await SetMessageOrganisation(message, pinned, false, account);
            ThrowIfOrganisationChanged();
        }, open: async message =>
        {
            ThrowIfOrganisationChanged();
            // The chat summary comes from the loaded conversations when present, otherwise from
            // the server below.
            var summary = vm.Conversations.FirstOrDefault(c => c.Id == message.ChatId)?.Chat;
            if (summary is null)
            {
                if (preview) return;
                // Fetches messages around the target only to get the chat summary and confirm the
                // message still exists and is not deleted.
                var page = await account.Get<ChatPage>($"api/chats/{message.ChatId}/messages?around={message.Id}");
                ThrowIfOrganisationChanged();
                if (!page.Messages.Any(m => m.Id == message.Id && !m.Deleted)) throw new InvalidOperationException(OrganisationText.T("Сообщение больше недоступно", "Повідомлення більше недоступне", "This message is no longer available"));
                summary = page.Chat;
            }
            await OpenChat(summary);
            ThrowIfOrganisationChanged();
            await NavigateHistory(message.Id);
            ThrowIfOrganisationChanged();
            // Navigation can finish without the message loaded, so its presence is checked
            // afterwards.
            if (!vm.Messages.Any(m => m.Id == message.Id && !m.Value.Deleted)) throw new InvalidOperationException(OrganisationText.T("Сообщение больше недоступно", "Повідомлення більше недоступне", "This message is no longer available"));
        });
        organisationLibraries.Add(window);
        // Closing unregisters the window and disposes the account.
        window.Closed += (_, _) => { organisationLibraries.Remove(window); account?.Dispose(); };
        window.Owner = this;
        // Starts fully transparent and fades in to full opacity over 140 ms with ease-out.
        window.Opacity = 0;
        window.Visibility = Visibility.Visible;
        var fade = new DoubleAnimation(1, TimeSpan.FromMilliseconds(140)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        window.BeginAnimation(UIElement.OpacityProperty, fade);
        window.Activate();
        window.Focus();
    }
}
