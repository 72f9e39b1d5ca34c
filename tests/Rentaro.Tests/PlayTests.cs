using Rentaro.Core;
using Rentaro.Wpf;
using Xunit;

namespace Rentaro.Tests;

/// <summary>The play feed's paging rules that the play screen rests on.</summary>
public sealed class PlayFeedTests
{
    static readonly Guid Me = Guid.NewGuid();
    static PlaySessionView Room() => new(Guid.NewGuid(), 1, Guid.NewGuid(), new PlayPreferences("cs2", SelectedGames: ["cs2"]), 5, 1, 0, true, 200, [], "");
    static PlaySnapshot Play(PlaySessionView[] sessions, bool hasMore = false, string mood = "calm") =>
        new(true, 1, 100, [new("cs2", "CS2", [], 5, [])], new PlayPreferences(Mood: mood), 1, null!, sessions, hasMore, [], 0, false, []);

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
