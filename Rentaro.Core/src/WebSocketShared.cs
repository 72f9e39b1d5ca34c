/*
 * Immutable records for users, friend requests, missed calls, calls in progress and calls open to
 * join; the request, call and joinable-call records embed whole Person values, not bare ids.
 */
namespace Rentaro.Core;

public record Person(Guid Id, string Username, bool Online, string? AvatarUrl = null, string Presence = "online", string? GameStatus = null, DateTimeOffset? LastSeen = null);

public record FriendRequest(Guid Id, Person From);

public record MissedCall(Guid Id, Person From, DateTimeOffset At);

public record CallView(Guid Id, Person StartedBy, Person[] Members, Person[] Invited, DateTimeOffset StartedAt, bool Joined, string Transport = "udp", bool Play = false, long PlayStateVersion = 0)
{
    /// <summary>The name an incoming-call prompt shows: whoever started the call.</summary>
    public string Title => StartedBy.Username;
}

/// <summary>
/// Unset optional values mean capacity 8, joinable, not a rejoin and zero Reserved.
/// </summary>
public record JoinableCall(Guid Id, Person[] Members, int Capacity = 8, bool CanJoin = true, bool Rejoining = false, int Reserved = 0);
