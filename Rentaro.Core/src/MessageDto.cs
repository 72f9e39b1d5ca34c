namespace Rentaro.Core;

/// <summary>What a reply points at: its content and whether it is still reachable.</summary>
public record ReplyQuote(long Id, string Sender, string Text, bool Available = true);

/// <summary>One emoji in a message's reaction line.</summary>
public record ReactionView(string Emoji, int Count, bool Mine);

/// <summary>One catalogue sticker for the picker.</summary>
public record StickerView(string Id, string Pack, string Code, string Url, bool Enabled);

/// <summary>Rendering metadata for an image sent as a chat message.</summary>
public record ChatImageView(string Id, int Width, int Height, bool Animated);

/// <summary>Content URL for a rendered chat image.</summary>
public record ChatImageLink(string Url);
