/*
 * Fills the view model with fixed demo friends, conversations, call members, missed calls and
 * messages, with no API calls, then opens the chat view. LoadPreview selects the first
 * conversation, takes chat and currentChat from it, then builds that chat's messages through
 * LoadPreviewMessages. Capture renders any window to a PNG file.
 */
using Rentaro.Core;

namespace Rentaro.Wpf;

public partial class MainWindow
{
    private void LoadPreview(bool call = true)
    {
        // Keep the preview aligned with the production rail. In particular, a selected
        // conversation must be displayed without the Favorites track behind the chat.
        NavRailColumn.Width = new GridLength(60);
        ConversationsColumn.Width = (GridLength)FindResource("Layout.ConversationSidebarWidth");
        TopSearch.Visibility = Visibility.Visible;
        TopContext.Text = UiText.Translate("Личные сообщения");
        LoginScreen.Visibility = Visibility.Collapsed;
        vm.Username = "demo_user";
        vm.HasCall = call;
        vm.Quality = "Хорошая связь · 34 мс";
        vm.QualityColor = RentaroDesign.Hex("Status.Success");
        vm.Friends.Clear();
        foreach (var p in new[]
        {
            new Person(Guid.NewGuid(), "nikita", true), new Person(Guid.NewGuid(), "roxfix", true), new Person(Guid.NewGuid(), "mira", true), new Person(Guid.NewGuid(), "max", false), new Person(Guid.NewGuid(), "daria", false)
        }) vm.Friends.Add(new PersonItem(p));
        vm.Conversations.Clear();
        // Indexed by friend position, so these five entries must match the five friends added
        // above.
        var last = new[] { "Давай в 21:00, как обычно", "Отлично, до вечера 👋", "Заходим через пять минут?", "Спасибо за разговор!", "Да, я тоже так думаю" };
        for (var i = 0; i < vm.Friends.Count; i++)
            vm.Conversations.Add(new ConversationItem(new ChatSummary(vm.Friends[i].Id, vm.Friends[i].Name, false, i + 1, last[i], i == 2 ? 2 : 0, true), vm.Friends[i].Online));
        vm.Members.Clear();
        foreach (var f in vm.Friends.Take(3)) vm.Members.Add(f);
        // The own-user item goes in front of the first three friends, so index 1 is nikita, marked
        // speaking.
        vm.Members.Insert(0, new PersonItem(new Person(Guid.NewGuid(), vm.Username, true)));
        if (vm.Members.Count > 1) vm.Members[1].IsSpeaking = true;
        vm.Missed.Clear();
        // Conversations[1] and [3] are the roxfix and max chats built in the loop above.
        vm.Missed.Add(new MissedItem(new Person(Guid.NewGuid(), "roxfix", false), "Сегодня · 14:32", Guid.NewGuid(), vm.Conversations[1].Id));
        vm.Missed.Add(new MissedItem(new Person(Guid.NewGuid(), "max", false), "Вчера · 21:15", Guid.NewGuid(), vm.Conversations[3].Id));
        // The selection is made with loadingChat raised, then currentChat is set directly from the
        // selected conversation.
        loadingChat = true;
        ConversationList.SelectedItem = vm.Conversations[0];
        loadingChat = false; chat = vm.Conversations[0].Chat; currentChat = chat.Id;
        vm.Title = call ? "Разговор с друзьями" : "nikita";
        vm.Subtitle = call ? "4 участника · чат разговора" : "В сети";
        vm.CanSend = true;
        LoadPreviewMessages("nikita");
        Navigate("chat");
        // Count-based properties are raised by hand after the collections were refilled.
        vm.Changed(nameof(MainViewModel.FriendCount), nameof(MainViewModel.OnlineCount), nameof(MainViewModel.MemberCount), nameof(MainViewModel.MemberColumns), nameof(MainViewModel.MemberCardHeight));
    }

    private void LoadPreviewMessages(string name)
    {
        // With no current chat the messages get a fresh chat Id; sender Ids are new on every call.
        var chatId = currentChat ?? Guid.NewGuid();
        var friend = Guid.NewGuid();
        var me = Guid.NewGuid();
        var now = DateTimeOffset.Now;
        var raw = new[]
        {
            new ChatMessage(1, chatId, friend, name, "Привет! Как прошёл день?", now.AddMinutes(-17)),
            new ChatMessage(2, chatId, me, vm.Username, "Привет 👋 Неплохо, наконец закончил дела.", now.AddMinutes(-16)),
            new ChatMessage(3, chatId, me, vm.Username, "Сегодня собираемся поболтать?", now.AddMinutes(-16)),
            new ChatMessage(4, chatId, friend, name, "Конечно. Мира тоже будет, уже написала мне.", now.AddMinutes(-14)),
            new ChatMessage(5, chatId, friend, name, "Можем сразу созвониться здесь — так удобнее.", now.AddMinutes(-14)),
            new ChatMessage(6, chatId, me, vm.Username, "Отлично! Я как раз дома, сейчас подключу наушники.", now.AddMinutes(-12)),
            new ChatMessage(7, chatId, friend, name, "Хорошо, я пока позову остальных 🎮", now.AddMinutes(-10)),
            new ChatMessage(8, chatId, me, vm.Username, "Давай в 21:00, как обычно", now.AddMinutes(-8))
        };
        vm.Messages.Clear();
        MessageItem? previous = null;
        foreach (var r in raw)
        {
            // The second argument is true when the sender repeats, e.g. message 3 after message 2
            // from the same user, false for message 4. Only the first message gets the Сегодня
            // label.
            var message = new MessageItem(r, previous?.SenderId == r.SenderId, previous is null ? "Сегодня" : "", IsOwn(r));
            // Every message gets the same single receipt for the friend.
            message.ApplyReceipts([new ReceiptPeer(friend, name, 0, 6, 3)]);
            vm.Messages.Add(message);
            previous = message;
        }
        UpdateEmpty();
        // Deferred to Loaded priority so the scroll follows layout of the new items; Count is
        // rechecked since the list may change first.
        Dispatcher.BeginInvoke(() => { if (vm.Messages.Count > 0) MessageList.ScrollIntoView(vm.Messages.Last()); }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    internal static void Capture(Window window, string file)
    {
        // UpdateLayout first so ActualWidth and ActualHeight are current. They are truncated to
        // whole pixels at 96 DPI, and File.Create overwrites an existing file.
        window.UpdateLayout();
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var stream = File.Create(file); encoder.Save(stream);
    }
}
