/*
 * Page records pairing saved chat messages with their chat title and save time.
 */
namespace Rentaro.Core;

public record SavedMessageEntry(ChatMessage Message, string ChatTitle, DateTimeOffset SavedAt);
public record SavedMessagePage(SavedMessageEntry[] Items, long? NextBefore);
