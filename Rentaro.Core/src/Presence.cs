/*
 * Works out a user's shown presence from a manual mode, an optional daily quiet-hours schedule and
 * a time zone, and finds when the current quiet window ends so it can be skipped. Invisible wins
 * first, then an unexpired manual dnd, then the schedule unless SkipUntil is still in the future,
 * then away or online. Zone ids pass through PresenceTimeZones.Resolve, which validates them, maps
 * aliases and Windows ids to one spelling, and tries several system ids before throwing.
 */
using System.Globalization;

namespace Rentaro.Core;

public static class PresencePolicy
{
	public static PresenceView Resolve(PresenceInput p, DateTimeOffset now)
	{
		var unix = now.ToUnixTimeSeconds();
		if (p.Mode == "invisible")
		{
			return new("invisible", "manual", 0);
		}

		// An Until of 0 means dnd with no expiry; an expired dnd falls through to the schedule and
		// then to online.
		if (p.Mode == "dnd" && (p.Until == 0 || p.Until > unix))
		{
			return new("dnd", "manual", p.Until);
		}

		if (p.Schedule && p.SkipUntil <= unix)
		{
			var tz = PresenceTimeZones.Find(p.TimeZone);
			var local = TimeZoneInfo.ConvertTime(now, tz);
			var timeOfDay = TimeOnly.FromDateTime(local.DateTime);
			var start = TimeOnly.ParseExact(p.QuietStart, "HH:mm", CultureInfo.InvariantCulture);
			var end = TimeOnly.ParseExact(p.QuietEnd, "HH:mm", CultureInfo.InvariantCulture);
			// Equal start and end mean quiet all day; when start is later than end the window
			// wraps midnight, so with 22:00–07:00 both 23:30 and 06:59 are quiet but 07:00 is not.
			if (start == end || (start < end ? timeOfDay >= start && timeOfDay < end : timeOfDay >= start || timeOfDay < end))
			{
				return new("dnd", "schedule", 0);
			}
		}

		return new(p.Mode == "away" ? "away" : "online", "", 0);
	}

	public static long SkipCurrentSchedule(PresenceInput p, DateTimeOffset now)
	{
		// Manual mode and any earlier skip are neutralised so only the schedule decides; outside
		// quiet hours there is nothing to skip and 0 is returned.
		if (!p.Schedule || Resolve(p with { Mode = "online", SkipUntil = 0 }, now).Mode != "dnd")
		{
			return 0;
		}

		var tz = PresenceTimeZones.Find(p.TimeZone);
		var local = TimeZoneInfo.ConvertTime(now, tz);
		var end = TimeOnly.ParseExact(p.QuietEnd, "HH:mm", CultureInfo.InvariantCulture).ToTimeSpan();
		var candidate = local.Date.Add(end);
		// An end not later than now belongs to tomorrow: at 23:30 with end 07:00 the candidate
		// becomes 07:00 the next day.
		if (candidate <= local.DateTime)
		{
			candidate = candidate.AddDays(1);
		}

		while (tz.IsInvalidTime(candidate)) // non-existent DST local time: advance to next valid local time, not 24h
		{
			candidate = candidate.AddMinutes(1);
		}

		return new DateTimeOffset(
			TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(candidate, DateTimeKind.Unspecified), tz))
			.ToUnixTimeSeconds();
	}
}

public static class PresenceTimeZones
{
	/// <summary>API-stable spelling for ids that name one and the same zone.</summary>
	private static string Alias(string id) => id switch
	{
		"Europe/Kiev" or "Europe/Kyiv" or "FLE Standard Time" => "Europe/Kyiv",
		"UTC" or "Etc/UTC" or "Etc/UCT" => "UTC",
		_ => id
	};

	public static string CanonicalId(string id) { _ = Resolve(id, out var canonical); return canonical; }

	public static TimeZoneInfo Find(string id) => Resolve(id, out _);

	public static TimeZoneInfo Resolve(string id, out string canonicalId)
	{
		// Blank, over-long, odd-character or path-like ids are rejected before any system lookup.
		if (string.IsNullOrWhiteSpace(id) || id.Length > 100 ||
			id.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '/' and not '_' and not '-' and not '+' and not '.' and not ' ') ||
			id.Split('/').Any(p => p is "" or "." or ".."))
		{
			throw new TimeZoneNotFoundException("Unknown presence time zone.");
		}

		// canonicalId is set here, so it keeps this alias or IANA form even when a later fallback
		// finds the zone under another id.
		canonicalId = Alias(id);
		if (TimeZoneInfo.TryConvertWindowsIdToIanaId(canonicalId, out var iana))
		{
			canonicalId = Alias(iana);
		}

		if (TryFind(canonicalId, out var zone))
		{
			return zone;
		}

		if (canonicalId == "Europe/Kyiv" && TryFind("Europe/Kiev", out zone))
		{
			return zone;
		}

		if (id != canonicalId && TryFind(id, out zone))
		{
			return zone;
		}

		if (TimeZoneInfo.TryConvertIanaIdToWindowsId(canonicalId, out var windows) && TryFind(windows, out zone))
		{
			return zone;
		}

		if (canonicalId == "Europe/Kyiv" && TryFind("FLE Standard Time", out zone))
		{
			return zone;
		}

		throw new TimeZoneNotFoundException("Unknown presence time zone.");
	}

	private static bool TryFind(string id, out TimeZoneInfo zone)
	{
		try
		{
			zone = TimeZoneInfo.FindSystemTimeZoneById(id);
			return true;
		}
		catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
		{
			zone = null!;
			return false;
		}
	}

}
