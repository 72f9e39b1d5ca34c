/*
 * Reports friends who switched from offline to online since the previous snapshot, keeping each
 * friend's online state and last alert time between calls to Observe.
 */
using System;
using System.Collections.Generic;
using Rentaro.Core;

namespace Rentaro.Wpf;

internal sealed class FriendOnlineTracker
{
    private Dictionary<Guid, (bool Online, long? AlertedAt)> friends = new();
    private Guid? owner;
    private long version = -1, lastSample = -1;

    internal List<Person>? Observe(StateView next, long now, bool enabled)
    {
        // A different owner, a lower version, or 60 seconds or more since the last sample starts a
        // fresh session, in which alert times reset and no alerts fire.
        bool sameSession = owner == next.Me.Id && next.Version >= version && now - lastSample < 60_000;
        lastSample = now;
        if (sameSession && next.Version == version) return null;
        Dictionary<Guid, (bool Online, long? AlertedAt)> updated = new(next.Friends.Length);
        List<Person>? recovered = null;
        foreach (Person p in next.Friends)
        {
            if (p.Id == next.Me.Id) continue;
            bool online = p.Online && p.Presence is not ("invisible" or "offline");
            bool had = friends.TryGetValue(p.Id, out var previous);
            long? at = sameSession ? previous.AlertedAt : null;
            // Alerts repeat per friend only after 120 seconds: a friend alerted at 10,000 can
            // alert again from 130,000.
            if (enabled && sameSession && had && online && !previous.Online
                && (at is null || now - at.Value >= 120_000))
            { (recovered ??= new()).Add(p); at = now; }
            updated[p.Id] = (online, at);
        }
        friends = updated;
        owner = next.Me.Id; version = next.Version;
        return recovered;
    }
}
