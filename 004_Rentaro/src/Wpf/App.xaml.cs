using System.Windows;

namespace Rentaro.Wpf
{
    public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        /// <summary>
        /// Runs once for each element in the window's markup that carries a connection id, while
        /// the markup loads. It stores named elements into their fields and attaches event
        /// handlers. The ids must match the markup's numbering. If an element's type changes, its
        /// cast throws InvalidCastException. If two ids swap between elements of the same type, the
        /// wrong element gets wired and nothing fails.
        /// </summary>
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            // Every listed id returns from its case. An id with no case here (for example 1, 2, 15
            // to 35, 95, 104 or 165) leaves the switch and reaches the flag assignment below.
            switch (connectionId)
            {
            // Cases 3 to 14 are menu items that get no field. Code can reach them only through the
            // sender argument of their Click handlers.
            case 3:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.Reply_Click);
                return;
            // Ids 4 to 11 all run ReactionMenu_Click. That handler has only the sender to tell the
            // eight items apart, so each item must carry whatever identifies its reaction. A new
            // reaction item needs only another case like these.
            case 4:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ReactionMenu_Click);
                return;
            case 5:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ReactionMenu_Click);
                return;
            case 6:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ReactionMenu_Click);
                return;
            case 7:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ReactionMenu_Click);
                return;
            case 8:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ReactionMenu_Click);
                return;
            case 9:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ReactionMenu_Click);
                return;
            case 10:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ReactionMenu_Click);
                return;
            case 11:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ReactionMenu_Click);
                // A field is assigned before its handler is attached. Each += adds one
                // subscription, so wiring the same target twice would run the handler twice per
                // click.
                return;
            case 12:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.CopyMessage_Click);
                return;
            case 13:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.EditMessage_Click);
                return;
            case 14:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.DeleteMessage_Click);
                // Column definitions are not controls and raise no Click. They are kept in fields
                // only so code can reach their widths.
                return;
            case 36:
                this.ShellBorder = ((System.Windows.Controls.Border)(target));
                return;
            case 37:
                this.AppRoot = ((System.Windows.Controls.Grid)(target));
                // Mute_Click also runs from ProfileMicButton (76) and CallMicButton (97).
                // Deafen_Click also runs from ids 78 and 99. Each handler runs the same way
                // whichever button was pressed. The compact, profile and call sets of buttons and
                // icons all show one shared state and must be refreshed together.
                return;
            case 38:
                // This unnamed button and ChatNav (59) both run ChatNav_Click.
                this.ContextDivider = ((System.Windows.Controls.Border)(target));
                return;
            case 39:
                this.TopContext = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 40:
                this.PendingCallButton = ((System.Windows.Controls.Button)(target));
                this.PendingCallButton.Click += new System.Windows.RoutedEventHandler(this.PendingCall_Click);
                return;
            // AddFriend_Click is also wired to AddFriendButton (150) and to the button at id 163,
            // so the friends page and this button open the same flow.
            case 41:
                this.TopSearch = ((System.Windows.Controls.Border)(target));
                return;
            // This button shares FriendsNav_Click with FriendsNav (61). Going to friends from here
            // and from the nav rail therefore behaves the same.
            case 42:
                this.PlayTopSearch = ((System.Windows.Controls.Border)(target));
                return;
            case 43:
                this.PlayTopSearchInput = ((System.Windows.Controls.TextBox)(target));
                // SelectionChanged also fires when code sets the selection or when the selected
                // item leaves the list. In that case SelectedItem can be null, so the handler has
                // to accept an empty selection.
                return;
            case 44:
                this.PlayTopSearchHint = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 45:
                this.PlayConversationsButton = ((System.Windows.Controls.Button)(target));
                // Settings_Click also runs from the button at id 52.
                this.PlayConversationsButton.Click += new System.Windows.RoutedEventHandler(this.TogglePlayConversations_Click);
                // The markup element must be a PlayPanel, or this cast throws while the window
                // loads. The NetworkPanel cast at id 189 follows the same rule.
                return;
            case 46:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Minimize_Click);
                return;
            case 47:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Maximize_Click);
                return;
            case 48:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Close_Click);
                return;
            case 49:
                this.NavRailColumn = ((System.Windows.Controls.ColumnDefinition)(target));
                // Cancelling an outgoing call uses LeaveCall_Click, the same handler as the leave
                // button at id 102. A ringing call and a connected call are therefore ended by one
                // code path.
                return;
            case 50:
                this.ConversationsColumn = ((System.Windows.Controls.ColumnDefinition)(target));
                return;
            case 51:
                this.UpdateButton = ((System.Windows.Controls.Button)(target));
                this.UpdateButton.Click += new System.Windows.RoutedEventHandler(this.Update_Click);
                return;
            case 52:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Settings_Click);
                return;
            case 53:
                this.CompactProfilePanel = ((System.Windows.Controls.StackPanel)(target));
                return;
            case 54:
                // The search box listens to the bubbling KeyDown, while the composer uses
                // PreviewKeyDown. TextChanged also fires when code sets or clears Text, not only
                // when the user types.
                this.CompactProfileButton = ((System.Windows.Controls.Button)(target));
                this.CompactProfileButton.Click += new System.Windows.RoutedEventHandler(this.OwnProfileButton_Click);
                return;
            case 55:
                // Like the conversation list, this can report a change to no selection. That
                // happens when results are cleared or replaced.
                this.CompactMicButton = ((System.Windows.Controls.Button)(target));
                this.CompactMicButton.Click += new System.Windows.RoutedEventHandler(this.Mute_Click);
                return;
            case 56:
                this.CompactDeafenButton = ((System.Windows.Controls.Button)(target));
                this.CompactDeafenButton.Click += new System.Windows.RoutedEventHandler(this.Deafen_Click);
                return;
            case 57:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ChatNav_Click);
                return;
            case 58:
                this.QuickNavigateButton = ((System.Windows.Controls.Button)(target));
                this.QuickNavigateButton.Click += new System.Windows.RoutedEventHandler(this.QuickNavigate_Click);
                return;
            case 59:
                this.ChatNav = ((System.Windows.Controls.Button)(target));
                this.ChatNav.Click += new System.Windows.RoutedEventHandler(this.ChatNav_Click);
                return;
            case 60:
                this.ChatNavBadge = ((System.Windows.Controls.Border)(target));
                return;
            case 61:
                this.FriendsNav = ((System.Windows.Controls.Button)(target));
                // PreviewKeyDown tunnels, so Composer_KeyDown sees a key before the TextBox acts
                // on it. Setting e.Handled there stops the TextBox's own processing, for example
                // inserting a line break on Enter.
                this.FriendsNav.Click += new System.Windows.RoutedEventHandler(this.FriendsNav_Click);
                return;
            case 62:
                this.FriendsNavBadge = ((System.Windows.Controls.Border)(target));
                // Selector.SelectionChanged is a bubbling routed event. A selector placed inside
                // either tab would also raise this handler, with its own OriginalSource.
                return;
            case 63:
                this.PlayNav = ((System.Windows.Controls.Button)(target));
                this.PlayNav.Click += new System.Windows.RoutedEventHandler(this.PlayNav_Click);
                return;
            case 64:
                this.MissedNav = ((System.Windows.Controls.Button)(target));
                this.MissedNav.Click += new System.Windows.RoutedEventHandler(this.MissedNav_Click);
                return;
            case 65:
                this.MissedNavBadge = ((System.Windows.Controls.Border)(target));
                return;
            // SizeChanged fires on the first layout pass and again on every later size change of
            // the toolbar. The handler can therefore run many times during a single window resize.
            case 66:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.AddFriend_Click);
                return;
            case 67:
                this.ConversationsSidebar = ((System.Windows.Controls.Border)(target));
                return;
            case 68:
                this.ConversationHeading = ((System.Windows.Controls.Grid)(target));
                return;
            case 69:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FriendsNav_Click);
                return;
            case 70:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.AllChats_Click);
                return;
            case 71:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.UnreadChats_Click);
                return;
            case 72:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SavedMessages_Click);
                // Enter and leave come as a pair on the card itself. A handler that pauses
                // something on enter depends on leave to resume it.
                return;
            case 73:
                this.ChatHistoryButton = ((System.Windows.Controls.Button)(target));
                this.ChatHistoryButton.Click += new System.Windows.RoutedEventHandler(this.ChatHistory_Click);
                return;
            case 74:
                this.ConversationList = ((System.Windows.Controls.ListBox)(target));
                this.ConversationList.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.Conversation_Changed);
                return;
            // ValueChanged also fires when code sets Value, for example when the panel loads a
            // participant's stored volume, and the handler receives that value as a change. The
            // Slider coerces Value into its Minimum and Maximum before the event is raised.
            case 75:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OwnProfileButton_Click);
                return;
            case 76:
                this.ProfileMicButton = ((System.Windows.Controls.Button)(target));
                this.ProfileMicButton.Click += new System.Windows.RoutedEventHandler(this.Mute_Click);
                return;
            case 77:
                this.ProfileMic = ((System.Windows.Shapes.Path)(target));
                return;
            case 78:
                this.ProfileDeafenButton = ((System.Windows.Controls.Button)(target));
                this.ProfileDeafenButton.Click += new System.Windows.RoutedEventHandler(this.Deafen_Click);
                return;
            case 79:
                this.ProfileHeadphones = ((System.Windows.Shapes.Path)(target));
                return;
            case 80:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Settings_Click);
                return;
            case 81:
                this.PlayScreen = ((PlayPanel)(target));
                return;
            case 82:
                this.ChatScreen = ((System.Windows.Controls.Grid)(target));
                return;
            case 83:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ChatMedia_Click);
                return;
            case 84:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.PinnedMessages_Click);
                return;
            case 85:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SearchChat_Click);
                return;
            case 86:
                this.ChatNotifyButton = ((System.Windows.Controls.Button)(target));
                this.ChatNotifyButton.Click += new System.Windows.RoutedEventHandler(this.ChatNotify_Click);
                return;
            case 87:
                this.ChatNotifyIcon = ((System.Windows.Shapes.Path)(target));
                return;
            case 88:
                this.HeaderCallButton = ((System.Windows.Controls.Button)(target));
                this.HeaderCallButton.Click += new System.Windows.RoutedEventHandler(this.HeaderCall_Click);
                return;
            case 89:
                this.ParticipantsButton = ((System.Windows.Controls.Button)(target));
                this.ParticipantsButton.Click += new System.Windows.RoutedEventHandler(this.ToggleInspector_Click);
                return;
            case 90:
                this.InspectorColumn = ((System.Windows.Controls.ColumnDefinition)(target));
                return;
            case 91:
                this.OutgoingCallCard = ((System.Windows.Controls.Border)(target));
                return;
            case 92:
                this.OutgoingCallRecipient = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 93:
                this.CancelOutgoingCall = ((System.Windows.Controls.Button)(target));
                this.CancelOutgoingCall.Click += new System.Windows.RoutedEventHandler(this.LeaveCall_Click);
                return;
            case 94:
                this.ConnectedMemberCards = ((System.Windows.Controls.ItemsControl)(target));
                return;
            case 96:
                this.NetworkButton = ((System.Windows.Controls.Button)(target));
                this.NetworkButton.Click += new System.Windows.RoutedEventHandler(this.NetworkButton_Click);
                return;
            case 97:
                this.CallMicButton = ((System.Windows.Controls.Button)(target));
                this.CallMicButton.Click += new System.Windows.RoutedEventHandler(this.Mute_Click);
                return;
            case 98:
                this.CallMic = ((System.Windows.Shapes.Path)(target));
                return;
            case 99:
                this.CallDeafenButton = ((System.Windows.Controls.Button)(target));
                this.CallDeafenButton.Click += new System.Windows.RoutedEventHandler(this.Deafen_Click);
                return;
            case 100:
                this.CallHeadphones = ((System.Windows.Shapes.Path)(target));
                return;
            case 101:
                this.CallInviteButton = ((System.Windows.Controls.Button)(target));
                this.CallInviteButton.Click += new System.Windows.RoutedEventHandler(this.Invite_Click);
                return;
            case 102:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.LeaveCall_Click);
                return;
            case 103:
                this.CallInspector = ((System.Windows.Controls.Border)(target));
                return;
            case 105:
                this.ActiveGroupCallCard = ((System.Windows.Controls.Border)(target));
                return;
            case 106:
                this.ActiveGroupCallJoinButton = ((System.Windows.Controls.Button)(target));
                this.ActiveGroupCallJoinButton.Click += new System.Windows.RoutedEventHandler(this.JoinLate_Click);
                return;
            case 107:
                this.MessageSearchPanel = ((System.Windows.Controls.Border)(target));
                return;
            case 108:
                this.MessageSearchInput = ((System.Windows.Controls.TextBox)(target));
                this.MessageSearchInput.KeyDown += new System.Windows.Input.KeyEventHandler(this.MessageSearch_KeyDown);
                this.MessageSearchInput.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.MessageSearch_TextChanged);
                return;
            case 109:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FindMessages_Click);
                return;
            case 110:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.CloseSearch_Click);
                return;
            case 111:
                this.MessageSearchHint = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 112:
                this.MessageSearchResults = ((System.Windows.Controls.ListBox)(target));
                this.MessageSearchResults.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.SearchResult_Changed);
                return;
            case 113:
                this.MoreSearchResults = ((System.Windows.Controls.Button)(target));
                this.MoreSearchResults.Click += new System.Windows.RoutedEventHandler(this.MoreSearch_Click);
                return;
            case 114:
                this.JumpUnread = ((System.Windows.Controls.Button)(target));
                this.JumpUnread.Click += new System.Windows.RoutedEventHandler(this.JumpUnread_Click);
                return;
            case 115:
                this.JumpLatest = ((System.Windows.Controls.Button)(target));
                this.JumpLatest.Click += new System.Windows.RoutedEventHandler(this.JumpLatest_Click);
                return;
            case 116:
                this.NewerMessages = ((System.Windows.Controls.Button)(target));
                this.NewerMessages.Click += new System.Windows.RoutedEventHandler(this.LoadNewer_Click);
                return;
            case 117:
                this.EarlierMessages = ((System.Windows.Controls.Button)(target));
                this.EarlierMessages.Click += new System.Windows.RoutedEventHandler(this.LoadEarlier_Click);
                return;
            case 118:
                this.MessageList = ((System.Windows.Controls.ListBox)(target));
                return;
            case 119:
                this.EmptyChat = ((System.Windows.Controls.Grid)(target));
                return;
            case 120:
                this.ComposerArea = ((System.Windows.Controls.StackPanel)(target));
                return;
            case 121:
                this.TypingLabel = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 122:
                this.ReadOnlyHint = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 123:
                this.ReplyBar = ((System.Windows.Controls.Border)(target));
                return;
            case 124:
                this.ReplyAuthor = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 125:
                this.ReplyText = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 126:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.CancelReply_Click);
                return;
            case 127:
                this.ImageDraftContainer = ((System.Windows.Controls.Border)(target));
                return;
            case 128:
                this.ImageDraftHeading = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 129:
                this.ImageRetryButton = ((System.Windows.Controls.Button)(target));
                this.ImageRetryButton.Click += new System.Windows.RoutedEventHandler(this.RetryImageSend_Click);
                return;
            case 130:
                this.ImageCancelButton = ((System.Windows.Controls.Button)(target));
                this.ImageCancelButton.Click += new System.Windows.RoutedEventHandler(this.CancelImageSend_Click);
                return;
            case 131:
                this.ImageDraftPanel = ((System.Windows.Controls.WrapPanel)(target));
                return;
            case 132:
                this.ComposerFrame = ((System.Windows.Controls.Border)(target));
                return;
            case 133:
                this.EmojiButton = ((System.Windows.Controls.Button)(target));
                this.EmojiButton.Click += new System.Windows.RoutedEventHandler(this.Emoji_Click);
                return;
            case 134:
                this.ComposerPlaceholder = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 135:
                this.Composer = ((System.Windows.Controls.TextBox)(target));
                this.Composer.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.Composer_KeyDown);
                this.Composer.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.Composer_TextChanged);
                return;
            case 136:
                this.AttachImageButton = ((System.Windows.Controls.Button)(target));
                this.AttachImageButton.Click += new System.Windows.RoutedEventHandler(this.AttachImage_Click);
                return;
            case 137:
                this.SendButton = ((System.Windows.Controls.Button)(target));
                this.SendButton.Click += new System.Windows.RoutedEventHandler(this.Send_Click);
                return;
            case 138:
                this.EmojiPanel = ((System.Windows.Controls.Border)(target));
                return;
            case 139:
                this.PickerTabs = ((System.Windows.Controls.TabControl)(target));
                this.PickerTabs.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.PickerTabs_SelectionChanged);
                return;
            case 140:
                this.EmojiTab = ((System.Windows.Controls.TabItem)(target));
                return;
            case 141:
                this.EmojiGrid = ((System.Windows.Controls.Primitives.UniformGrid)(target));
                return;
            case 142:
                this.StickerTab = ((System.Windows.Controls.TabItem)(target));
                return;
            case 143:
                this.StickerGrid = ((System.Windows.Controls.WrapPanel)(target));
                return;
            case 144:
                this.StickerState = ((System.Windows.Controls.StackPanel)(target));
                return;
            case 145:
                this.StickerStateText = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 146:
                this.StickerRetry = ((System.Windows.Controls.Button)(target));
                this.StickerRetry.Click += new System.Windows.RoutedEventHandler(this.RetryStickers_Click);
                return;
            case 147:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.CloseEmoji_Click);
                return;
            case 148:
                this.FriendsPage = ((System.Windows.Controls.Grid)(target));
                return;
            case 149:
                this.ArchivedNotesButton = ((System.Windows.Controls.Button)(target));
                this.ArchivedNotesButton.Click += new System.Windows.RoutedEventHandler(this.ArchivedNotes_Click);
                return;
            case 150:
                this.AddFriendButton = ((System.Windows.Controls.Button)(target));
                this.AddFriendButton.Click += new System.Windows.RoutedEventHandler(this.AddFriend_Click);
                return;
            case 151:
                this.FriendsToolbar = ((System.Windows.Controls.Grid)(target));
                this.FriendsToolbar.SizeChanged += new System.Windows.SizeChangedEventHandler(this.FriendsToolbar_SizeChanged);
                return;
            case 152:
                this.FriendsFilters = ((System.Windows.Controls.StackPanel)(target));
                return;
            case 153:
                this.AllFriendsButton = ((System.Windows.Controls.Button)(target));
                this.AllFriendsButton.Click += new System.Windows.RoutedEventHandler(this.AllFriends_Click);
                return;
            case 154:
                this.OnlineFriendsButton = ((System.Windows.Controls.Button)(target));
                this.OnlineFriendsButton.Click += new System.Windows.RoutedEventHandler(this.OnlineFriends_Click);
                return;
            case 155:
                this.OfflineFriendsButton = ((System.Windows.Controls.Button)(target));
                this.OfflineFriendsButton.Click += new System.Windows.RoutedEventHandler(this.OfflineFriends_Click);
                return;
            case 156:
                this.RequestsFriendsButton = ((System.Windows.Controls.Button)(target));
                this.RequestsFriendsButton.Click += new System.Windows.RoutedEventHandler(this.RequestsFriends_Click);
                return;
            case 157:
                this.FriendsSearchHost = ((System.Windows.Controls.Grid)(target));
                return;
            case 158:
                this.FriendsSearch = ((System.Windows.Controls.TextBox)(target));
                return;
            case 159:
                this.EmptyOnlineGroup = ((System.Windows.Controls.Expander)(target));
                return;
            case 160:
                this.FriendsList = ((System.Windows.Controls.ListBox)(target));
                return;
            case 161:
                this.FriendRequestsList = ((System.Windows.Controls.ListBox)(target));
                return;
            case 162:
                this.FriendsEmptyState = ((System.Windows.Controls.Border)(target));
                return;
            case 163:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.AddFriend_Click);
                return;
            case 164:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ClearMissed_Click);
                return;
            case 166:
                this.LoginScreen = ((System.Windows.Controls.Border)(target));
                return;
            case 167:
                this.SteamLogin = ((System.Windows.Controls.Button)(target));
                this.SteamLogin.Click += new System.Windows.RoutedEventHandler(this.Login_Click);
                return;
            case 168:
                this.LoginHint = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 169:
                this.CancelLogin = ((System.Windows.Controls.Button)(target));
                this.CancelLogin.Click += new System.Windows.RoutedEventHandler(this.CancelLogin_Click);
                return;
            case 170:
                this.LoginCreationHint = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 171:
                this.NoticeCard = ((System.Windows.Controls.Border)(target));
                this.NoticeCard.MouseEnter += new System.Windows.Input.MouseEventHandler(this.Notice_Enter);
                this.NoticeCard.MouseLeave += new System.Windows.Input.MouseEventHandler(this.Notice_Leave);
                return;
            case 172:
                this.NoticeIcon = ((System.Windows.Shapes.Path)(target));
                return;
            case 173:
                this.NoticeTitle = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 174:
                this.NoticeBody = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 175:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.DismissNotice_Click);
                return;
            case 176:
                this.ParticipantPanel = ((System.Windows.Controls.Border)(target));
                return;
            case 177:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.CloseParticipant_Click);
                return;
            case 178:
                this.ParticipantName = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 179:
                this.ParticipantPercent = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 180:
                this.ParticipantVolume = ((System.Windows.Controls.Slider)(target));
                this.ParticipantVolume.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.ParticipantVolume_Changed);
                return;
            case 181:
                this.ParticipantMuted = ((System.Windows.Controls.CheckBox)(target));
                this.ParticipantMuted.Click += new System.Windows.RoutedEventHandler(this.ParticipantMuted_Click);
                return;
            case 182:
                this.ParticipantProfileButton = ((System.Windows.Controls.Button)(target));
                this.ParticipantProfileButton.Click += new System.Windows.RoutedEventHandler(this.ParticipantProfile_Click);
                return;
            case 183:
                this.UpdatePanel = ((System.Windows.Controls.Border)(target));
                return;
            case 184:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.CloseUpdate_Click);
                return;
            case 185:
                this.UpdateDescription = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 186:
                this.UpdateProgress = ((System.Windows.Controls.ProgressBar)(target));
                return;
            case 187:
                this.UpdateHint = ((System.Windows.Controls.TextBlock)(target));
                return;
            case 188:
                this.InstallUpdate = ((System.Windows.Controls.Button)(target));
                this.InstallUpdate.Click += new System.Windows.RoutedEventHandler(this.InstallUpdate_Click);
                return;
            case 189:
                this.NetworkDetails = ((NetworkPanel)(target));
                return;
            case 190:
                this.ModalShade = ((System.Windows.Controls.Border)(target));
                return;
            case 191:
                this.PreviewBadge = ((System.Windows.Controls.Border)(target));
                return;
            }
            // This is reached only for an id with no case above, because every listed case returns
            // first.
            this._contentLoaded = true;
        }
    }
}
