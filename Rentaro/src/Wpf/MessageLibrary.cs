/*
 * Immutable records for one chat message with its chat title, and for a page of them.
 */
namespace Rentaro.Wpf;

internal sealed record MessageLibraryEntry(Rentaro.Core.ChatMessage Message, string ChatTitle);

internal sealed record MessageLibraryPage(MessageLibraryEntry[] Items, long? NextBefore);
