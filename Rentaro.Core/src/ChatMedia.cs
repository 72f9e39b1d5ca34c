/*
 * Page records pairing each message's sender and time with its images.
 */
namespace Rentaro.Core;

public record ChatMediaEntry(long MessageId, Guid SenderId, string SenderName, DateTimeOffset CreatedAt, ChatImageView[] Images);
public record ChatMediaPage(ChatMediaEntry[] Items, long? NextBefore);
