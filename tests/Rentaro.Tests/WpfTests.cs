/*
 * Exercises the parts of the WPF client that hold rules: translation with its fallbacks, the
 * embedded call sounds, throttling of friend-online alerts, the running-game monitor's publishing,
 * and the media disk cache's generation checks and per-account clearing. Each test drives one type
 * through a short sequence of calls and checks the result after each step. Timing is supplied as
 * plain millisecond numbers or delegates, so the rules are checked without real waiting.
 */
using System.Collections.Concurrent;
using Rentaro.Core;
using Rentaro.Wpf;
using Xunit;

namespace Rentaro.Tests;

/// <summary>The parts of the WPF client whose rules run without WPF loaded.</summary>
public sealed class WpfLogicTests
{
    [Fact]
    public void UiTextReadsEachLanguageAndFallsBackForUnknownErrors()
    {
        // UiText keeps the language as shared static state, so the finally block restores "ru" for
        // the other tests.
        try
        {
            UiText.SetLanguage("uk");
            Assert.Equal("Сьогодні", UiText.Translate("Сегодня"));
            UiText.SetLanguage("en");
            Assert.Equal("Open Dranodex", UiText.Translate("Открыть Rentaro"));
            // In English, an error text that has no translation of its own becomes the generic
            // message.
            Assert.Equal("Something went wrong. Please try again.", UiText.TranslateError("Сервер ответил странно."));
            // "en-US" is not taken as a language, so Language reads "ru" afterwards and both
            // Translate calls return the Russian text unchanged.
            UiText.SetLanguage("en-US");
            Assert.Equal("ru", UiText.Language);
            Assert.Equal("Сегодня", UiText.Translate("Сегодня"));
            Assert.Equal("Сервер ответил странно.", UiText.TranslateError("Сервер ответил странно."));
        }
        finally { UiText.SetLanguage("ru"); }
    }

    [Fact]
    public void CallSoundsAreWavesUnderTheNamesCallSoundsLoads()
    {
        foreach (var name in new[] { "incoming", "outgoing", "connected", "ended", "message" })
        {
            // Each sound must be embedded under this resource name and load as a wave that has a
            // nonzero length.
            using var wave = new NAudio.Wave.WaveFileReader(typeof(UiText).Assembly.GetManifestResourceStream("Rentaro.Sound." + name + ".wav")!);
            Assert.True(wave.TotalTime > TimeSpan.Zero);
        }
    }

    static readonly Guid Me = Guid.NewGuid();
    /// <summary>
    /// Builds a snapshot with the given version and friends, with Me as the current user and every
    /// other collection empty.
    /// </summary>
    static StateView State(long version, params Person[] friends) => new(version, new Person(Me, "me", true), friends, [], [], null!);

    [Fact]
    public void FriendOnlineAlertsOncePerTwoMinutesWithinOneSession()
    {
        var id = Guid.NewGuid();
        Person Friend(bool online, string presence = "online") => new(id, "ann", online, Presence: presence);
        var tracker = new FriendOnlineTracker();
        Assert.Null(tracker.Observe(State(1, Friend(false)), 0, true));
        // A friend who is online but has the presence "invisible" raises no alert.
        Assert.Null(tracker.Observe(State(2, Friend(true, "invisible")), 1_000, true));
        Assert.Equal(id, Assert.Single(tracker.Observe(State(3, Friend(true)), 2_000, true)!).Id);
        tracker.Observe(State(4, Friend(false)), 3_000, true);
        // At 50,000 ms, only 48,000 ms have passed since the alert at 2,000 ms, so nothing is
        // reported.
        Assert.Null(tracker.Observe(State(5, Friend(true)), 50_000, true));
        tracker.Observe(State(6, Friend(false)), 100_000, true);
        // At 122,000 ms, exactly 120,000 ms have passed since the last alert, so the friend is
        // reported again.
        Assert.NotNull(tracker.Observe(State(7, Friend(true)), 122_000, true));
        // A gap of a minute starts a fresh session, which reports nothing.
        tracker.Observe(State(8, Friend(false)), 130_000, true);
        // 190,000 ms is 60,000 ms after the observation at 130,000 ms, so this counts as a new
        // session.
        Assert.Null(tracker.Observe(State(9, Friend(true)), 190_000, true));
    }

    [Fact]
    public void RunningGamesPublishScansAndClearWhenDisabled()
    {
        var events = new BlockingCollection<RunningGame[]>();
        var scanned = new SemaphoreSlim(0);
        var found = new RunningGame("cs2", "CS2", 42, true);
        var fail = true;
        // The scan delegate releases the semaphore on every call and throws while fail is true,
        // and because the lambda captures fail, flipping it changes every later scan.
        using var monitor = new RunningGameMonitor(true, _ => { scanned.Release(); return fail ? throw new InvalidOperationException() : new[] { found }; }, TimeSpan.FromHours(1));
        monitor.Changed += events.Add;
        // Waits up to five seconds for a published set and throws TimeoutException if none
        // arrives.
        RunningGame[] Next() => events.TryTake(out var value, 5000) ? value : throw new TimeoutException();
        // With no catalogue nothing is scanned; the first lap publishes an empty set, unless it ran
        // before the subscription.
        events.TryTake(out _, 1000);
        monitor.SetCatalogue([new("cs2", "CS2", [], 5, [], Executables: [new("cs2.exe")])]);
        Assert.True(scanned.Wait(5000));
        // A failed scan publishes nothing; a new request publishes the next result.
        Assert.False(events.TryTake(out _, 200));
        fail = false;
        monitor.RequestScan();
        Assert.Equal([found], Next());
        monitor.Enabled = false;
        // Disabling the monitor publishes an empty set.
        Assert.Empty(Next());
    }

    [Fact]
    public void MediaDiskCacheDropsWritesStartedBeforeForgetAndClearsOneAccount()
    {
        var folder = Path.Combine(Path.GetTempPath(), "wpf-cache-" + Guid.NewGuid().ToString("N"));
        using var disk = new MediaDiskCache(folder, 1 << 20, TimeSpan.FromDays(1), false);
        // Each key begins with a 32-character Guid in N format, which is how ClearAccount finds
        // the keys of one account by that Guid.
        string mine = Guid.NewGuid().ToString("N") + "-a", other = Guid.NewGuid().ToString("N") + "-b";
        disk.Write(mine, [1, 2, 3], disk.Generation, default);
        var started = disk.Generation;
        disk.Forget(other);
        // This write carries the generation taken before Forget, so it is dropped even though
        // Forget named another key, and mine still reads [1, 2, 3].
        disk.Write(mine, [4], started, default);
        Assert.Equal([1, 2, 3], disk.Read(mine, 16));
        disk.Write(other, [6], disk.Generation, default);
        disk.ClearAccount(Guid.ParseExact(mine[..32], "N"));
        Assert.Null(disk.Read(mine, 16));
        Assert.Equal([6], disk.Read(other, 16));
        Directory.Delete(folder, true);
    }
}
