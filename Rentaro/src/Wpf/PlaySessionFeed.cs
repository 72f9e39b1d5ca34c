/*
 * Keeps a filtered list of open play sessions for one user and one set of preferences. It grows
 * the list either by a cumulative limit or, in legacy mode, by fixed-offset pages held in
 * LegacyPlaySessionFeed. Apply clears stored state when the user or serialized preferences change,
 * the feed is disabled or has no games, or a reset is requested. It then keeps only sessions with
 * one selected enabled game that are recruiting, unexpired, not full, not the user's lobby and not
 * led by the user. ApplyMetadata refilters the last kept list when nothing relevant changed, and
 * passing legacyOffset switches to paged mode.
 */
using System.Text.Json;
using Rentaro.Core;

namespace Rentaro.Wpf;

public sealed class PlaySessionFeed
{
    private readonly LegacyPlaySessionFeed legacy = new();
    /// <summary>
    /// MaximumLimit is the legacy MaximumOffset plus one page, so both modes stop at the same
    /// depth.
    /// </summary>
    public const int PageSize = 5, MaximumLimit = 1005;
    public int Limit { get; private set; } = PageSize;
    private PlaySnapshot? current;
    private Guid? owner;
    private string? preferences;
    public bool LegacyMode { get; private set; }
    /// <summary>
    /// In limit mode this is the start of the last page, so a Limit of 15 gives 10.
    /// </summary>
    public int Offset => LegacyMode ? legacy.Offset : Limit - PageSize;
    public int RefreshOffset => LegacyMode ? legacy.RefreshOffset : 0;
    public void Reset() { current = null; owner = null; preferences = null; LegacyMode = false; Limit = PageSize; legacy.Reset(); }
    public PlaySnapshot ApplyMetadata(PlaySnapshot value, Guid user)
    {
        // Falls back to a full Apply when nothing is stored or the owner, preferences or
        // enablement differ.
        if (current is null || owner != user || preferences != JsonSerializer.Serialize(value.Preferences) || !value.Enabled || value.Games.Length == 0)
            return Apply(value, user);
        HashSet<string> games = [.. value.Games.Where(g => g.Enabled).Select(g => g.Id)];
        // Refilters the stored sessions, not value.Sessions, against the new lobby, server time
        // and enabled games, so the list keeps its loaded depth.
        PlaySnapshot refreshed = value with
        {
            Sessions = [.. current.Sessions.Where(s => s.Preferences.SelectedGames is [_]
                && s.Id != value.Lobby?.Id && s.Leader != user && s.Recruiting
                && s.PublishedUntil > value.ServerTime && games.Contains(s.Preferences.Game))],
            HasMore = current.HasMore
        };
        current = refreshed;
        return refreshed;
    }
    public PlaySnapshot Apply(PlaySnapshot value, Guid user, int requestedLimit = PageSize, bool reset = false, int? legacyOffset = null)
    {
        string encoded = JsonSerializer.Serialize(value.Preferences);
        // Preferences are compared as serialized JSON, so values equal by content count as
        // unchanged.
        bool changed = owner != user || preferences != encoded;
        if (reset || changed || !value.Enabled || value.Games.Length == 0) {
            legacy.Reset(); Limit = PageSize; current = null; }
        owner = user; preferences = encoded;
        if (legacyOffset is int offset)
        {
            // The loaded list is split into pages at offsets 0, 5, 10 and so on, so 12 sessions
            // become pages of 5, 5 and 2. Each page is marked HasMore unless it is the last one
            // and the server reported no more.
            if (!LegacyMode && current is not null)
                for (int prior = 0; prior < current.Sessions.Length; prior += PageSize)
                    legacy.Apply(current with
                    {
                        Sessions = [.. current.Sessions.Skip(prior).Take(PageSize)],
                        HasMore = prior + PageSize < current.Sessions.Length || current.HasMore
                    }, user, prior);
            // Limit follows the last legacy page plus one page, so leaving legacy mode resumes at
            // that depth.
            LegacyMode = true; current = legacy.Apply(value, user, offset, reset); Limit = legacy.Offset + PageSize;
            return current;
        }
        LegacyMode = false; legacy.Reset();
        if (!value.Enabled || value.Games.Length == 0)
        {
            PlaySnapshot disabled = value with { Sessions = [], HasMore = false };
            current = disabled;
            return disabled;
        }
        // The requested limit is clamped to 5..1005, so 0 gives 5 and 2000 gives 1005. A change of
        // user or preferences restarts at 5.
        Limit = reset || changed ? PageSize : Math.Clamp(requestedLimit, PageSize, MaximumLimit);
        HashSet<string> games = [.. value.Games.Where(g => g.Enabled).Select(g => g.Id)];
        // The list is cut to Limit before deduplication, and among repeated ids the highest
        // Version wins.
        PlaySessionView[] sessions = [.. value.Sessions.Take(Limit)
            .GroupBy(s => s.Id).Select(g => g.OrderByDescending(s => s.Version).First())
            .Where(s => s.Preferences.SelectedGames is [_]
                && s.Id != value.Lobby?.Id && s.Leader != user && s.Recruiting
                && s.PublishedUntil > value.ServerTime && s.Confirmed + s.Reserved < s.Capacity && games.Contains(s.Preferences.Game))];
        PlaySnapshot result = value with { Sessions = sessions };
        // HasMore is also true when the server sent more sessions than Limit.
        result.HasMore = Limit < MaximumLimit && (value.HasMore || value.Sessions.Length > Limit);
        current = result;
        return result;
    }
}
internal sealed class LegacyPlaySessionFeed
{
    public const int PageSize = 5, MaximumOffset = 1000;
    private readonly SortedDictionary<int, Page> pages = [];
    private Guid? owner; private string? preferences; private int lastRead = -1; private long reads;
    /// <summary>
    /// Offset is the highest stored page key, or 0 when no pages are stored.
    /// </summary>
    public int Offset => pages.Count == 0 ? 0 : pages.Keys.Last();
    /// <summary>
    /// Gives the first stored page after the one last written, or 0 if there is none.
    /// </summary>
    public int RefreshOffset => pages.Keys.FirstOrDefault(x => x > lastRead);
    public bool HasMore => pages.Count > 0 && Offset < MaximumOffset && pages[Offset].HasMore;
    public void Reset() { pages.Clear(); owner = null; preferences = null; lastRead = -1; reads = 0; }
    public PlaySnapshot Apply(PlaySnapshot value, Guid user, int offset = 0, bool reset = false)
    {
        // Offsets must be multiples of 5 within 0..1000.
        if (offset < 0 || offset > MaximumOffset || offset % PageSize is not 0) throw new ArgumentOutOfRangeException(nameof(offset));
        string encoded = JsonSerializer.Serialize(value.Preferences);
        bool changed = owner != user || preferences != encoded;
        if (reset || changed || !value.Enabled || value.Games.Length == 0) pages.Clear();
        owner = user; preferences = encoded;
        if (!value.Enabled || value.Games.Length == 0) { lastRead = -1; return value with { Sessions = [], HasMore = false }; }
        // After a change, a nonzero offset has no earlier pages to follow, so an empty result is
        // returned.
        if (changed && offset is not 0) { lastRead = -1; return value with { Sessions = [], HasMore = false }; }
        // A page is stored only at offset 0, over an existing page, or directly after the last
        // one. With pages 0 and 5, offset 10 is stored but 20 is not, though the merged list is
        // still returned.
        if (offset is 0 || pages.ContainsKey(offset) || offset == Offset + PageSize)
        {
            pages[offset] = new([.. value.Sessions.Take(PageSize)], value.HasMore, ++reads);
            lastRead = offset;
            // A page reporting no more results drops every stored page after it.
            if (!value.HasMore) foreach (int remove in pages.Keys.Where(x => x > offset).ToArray()) pages.Remove(remove);
        }
        HashSet<string> games = [.. value.Games.Where(x => x.Enabled).Select(x => x.Id)];
        // Picks one view per id by highest Version, with ties going to the most recently written
        // page.
        Dictionary<Guid, PlaySessionView> latest = pages.Values.SelectMany(p => p.Sessions.Select(s => (Session: s, p.Read))).GroupBy(x => x.Session.Id)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Session.Version).ThenByDescending(x => x.Read).First().Session);
        HashSet<Guid> ids = [];
        // Order follows first appearance by ascending page offset, and ids.Add skips repeats.
        PlaySessionView[] sessions = [.. pages.Values.SelectMany(p => p.Sessions).Where(s => ids.Add(s.Id)).Select(s => latest[s.Id])
            .Where(s => s.Preferences.SelectedGames is [_] && s.Id != value.Lobby?.Id && s.Leader != user
                && s.Recruiting && s.PublishedUntil > value.ServerTime && s.Confirmed + s.Reserved < s.Capacity && games.Contains(s.Preferences.Game))];
        return value with { Sessions = sessions, HasMore = HasMore };
    }
    private sealed record Page(PlaySessionView[] Sessions, bool HasMore, long Read);
}
