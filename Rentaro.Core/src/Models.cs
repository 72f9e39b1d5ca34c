/*
 * Read-side records for a chat message with its optional reply, reactions, sticker, images and
 * flags, a page of messages with its chat summary and revision, and search results with a
 * more-available flag.
 */
namespace Rentaro.Core;

public record ChatMessage(long Id, Guid ChatId, Guid SenderId, string Sender, string Text, DateTimeOffset At, ReplyQuote? Reply = null, bool Deleted = false, long EditedAt = 0, ReactionView[]? Reactions = null, StickerView? Sticker = null, ChatImageView[]? Images = null, bool Saved = false, bool Pinned = false, bool System = false, DateTimeOffset? SavedAt = null, DateTimeOffset? PinnedAt = null, Guid? PinnedBy = null);

public record ChatPage(ChatSummary Chat, ChatMessage[] Messages, long Revision = 0);

public record MessageSearch(ChatMessage[] Messages, bool HasMore);
