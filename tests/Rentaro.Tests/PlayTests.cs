using Rentaro.Core;
using Rentaro.Wpf;
using Xunit;

namespace Rentaro.Tests;

/// <summary>The play feed's paging rules that the play screen rests on.</summary>
public sealed class PlayFeedTests
{
    static readonly Guid Me = Guid.NewGuid();
    static PlaySessionView Room(Guid? leader = null, string game = "cs2", int capacity = 5, int confirmed = 1, bool recruiting = true, long until = 200, string[]? games = null) =>
        new(Guid.NewGuid(), 1, leader ?? Guid.NewGuid(), new PlayPreferences(game, SelectedGames: games ?? [game]), capacity, confirmed, 0, recruiting, until, [], "");
    static PlaySnapshot Play(PlaySessionView[] sessions, bool hasMore = false, string mood = "calm") =>
        new(true, 1, 100, [new("cs2", "CS2", [], 5, []), new("dota2", "Dota 2", [], 5, [], Enabled: false)], new PlayPreferences(Mood: mood), 1, null!, sessions, hasMore, [], 0, false, []);

    [Fact]
    public void PlayFeedShowsOnlyOpenRoomsOfOthersAndStopsPagingAtTheCap()
    {
        var open = Room();
        var feed = new PlaySessionFeed();
        feed.Apply(Play([]), Me);
        var shown = feed.Apply(Play([open, Room(Me), Room(confirmed: 5), Room(recruiting: false), Room(until: 100), Room(game: "dota2"), Room(games: ["cs2", "dota2"])]), Me, 10);
        Assert.Equal([open.Id], shown.Sessions.Select(s => s.Id));
        Assert.False(shown.HasMore);
        // More rows than the limit mean another page, until the limit reaches its cap.
        Assert.True(feed.Apply(Play([.. Enumerable.Range(0, 6).Select(_ => Room())]), Me, 5).HasMore);
        Assert.False(feed.Apply(Play([Room()], hasMore: true), Me, 5000).HasMore);
        Assert.Equal(PlaySessionFeed.MaximumLimit, feed.Limit);
        // New preferences start again at one page.
        feed.Apply(Play([Room()], mood: "fun"), Me, 50);
        Assert.Equal(PlaySessionFeed.PageSize, feed.Limit);
    }

    [Fact]
    public void PageByPageReadingKeepsEarlierRowsAndCyclesItsRefreshes()
    {
        var feed = new PlaySessionFeed();
        PlaySessionView[] rows = [.. Enumerable.Range(0, 12).Select(_ => Room())];
        feed.Apply(Play([]), Me);
        feed.Apply(Play(rows, hasMore: true), Me, 15);
        // Rows read by limit become pages 0, 5 and 10 once the service pages by five.
        var shown = feed.Apply(Play(rows[..5], hasMore: true), Me, 5, legacyOffset: 0);
        Assert.Equal(rows.Select(r => r.Id), shown.Sessions.Select(s => s.Id));
        Assert.True(feed.LegacyMode);
        Assert.Equal(10, feed.Offset);
        Assert.Equal(5, feed.RefreshOffset);
        // A page that reports no more drops the pages after it, and refreshes start over.
        shown = feed.Apply(Play(rows[5..10]), Me, 5, legacyOffset: 5);
        Assert.Equal(10, shown.Sessions.Length);
        Assert.False(shown.HasMore);
        Assert.Equal(0, feed.RefreshOffset);
        Assert.Throws<ArgumentOutOfRangeException>(() => feed.Apply(Play([]), Me, 5, legacyOffset: 3));
    }

    [Fact]
    public void ActionAnswersRefilterTheLoadedRowsAndKeepThePaging()
    {
        var feed = new PlaySessionFeed();
        PlaySessionView a = Room(), b = Room(), c = Room();
        feed.Apply(Play([]), Me);
        feed.Apply(Play([a, b, c], hasMore: true), Me, 10);
        // The answer names b as the user's room and carries no rows: the rest stay, as does HasMore.
        var shown = feed.ApplyMetadata(Play([]) with { Lobby = b }, Me);
        Assert.Equal([a.Id, c.Id], shown.Sessions.Select(s => s.Id));
        Assert.True(shown.HasMore);
        Assert.Equal(10, feed.Limit);
        // New preferences start again from the answer itself.
        Assert.Empty(feed.ApplyMetadata(Play([], mood: "fun"), Me).Sessions);
    }
}
