/*
 * Input records for sending, editing, reacting to and typing in chat; a message's reply, sticker
 * and image fields are optional and default to null.
 */
namespace Rentaro.Core;

public record MessageInput(Guid ClientId, string Text, long? ReplyTo = null, string? StickerId = null, string[]? ImageIds = null);

public record EditMessageInput(string Text);

public record ReactionInput(string Emoji, bool Active);

public record TypingInput(bool Active);
