namespace Rentaro.Core;

/// <summary>
/// Chat-list row: id, title, kind, marker, preview, unread count.
/// </summary>
public record ChatSummary(Guid Id, string Title, bool Group, long LastMessageId,
    string Preview, int Unread, bool CanSend,
    long DeliveredThrough = 0, ReceiptPeer[]? Receipts = null, long ReadThrough = 0, long FirstUnreadId = 0,ChatImageView? PreviewImage=null,string? PreviewStickerUrl=null,
    Guid? CallId = null, Guid? UserId = null)
{
    /// <summary>Every chat that is not a call's group chat is a direct one; UserId names its other member.</summary>
    public bool Direct => !Group;
}
