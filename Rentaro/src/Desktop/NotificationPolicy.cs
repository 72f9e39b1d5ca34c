/*
 * Decides whether message and call notifications may fire, from the user's settings and the local
 * time. Quiet combines server presence, manual do-not-disturb and a daily schedule.
 */
using System.Globalization;
using Rentaro.Core;

namespace Rentaro.Desktop;

public static class NotificationPolicy
{
    public static bool ValidTime(string value) => TimeOnly.TryParseExact(value, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    /// <summary>
    /// Server presence, when set, overrides the local flag and the schedule. The window is
    /// half-open and wraps midnight: with 22:00–07:00, 23:30 is quiet and 07:00 is not. Equal times
    /// mean quiet all day, and an unparsable time means never quiet.
    /// </summary>
    public static bool Quiet(Settings s, DateTime local)
    {
        var presence = s.ServerPresence;
        if (presence is not null) return PresencePolicy.Resolve(presence, new DateTimeOffset(local)).Mode == "dnd";
        if (s.DoNotDisturb) return true;
        if (!s.QuietSchedule || !TimeOnly.TryParseExact(s.QuietStart, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start) ||
            !TimeOnly.TryParseExact(s.QuietEnd, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var end)) return false;
        var now = TimeOnly.FromDateTime(local);
        if (start == end) return true;
        return start < end ? now >= start && now < end : now >= start || now < end;
    }

    public static bool Message(Settings s, Guid chat, DateTime local) => s.NotifyMessages && !s.MutedChats.Contains(chat) && !Quiet(s, local);
    public static bool Incoming(Settings s, DateTime local) => s.NotifyIncomingCalls && !Quiet(s, local);
    public static bool Missed(Settings s, DateTime local) => s.NotifyMissedCalls && !Quiet(s, local);
    /// <summary>
    /// A missing or null entry yields sound enabled at the ring volume.
    /// </summary>
    public static SoundPreference Sound(Settings s, string name) => s.Sounds.GetValueOrDefault(name) ?? new(true, s.RingVolume);
}
