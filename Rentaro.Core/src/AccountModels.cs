/*
 * Immutable records that carry account data: presence settings in and out, blocked people, session
 * listings, security events, and Steam link start, proof and state. Being records, each compares
 * by value.
 */
using System;

namespace Rentaro.Core
{
    /// <summary>
    /// Any argument left out takes the default shown, so an empty call yields mode "online".
    /// </summary>
    public record PresenceInput(
        string Mode = "online",
        long Until = 0,
        bool Schedule = false,
        string QuietStart = "22:00",
        string QuietEnd = "08:00",
        string TimeZone = "UTC",
        long SkipUntil = 0);

    public record PresenceView(string Mode, string Reason = "", long Until = 0);

    public record BlockedPerson(Guid Id, string Username);

    public record SessionView(
        string Id,
        string Device,
        string Version,
        long Created,
        long LastSeen,
        long Expires,
        bool Current);

    public record SecurityEvent(long At, string Action);

    public record SteamLinkStart(string Id, string Secret, string Url);
    /// <summary>
    /// Carries the same Id and Secret fields as the start record.
    /// </summary>
    public record SteamLinkProof(string Id, string Secret);
    /// <summary>
    /// SteamId is nullable and is null unless it is passed.
    /// </summary>
    public record SteamLinkState(string Status, string? SteamId = null);
}
