/*
 * Wires the save and pin menu actions for a message and opens chats by conversation or friend id.
 * Each action runs through Run.
 */
using System.Windows.Controls;

namespace Rentaro.Wpf;

public partial class MainWindow
{
    private void AddMessageOrganisationActions(MessageItem message, Guid actor, MenuItem save, MenuItem pin)
    {
        save.Click += async (_, _) =>
        {
            // Ignored once the actor is no longer the current account.
            if (!OrganisationAccountCurrent(actor)) return;
            // Sets the saved flag to the opposite of its current value; the null account leaves
            // that choice to SetMessageOrganisation.
            await Run(() => SetMessageOrganisation(message.Value, false, !message.Value.Saved, null));
        };
        pin.Click += async (_, _) =>
        {
            if (!OrganisationAccountCurrent(actor)) return;
            await Run(() => SetMessageOrganisation(message.Value, true, !message.Value.Pinned, null));
        };
    }

    private Task OpenConversationById(Guid id) => Run(async () =>
    {
        var conversation = vm.Conversations.FirstOrDefault(c => c.Id == id);
        // An id that is not among the loaded conversations is silently ignored.
        if (conversation == null) return;
        Navigate("chat");
        await OpenChat(conversation.Chat);
    });

    private Task OpenFriendChat(Guid id) => Run(async () =>
    {
        var friend = vm.Friends.FirstOrDefault(p => p.Id == id);
        if (friend == null) return;
        await DirectChat(friend.Id, friend.Name);
    });
}
