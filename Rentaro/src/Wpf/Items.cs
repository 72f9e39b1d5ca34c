/*
 * View models for WPF rows: people, missed calls, joinable group calls, chat list entries and chat
 * messages. Each wraps a core record and computes display strings, colors and flags from it on
 * every read. Mutable UI state lives in private fields changed through Bindable.Set. Each setter
 * also raises notices for the computed properties that read its field, so bound views refresh
 * them. PersonItem.Color supplies the avatar color for people, direct chats and message senders,
 * so one name gets the same color everywhere. MessageItem cannot see its neighbours or receipts,
 * so its owner must call GroupAfter and ApplyReceipts whenever those change.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using Rentaro.Core;

namespace Rentaro.Wpf;

public class PersonItem(Person person, string detail = "") : Bindable
{
    private bool isFavorite;
    private bool canJoinGameRoom;

    public bool IsFavorite
    {
        get => isFavorite;
        set
        {
            // FavoriteHint is computed from IsFavorite, so it needs its own notice to refresh the
            // tooltip.
            if (Set(ref isFavorite, value)) Changed(nameof(FavoriteHint));
        }
    }

    public string FavoriteHint => IsFavorite
        ? OrganisationText.T("Убрать из избранных", "Прибрати з обраних", "Remove from favorites")
        : OrganisationText.T("В избранные", "До обраних", "Add to favorites");

    /// <summary>
    /// Last-seen text is only shown for offline people with a known time; online people show
    /// presence instead.
    /// </summary>
    public bool HasLastSeen => !person.Online && person.LastSeen.HasValue;

    public string LastSeenText => HasLastSeen ? OrganisationText.LastSeen(person.LastSeen!.Value) : "";

    /// <summary>
    /// UiText.GameStatus may yield null, which is turned into an empty string so HasGameActivity
    /// can test Length.
    /// </summary>
    public string GameActivity => person.Online ? UiText.GameStatus(person.GameStatus) ?? "" : "";

    public bool HasGameActivity => GameActivity.Length > 0;

    public bool CanJoinGameRoom
    {
        get => canJoinGameRoom;
        set => Set(ref canJoinGameRoom, value);
    }

    public string GameRoomHint => OrganisationText.T(
        "Присоединиться к игровой комнате",
        "Приєднатися до ігрової кімнати",
        "Join the game room");

    public string PrivateNote { get; init; } = "";

    private string status = "";

    /// <summary>
    /// The answer given to a friend request shown by this item: "friend" once accepted, "none"
    /// once declined, empty while open.
    /// </summary>
    public string Status
    {
        get => status;
        set => Set(ref status, value);
    }

    public string NoteHint => PrivateNote.Length == 0
        ? UiText.Translate("Личная заметка")
        : UiText.Translate("Личная заметка · Видно только вам") + "\n" + PrivateNote;

    private bool isBusy;

    public bool IsBusy
    {
        get => isBusy;
        set
        {
            // CanRespond is the inverse of IsBusy and must be re-read whenever the busy flag
            // flips.
            if (Set(ref isBusy, value)) Changed(nameof(CanRespond));
        }
    }

    public bool CanRespond => !IsBusy;

    private bool localMuted;

    public bool LocalMuted
    {
        get => localMuted;
        set
        {
            // Both the caption and the icon depend on LocalMuted, so both are notified together.
            if (Set(ref localMuted, value)) Changed(nameof(AudioDetail), nameof(AudioIcon));
        }
    }

    public string AudioDetail => UiText.Translate(LocalMuted ? "Звук отключён у вас" : "В разговоре");

    public string AudioIcon => LucideIcons.Data(LocalMuted ? "volume-x" : "mic");

    private bool speaking;

    public bool IsSpeaking
    {
        get => speaking;
        set
        {
            // The outline switches to the success color while speaking, so it is notified on every
            // change.
            if (Set(ref speaking, value)) Changed(nameof(Outline));
        }
    }

    public string Outline => IsSpeaking ? RentaroDesign.Hex("Status.Success") : RentaroDesign.Hex("Border.Subtle");

    public string? AvatarUrl => person.AvatarUrl;

    public Guid Id => person.Id;
    public string Name => person.Username;

    /// <summary>
    /// An empty name falls back to "?" instead of slicing an empty string.
    /// </summary>
    public string Initial => Name.Length == 0 ? "?" : Name[..1].ToUpperInvariant();

    /// <summary>
    /// Offline wins over any presence value; among online people "dnd" and "away" get their own
    /// colors, and every other value is treated as plain online.
    /// </summary>
    public string PresenceColor => !person.Online ? RentaroDesign.Hex("Text.Muted")
        : person.Presence == "dnd" ? RentaroDesign.Hex("Status.Danger")
        : person.Presence == "away" ? RentaroDesign.Hex("Status.Warning") : RentaroDesign.Hex("Status.Success");
    public bool Online => person.Online;

    public string Presence => UiText.Translate(!Online ? "Не в сети" : person.Presence == "dnd"
        ? "Не беспокоить" : person.Presence == "away" ? "Нет на месте" : "В сети");

    /// <summary>
    /// An explicit detail passed to the constructor overrides everything. Otherwise an online
    /// person with a game status shows that status, and anyone else shows their translated
    /// presence.
    /// </summary>
    public string Detail => detail.Length > 0
        ? detail
        : person.Online && person.GameStatus is not null
            ? UiText.GameStatus(person.GameStatus)
            : Presence;

    private static readonly string[] Palette =
    [
        RentaroDesign.Hex("Avatar.Blue"), RentaroDesign.Hex("Avatar.Violet"), RentaroDesign.Hex("Avatar.Teal"),
        RentaroDesign.Hex("Avatar.Amber"), RentaroDesign.Hex("Avatar.Teal"), RentaroDesign.Hex("Avatar.Violet")
    ];

    public string Color
    {
        get
        {
            long hash = 2166136261;
            // This is the 32-bit FNV-1a hash over the name's UTF-16 chars. The long accumulator
            // wraps unchecked, but its low 32 bits, kept by the uint cast, match 32-bit
            // arithmetic. For an empty name, 2166136261 % 6 = 1, which gives Palette[1].
            foreach (char value in Name) hash = (hash ^ value) * 16777619;
            return Palette[(uint)hash % Palette.Length];
        }
    }
}

/// <summary>
/// A missed call in the calls list: the caller, shown and called back like any person, with the
/// call and the chat it can still be joined from.
/// </summary>
public sealed class MissedItem(Person caller, string detail, Guid callId, Guid chatId) : PersonItem(caller, detail)
{
    public Guid CallId => callId;
    public Guid ChatId => chatId;
}

/// <summary>
/// A group call still running that the user may join late. CanJoin and Status change while a join
/// runs or after it fails.
/// </summary>
public sealed class JoinableCallItem(JoinableCall call) : Bindable
{
    private bool canJoin = call.CanJoin;
    private string status = "";

    public Guid Id => call.Id;
    public string Title => string.Join(", ", call.Members.Select(member => member.Username));
    /// <summary>
    /// Reserved seats count as taken, so 2 members with 1 reserved in a call of capacity 5 read
    /// "3/5".
    /// </summary>
    public string Detail => $"{call.Members.Length + call.Reserved}/{call.Capacity}";

    public bool CanJoin
    {
        get => canJoin;
        set => Set(ref canJoin, value);
    }

    public string Status
    {
        get => status;
        set => Set(ref status, value);
    }
}

public sealed class ConversationItem(ChatSummary chat, bool online = false) : Bindable
{
    private bool hasActiveGroupCall;
    private string activeCallHint = "";
    public ChatSummary Chat { get; set; } = chat;

    public bool HasActiveGroupCall
    {
        get => hasActiveGroupCall;
        set => Set(ref hasActiveGroupCall, value);
    }

    public string ActiveCallHint
    {
        get => activeCallHint;
        set => Set(ref activeCallHint, value);
    }

    private bool isPinned;

    public bool IsPinned
    {
        get => isPinned;
        set
        {
            if (Set(ref isPinned, value)) Changed(nameof(PinHint));
        }
    }

    /// <summary>
    /// Chats can be ordered by their latest message id, with higher ids meaning more recent
    /// activity.
    /// </summary>
    public long ActivityOrder => Chat.LastMessageId;

    public string PinHint => IsPinned
        ? OrganisationText.T("Открепить чат", "Відкріпити чат", "Unpin chat")
        : OrganisationText.T("Закрепить чат", "Закріпити чат", "Pin chat");

    public string? AvatarUrl { get; init; }

    private string? draftText;

    public string? DraftText
    {
        get => draftText;
        set
        {
            // A draft replaces every preview visual and the preview text, so all properties that
            // test draftText are notified together.
            if (Set(ref draftText, value)) Changed(
                nameof(Preview),
                nameof(PreviewColor),
                nameof(PreviewImage),
                nameof(PreviewStickerUrl),
                nameof(PreviewEmoji),
                nameof(PreviewEmojiImage),
                nameof(HasPreviewVisual));
        }
    }

    public string PreviewColor => draftText is null ? RentaroDesign.Hex("Text.Muted") : RentaroDesign.Hex("Accent.Foreground");

    public Guid Id => Chat.Id;
    public string Name => UiText.ChatTitle(Chat);

    public string Initial => Chat.Group
        ? "#"
        : Name[..1].ToUpperInvariant();

    public bool Online => online;

    /// <summary>
    /// Direct chats reuse PersonItem.Color with the chat title as the name. A chat with someone
    /// therefore gets the same color as that person's own avatar.
    /// </summary>
    public string Color => Chat.Group
        ? RentaroDesign.Hex("Avatar.Blue")
        : new PersonItem(new(Chat.Id, Chat.Title, online, null)).Color;

    public ChatImageView? PreviewImage => draftText is null ? Chat.PreviewImage : null;

    public string? PreviewStickerUrl => draftText is null ? Chat.PreviewStickerUrl : null;

    /// <summary>
    /// An emoji preview is only tried when no draft, image or sticker preview applies.
    /// </summary>
    public string? PreviewEmoji => draftText is null && PreviewImage is null && PreviewStickerUrl is null ? EmojiText.FirstOfEmojiOnly(Chat.Preview) : null;

    public BitmapSource? PreviewEmojiImage => PreviewEmoji is { } preview ? EmojiText.ImageFor(preview) : null;

    public bool HasPreviewVisual => PreviewImage is not null || PreviewStickerUrl is not null || PreviewEmoji is not null;

    /// <summary>
    /// Priority: draft, then sticker, then an image whose preview text is empty or the untranslated
    /// image caption, then emoji-only text, then the raw preview. With no preview text at all, the
    /// fallback depends on whether this is a group chat.
    /// </summary>
    public string Preview => draftText is not null
        ? UiText.Translate("Черновик: ") + draftText
        : PreviewStickerUrl is not null
            ? UiText.Translate("Стикер")
            : PreviewImage is not null && (string.IsNullOrEmpty(Chat.Preview) || Chat.Preview == "Изображение")
                ? UiText.Translate("Изображение")
                : PreviewEmoji is not null
                    ? UiText.Translate("Эмодзи")
                    : Chat.Preview ?? UiText.Translate(Chat.Group ? "Чат разговора" : "Начните переписку");
    public int Unread => Chat.Unread;
    public bool HasUnread => Unread > 0;
    public string Time => "";
}

public sealed class MessageItem : Bindable
{
    /// <summary>The most pinned messages one chat can hold.</summary>
    public const int PinnedMessageLimit = 50;

    private ChatMessage message;
    private bool sameSender;
    private string day;
    private bool own;
    private bool navigationFocus;
    private string? avatarUrl;
    private bool writable = true;

    public MessageItem(ChatMessage message, bool sameSender = false, string day = "", bool own = false)
    {
        this.message = message;
        this.sameSender = sameSender;
        this.day = day;
        this.own = own;
    }

    public bool NavigationFocus
    {
        get => navigationFocus;
        set => Set(ref navigationFocus, value);
    }

    public string? AvatarUrl
    {
        get => avatarUrl;
        set => Set(ref avatarUrl, value);
    }

    public bool Writable
    {
        get => writable;
        set
        {
            // Writability gates editing and reacting, so every permission derived from it is
            // re-announced.
            if (Set(ref writable, value))
                Changed(nameof(CanModify), nameof(CanEdit), nameof(CanReact));
        }
    }

    /// <summary>
    /// Only the sender's own, non-deleted messages can be modified while the chat is writable;
    /// sticker messages can be modified but not edited.
    /// </summary>
    public bool CanModify => writable && own && !message.Deleted;
    public bool CanEdit => CanModify && message.Sticker is null;
    public bool HasSticker => !message.Deleted && message.Sticker is not null;
    public ChatImageView[] Images => message.Deleted ? [] : message.Images ?? [];
    public bool HasImages => Images.Length > 0;
    public bool HasText => !HasSticker;
    public string? StickerUrl => HasSticker ? message.Sticker?.Url : null;
    public bool CanReact => writable && !message.Deleted;
    public bool IsSaved => !message.Deleted && message.Saved;
    public bool IsPinned => !message.Deleted && message.Pinned;
    public bool HasReactions => Reactions.Length > 0;
    public bool HasMetadata => own || Edited;
    public bool ShowHeaderTime => !own;

    /// <summary>
    /// A message that starts a new header block gets 10 units of space above it; continuation lines
    /// get 1.
    /// </summary>
    public Thickness GroupMargin => new(0, ShowHeader ? 10 : 1, 0, 1);

    public void GroupAfter(MessageItem? previous)
    {
        // A null previous message yields a null date. The message then starts a group and shows a
        // day separator.
        var previousDate = previous?.At.ToLocalTime().Date;
        var date = At.ToLocalTime().Date;
        // Grouping requires the same local day and the same sender, with this message no earlier
        // than the previous one and less than five minutes after it. A message at 10:04 after one
        // at 10:00 groups with it; one at 10:05 does not.
        bool grouped = previousDate == date && previous?.SenderId == SenderId && At >= previous.At
            && At - previous.At < TimeSpan.FromMinutes(5);
        // The separator is empty within the same day. Otherwise it shows the translated "today"
        // label for today, or the day, full month name and year in the current culture.
        var separator = previousDate == date ? "" : date == DateTime.Today ? UiText.Translate("Сегодня")
            : date.ToString("d MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture);
        // Notices are only raised when the computed value differs, which avoids refreshing
        // unchanged rows when a whole list is regrouped.
        if (sameSender != grouped)
        {
            sameSender = grouped;
            Changed(nameof(ShowHeader), nameof(GroupMargin));
        }
        if (day != separator)
        {
            day = separator;
            Changed(nameof(Day), nameof(ShowDay));
        }
    }

    public bool Edited => message.EditedAt > 0 && !message.Deleted;

    public string BodyColor => message.Deleted ? RentaroDesign.Hex("Text.Muted") : RentaroDesign.Hex("Text.Primary");
    public ReactionView[] Reactions => message.Reactions ?? [];

    public void Apply(ChatMessage value)
    {
        // Returns early when the new message equals the current one under ChatMessage's ==
        // operator. Otherwise every property derived from the message is notified.
        if (message == value) return;
        message = value;
        Changed(nameof(Text), nameof(Reply), nameof(HasReply), nameof(ReplySender), nameof(ReplyText), nameof(CanModify), nameof(CanEdit),
            nameof(HasSticker), nameof(HasText), nameof(Images), nameof(HasImages), nameof(StickerUrl), nameof(CanReact), nameof(IsSaved), nameof(IsPinned), nameof(Edited), nameof(BodyColor), nameof(Reactions), nameof(HasReactions),
            nameof(HasMetadata), nameof(ShowHeader), nameof(GroupMargin));
    }

    public ChatMessage Value => message;

    private bool unreadBoundary;
    public bool UnreadBoundary
    {
        get => unreadBoundary;
        set
        {
            // The first unread message always shows a header, so the flag affects ShowHeader and
            // its margin.
            if (Set(ref unreadBoundary, value)) Changed(nameof(ShowHeader), nameof(GroupMargin));
        }
    }

    public ReplyQuote? Reply => message.Reply;
    public bool HasReply => Reply is not null;
    public string ReplySender => Reply?.Available == true
        ? Reply.Sender
        : UiText.Translate("Сообщение недоступно");
    public string ReplyText => Reply?.Available == true
        ? Reply.Text
        : UiText.Translate("История скрыта или срок хранения истёк");
    public bool HasReceipt => own;

    private int recipients, delivered, read;
    public void ApplyReceipts(ReceiptPeer[]? peers)
    {
        // The sender's own receipt is ignored, as is any peer whose Floor is not below this
        // message's id. A read mark counts as delivery, so delivered is taken from the larger of
        // the two marks.
        var values = (peers ?? []).Where(p => p.Id != SenderId && p.Floor < Id).ToArray();
        int total = values.Length, deliveredCount = values.Count(p => Math.Max(p.DeliveredThrough, p.ReadThrough) >= Id),
            readCount = values.Count(p => p.ReadThrough >= Id);
        // Example: three peers, one read through this id, one only delivered through it and one
        // behind. That gives total 3, delivered 2, read 1, and ReceiptCount shows "1/3" with the
        // double-check icon.
        if (recipients == total && delivered == deliveredCount && read == readCount) return;
        recipients = total; delivered = deliveredCount; read = readCount;
        Changed(nameof(ReceiptIcon), nameof(ReceiptColor), nameof(ReceiptCount), nameof(ReceiptHint));
    }
    public string ReceiptIcon => LucideIcons.Data(delivered > 0 ? "check-check" : "check");
    public string ReceiptColor => read > 0 ? RentaroDesign.Hex("Accent.Secondary") : RentaroDesign.Hex("Text.Muted");
    /// <summary>
    /// The count is hidden in one-to-one chats. In groups it prefers the read count over the
    /// delivered count.
    /// </summary>
    public string ReceiptCount => recipients <= 1 ? "" : read > 0 ? $"{read}/{recipients}" : delivered > 0 ? $"{delivered}/{recipients}" : "";
    public string ReceiptHint => recipients == 0 ? UiText.Translate("Отправлено")
        : $"{UiText.Translate("Отправлено")} · {UiText.Translate("Доставлено")}: {delivered}/{recipients} · {UiText.Translate("Прочитано")}: {read}/{recipients}";

    public long Id => message.Id;
    public Guid ChatId => message.ChatId;
    public Guid SenderId => message.SenderId;
    public DateTimeOffset At => message.At;
    public string Sender => message.Sender;
    public string Text => message.Deleted ? UiText.Translate("Сообщение удалено") : message.Text;
    public string Initial => Sender.Length == 0 ? "?" : Sender[..1].ToUpperInvariant();
    public string Time => At.ToLocalTime().ToString("HH:mm");
    /// <summary>
    /// A reply always shows the header, even within a grouped run from the same sender.
    /// </summary>
    public bool ShowHeader => !sameSender || UnreadBoundary || HasReply;
    public string Day => day;
    public bool ShowDay => day.Length > 0;

    /// <summary>
    /// The sender is passed as online only to build a PersonItem; its Color reads just the name, so
    /// messages share the sender's avatar color.
    /// </summary>
    public string Color => new PersonItem(new(message.SenderId, message.Sender, true, null)).Color;
}
