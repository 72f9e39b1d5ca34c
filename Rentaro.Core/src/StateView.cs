using System;

namespace Rentaro.Core;

/// Самодостаточный сериализуемый снимок состояния, посчитанный на backend и
/// отправляемый клиенту в каждом ответе и событии. Фронтенд не имеет доступа к
/// данным backend и считает ТОЛЬКО от этого объекта, сравнивая по Version.
public record StateView(
    long Version, Person Me, Person[] Friends, FriendRequest[] Requests,
    MissedCall[] Missed, CallView Call, ChatSummary[]? Chats = null,
    PrivatePreferences? Preferences = null,
    bool NeedsOnboarding = false, PresenceInput? PresenceSettings = null,
    bool PlayEnabled = false, JoinableCall[]? JoinableCalls = null,
    int SupportUnread = 0,
    long SupportRevision = 0,
    bool SupportEnabled = false,
    long ChatLibraryRevision = 0)
{
    /// <summary>
    /// Each explicit property replaces the one the record would generate for the parameter of the
    /// same name. The initializer is what copies the constructor argument in, so dropping it leaves
    /// the default. SupportUnread, SupportRevision, SupportEnabled and ChatLibraryRevision are not
    /// redeclared and keep the generated properties.
    /// </summary>
    public long Version { get; init; } = Version;
    public Person Me { get; init; } = Me;
    public Person[] Friends { get; init; } = Friends;
    public FriendRequest[] Requests { get; init; } = Requests;
    public MissedCall[] Missed { get; init; } = Missed;
    public CallView Call { get; init; } = Call;
    public ChatSummary[]? Chats { get; init; } = Chats;
    public PrivatePreferences? Preferences { get; init; } = Preferences;
    /// Первый запуск до завершения onboarding: клиент обязан запросить
    /// профиль и отправить его.
    public bool NeedsOnboarding { get; init; } = NeedsOnboarding;
    /// Свои настройки присутствия.
    public PresenceInput? PresenceSettings { get; init; } = PresenceSettings;
    public bool PlayEnabled { get; init; } = PlayEnabled;
    /// Возобновляемые live-сессии.
    public JoinableCall[]? JoinableCalls { get; init; } = JoinableCalls;
}

public record FriendNote(Guid FriendId, string Text);

public record ArchivedNotePage(FriendNote[] Items, Guid? NextAfter);

public record ChatHistoryPage(ChatSummary[] Items, long? NextBefore);

public record NoteInput(string? Text);
