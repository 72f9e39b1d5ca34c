namespace Rentaro.Core;

/// <summary>
/// Record equality compares these arrays by reference, so copies with identical contents are
/// unequal.
/// </summary>
public record PrivatePreferences(
    FriendNote[] Notes,
    ChatNotificationPreference[] Notifications,
    bool HasArchivedNotes = false
);

// Device login.

public record LoginStart(string Challenge, string? ReturnUrl = null);

public record LoginFlow(string Id, string Url);

public record LoginPoll(string Id, string Secret, string? BrowserCode = null);

public record NameInput(string Username);

public record FriendInput(Guid UserId);

/// <summary>
/// Chat history is shared only when a caller sets this explicitly.
/// </summary>
public record CallInput(Guid UserId, bool ShareChatHistory = false);

// Receipt state for one identity in a chat.
//   DeliveredThrough  highest post delivered to them.
//   ReadThrough       highest post they have read.
public record ReceiptPeer(
    Guid Id,
    string Username,
    long Floor,
    long DeliveredThrough,
    long ReadThrough
);

public record LoginResult(string Token, bool Pending);
