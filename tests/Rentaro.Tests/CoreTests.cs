/*
 * Tests the Rentaro.Core rules through small hand-built inputs: GIF sanitising and frame cutting,
 * connection quality from probe round trips, presence under quiet hours and time zones, release
 * feed signatures and asset checks, update timing, running-game detection, reconnect back-off,
 * username rules and network summary bounds. Each class builds its own fixtures and shares no
 * state with the others. Time is passed in as plain millisecond or second counts, so every case is
 * deterministic.
 */
using System.Security.Cryptography;
using System.Text;
using Rentaro.Core;
using Xunit;

namespace Rentaro.Tests;

/// <summary>GIF avatars built byte by byte: a 2-colour global table, 1 × 1 frames.</summary>
public sealed class CoreGifAvatarTests
{
    /// <summary>
    /// Logical screen as GIF89a lays it out: little-endian width and height, packed 0x80 for a
    /// global table of two colours, background index 1, aspect 0, then colour 0 black and colour 1
    /// FF1020; the header is 19 bytes long.
    /// </summary>
    static byte[] Head(int w, int h) => [.. "GIF89a"u8, (byte)w, (byte)(w >> 8), (byte)h, (byte)(h >> 8), 0x80, 1, 0, 0, 0, 0, 0xFF, 0x10, 0x20];
    /// <summary>
    /// Image descriptor at (left, 0), 1 × 1 with no local table, then LZW minimum code size 2 and a
    /// single one-byte data sub-block; a left of 1 falls outside a canvas one pixel wide.
    /// </summary>
    static byte[] Frame(byte left = 0, byte data = 0x44) => [0x2C, left, 0, 0, 0, 1, 0, 1, 0, 0, 2, 1, data, 0];
    /// <summary>
    /// Graphic control extension: packed holds the disposal method in bits 2–4 and the transparency
    /// flag in bit 0, and the delay is in hundredths of a second.
    /// </summary>
    static byte[] Gce(byte packed, byte delay, byte transparent) => [0x21, 0xF9, 4, packed, delay, 0, transparent, 0];
    /// <summary>
    /// Netscape application extension whose three-byte sub-block sets a loop count of 5.
    /// </summary>
    static readonly byte[] Loop = [0x21, 0xFF, 11, .. "NETSCAPE2.0"u8, 3, 1, 5, 0, 0];
    static readonly byte[] Comment = [0x21, 0xFE, 3, 0x68, 0x69, 0x21, 0];
    /// <summary>
    /// An application extension under another identifier, one the sanitiser does not keep.
    /// </summary>
    static readonly byte[] Xmp = [0x21, 0xFF, 11, .. "XMP DataXMP"u8, 2, 1, 2, 0];
    /// <summary>
    /// Concatenates the parts and appends the trailer byte.
    /// </summary>
    static byte[] Gif(params byte[][] parts) => [.. parts.SelectMany(p => p), 0x3B];

    // Frame 0: disposal 2, 50 ms, transparent index 1; frame 1 at x 1 with no graphic control.
    static GifAvatarData Sample() => GifAvatar.Sanitize(
        Gif(Head(2, 1), Comment, Loop, Xmp, Gce(0x09, 5, 1), Frame(), Comment, Frame(1, 0x55)));

    [Fact]
    public void SanitizeDropsCommentsAndUnknownExtensionsAndKeepsAnimation()
    {
        var gif = Sample();
        // Both comments and the unknown extension are removed, while the loop block, the graphic
        // control and both frames stay in their order.
        Assert.Equal(Gif(Head(2, 1), Loop, Gce(0x09, 5, 1), Frame(), Frame(1, 0x55)), gif.Bytes);
        Assert.Equal(5, gif.LoopCount);
        // Background index 1 selects colour FF1020, returned with full alpha.
        Assert.Equal(0xFFFF1020u, gif.BackgroundColorArgb);
        // Packed 0x09 gives disposal 2 with transparency, and delay 5 becomes 50 ms; the second
        // frame has no graphic control, so it reports zero delay, disposal 0 and no transparent
        // index.
        Assert.Equal([(0, 50, 2, (int?)1), (1, 0, 0, null)],
            gif.Frames.Select(f => (f.Left, f.DelayMilliseconds, f.DisposalMethod, f.TransparentColorIndex)));
    }

    [Fact]
    public void SanitizeRejectsBrokenOrUnsupportedFiles()
    {
        byte[][] bad =
        [
            [.. Gif(Head(1, 1), Frame()), 0],                   // bytes after the trailer
            Gif(Head(1025, 1), Frame()),                        // canvas over 1024
            [.. "GIF88a"u8, .. Gif(Head(1, 1), Frame())[6..]],  // not a GIF signature
            Gif(Head(1, 1), Frame())[..^1],                     // no trailer
            Gif(Head(1, 1), Frame(1)),                          // frame outside the canvas
            Gif(Head(1, 1), Frame(), Gce(0, 0, 0)),             // graphic control with no image
            Gif(Head(1, 1), Gce(1, 0, 2), Frame()),             // transparent index outside the table
            Gif(Head(1, 1), Loop, Loop, Frame()),               // two loop extensions
        ];
        foreach (var bytes in bad) Assert.Throws<InvalidOperationException>(() => GifAvatar.Sanitize(bytes));
    }

    [Fact]
    public void EachEntryPointKeepsItsOwnBudget()
    {
        var comment = new List<byte> { 0x21, 0xFE };
        // 6 × 1024 × 4 sub-blocks of 256 bytes each, length byte included, make a comment of 6
        // MiB.
        for (var i = 0; i < 6 * 1024 * 4; i++) { comment.Add(255); comment.AddRange(new byte[255]); }
        comment.Add(0);
        var large = Gif(Head(1, 1), Frame(), [.. comment]);
        // The general entry point refuses a file this large, while the chat one accepts it and
        // strips the comment.
        Assert.Throws<InvalidOperationException>(() => GifAvatar.Sanitize(large));
        Assert.Equal(Gif(Head(1, 1), Frame()), GifAvatar.SanitizeForChat(large).Bytes);

        // 31 frames on a 1024 × 1024 canvas exceed what chat accepts but not what playback allows.
        var frames = Gif([Head(1024, 1024), .. Enumerable.Repeat(Frame(), 31)]);
        Assert.Throws<InvalidOperationException>(() => GifAvatar.SanitizeForChat(frames));
        Assert.Equal(31, GifAvatar.SanitizeForPlayback(frames).FrameCount);
    }

    [Fact]
    public void SingleFrameCutsOneFrameToItsOwnCanvas()
    {
        var gif = Sample();
        // Frame 1 becomes a 1 × 1 image at left 0, with a graphic control of disposal 1 (0x04) and
        // no transparency.
        Assert.Equal(Gif(Head(1, 1), Gce(0x04, 0, 0), Frame(0, 0x55)), GifAvatar.SingleFrame(gif, 1));
        // Bytes 19 to 27 follow the 19-byte header: frame 0 keeps transparent index 1 but gets
        // disposal 1 and zero delay (0x05).
        Assert.Equal(Gce(0x05, 0, 1), GifAvatar.SingleFrame(gif, 0)[19..27]);
        // Only frames 0 and 1 exist.
        Assert.Throws<ArgumentOutOfRangeException>(() => GifAvatar.SingleFrame(gif, 2));
    }
}

public sealed class CoreConnectionMonitorTests
{
    /// <summary>
    /// Each probe is answered rtt ms after it starts, probes are 1000 ms apart, and the snapshot is
    /// taken 1000 ms after the last probe began.
    /// </summary>
    static ConnectionQuality After(params long[] roundTrips)
    {
        var monitor = new ConnectionMonitor();
        long now = 0;
        foreach (var rtt in roundTrips) { monitor.Reply(monitor.Begin(now), now + rtt); now += 1000; }
        return monitor.Snapshot(now);
    }

    [Fact]
    public void BarsFollowTheWorstMetric()
    {
        // With no probes there is nothing to rate.
        Assert.Equal(ConnectionQualityState.Unrated, After().State);
        // Round trips of 50, 200 and 400 ms give three, two and one bars.
        Assert.Equal((3, 50.0), (After(50).Bars, After(50).RoundTripMs));
        Assert.Equal(2, After(200).Bars);
        Assert.Equal(1, After(400).Bars);
        // 10 then 400 ms: the average is 107.5 but the variation 97.5.
        Assert.Equal((2, 97.5), (After(10, 400).Bars, After(10, 400).VariationMs));
    }

    [Fact]
    public void ExpiredProbesCountAsLossOverTheLastTwenty()
    {
        var monitor = new ConnectionMonitor();
        // Three probes begun at time 0 are never answered and have expired by 10 000 ms.
        for (var i = 0; i < 3; i++) monitor.Begin(0);
        long now = 10_000;
        for (var i = 0; i < 17; i++, now += 100) monitor.Reply(monitor.Begin(now), now + 10);
        // 3 lost out of 20 is 15 %, which on its own drops the link to one bar.
        Assert.Equal((1, 15.0), (monitor.Snapshot(now).Bars, monitor.Snapshot(now).ProbeLossPercent));
        for (var i = 0; i < 3; i++, now += 100) monitor.Reply(monitor.Begin(now), now + 10);
        // Three more answered probes push the lost ones out of the last twenty.
        Assert.Equal(0, monitor.Snapshot(now).ProbeLossPercent);
    }

    [Fact]
    public void LateRepliesAndSilenceBreakTheLink()
    {
        var late = new ConnectionMonitor();
        var probe = late.Begin(0);
        // A probe still counts as pending at exactly 5000 ms and as lost from 5001 ms on.
        Assert.Equal(0, late.Snapshot(5000).ProbeLossPercent);
        Assert.Equal((1, 100.0), (late.Snapshot(5001).Bars, late.Snapshot(5001).ProbeLossPercent));
        late.Reply(probe, 5002);
        // A reply that arrives after expiry yields no round trip.
        Assert.Null(late.Snapshot(5002).RoundTripMs);

        var silent = new ConnectionMonitor();
        silent.Reply(silent.Begin(0), 50);
        // After the last reply at 50 ms, 6000 ms of silence keeps three bars; one more millisecond
        // drops to one.
        Assert.Equal(3, silent.Snapshot(6050).Bars);
        Assert.Equal(1, silent.Snapshot(6051).Bars);
    }
}

public sealed class CorePresenceTests
{
    /// <summary>
    /// Quiet hours that cross midnight; At builds times at offset zero.
    /// </summary>
    static readonly PresenceInput Quiet = new(Schedule: true, QuietStart: "22:00", QuietEnd: "07:00");
    static DateTimeOffset At(int day, int hour, int minute) => new(2025, 1, day, hour, minute, 0, TimeSpan.Zero);

    /// <summary>
    /// The start is inclusive and the end exclusive: 22:00 is already quiet, 07:00 no longer is.
    /// </summary>
    [Theory]
    [InlineData(23, 30, "dnd")]
    [InlineData(6, 59, "dnd")]
    [InlineData(7, 0, "online")]
    [InlineData(22, 0, "dnd")]
    public void ScheduleRunsAcrossMidnight(int hour, int minute, string mode) =>
        Assert.Equal(mode, PresencePolicy.Resolve(Quiet, At(10, hour, minute)).Mode);

    [Fact]
    public void ManualModesSkipsAndEqualBounds()
    {
        var night = At(10, 23, 0);
        // A manual mode wins over the schedule and is reported with the reason manual.
        Assert.Equal(new PresenceView("invisible", "manual"), PresencePolicy.Resolve(Quiet with { Mode = "invisible" }, night));
        Assert.Equal(new PresenceView("dnd", "manual"), PresencePolicy.Resolve(new PresenceInput("dnd"), night));
        Assert.Equal(new PresenceView("online"), PresencePolicy.Resolve(new PresenceInput("dnd", 100), night));
        Assert.Equal(new PresenceView("away"), PresencePolicy.Resolve(Quiet with { Mode = "away", SkipUntil = night.ToUnixTimeSeconds() + 1 }, night));
        // With start equal to end, noon still resolves through the schedule.
        Assert.Equal("schedule", PresencePolicy.Resolve(Quiet with { QuietEnd = "22:00" }, At(10, 12, 0)).Reason);
    }

    [Fact]
    public void SkipRunsToTheNextEndOfQuietHoursInTheUsersZone()
    {
        // At 23:30 the skip runs to 07:00 the next day, whatever the earlier SkipUntil; at 06:00
        // it ends at 07:00 the same day, and outside quiet hours it returns 0.
        Assert.Equal(At(11, 7, 0).ToUnixTimeSeconds(), PresencePolicy.SkipCurrentSchedule(Quiet with { SkipUntil = 1 }, At(10, 23, 30)));
        Assert.Equal(At(10, 7, 0).ToUnixTimeSeconds(), PresencePolicy.SkipCurrentSchedule(Quiet, At(10, 6, 0)));
        Assert.Equal(0, PresencePolicy.SkipCurrentSchedule(Quiet, At(10, 12, 0)));
        // 20:30 UTC is 23:30 in Moscow (UTC+3); quiet hours there end at 04:00 UTC.
        Assert.Equal(At(11, 4, 0).ToUnixTimeSeconds(), PresencePolicy.SkipCurrentSchedule(Quiet with { TimeZone = "Europe/Moscow" }, At(10, 20, 30)));
    }

    [Fact]
    public void TimeZoneIdsAreCanonicalAndChecked()
    {
        // Old IANA names and Windows ids map to one canonical id, while a path-like or unknown id
        // throws.
        Assert.Equal("Europe/Kyiv", PresenceTimeZones.CanonicalId("Europe/Kiev"));
        Assert.Equal("Europe/Kyiv", PresenceTimeZones.CanonicalId("FLE Standard Time"));
        Assert.Equal("Europe/Moscow", PresenceTimeZones.CanonicalId("Russian Standard Time"));
        Assert.Throws<TimeZoneNotFoundException>(() => PresenceTimeZones.Find("Europe/../etc"));
        Assert.Throws<TimeZoneNotFoundException>(() => PresenceTimeZones.Find("Nowhere/Town"));
    }
}

public sealed class CoreReleaseTrustTests
{
    static readonly byte[] Feed = Encoding.UTF8.GetBytes("{\"assets\":[]}");

    static string Sign(ECDsa key, byte[] feed) =>
        Convert.ToBase64String(key.SignData(feed, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

    [Fact]
    public void OnlyTheKeysSignatureOverTheExactFeedIsTrusted()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var trust = new ReleaseTrust(key.ExportSubjectPublicKeyInfoPem());
        var signature = Sign(key, Feed);
        // A trailing newline after the base64 signature is accepted.
        trust.VerifyFeed(Feed, signature + "\n");

        // Flipping one bit of the feed, signing with another key, malformed base64 and an empty
        // feed each throw.
        byte[] changed = [.. Feed];
        changed[3] ^= 1;
        Assert.Throws<CryptographicException>(() => trust.VerifyFeed(changed, signature));
        Assert.Throws<CryptographicException>(() => trust.VerifyFeed(Feed, Sign(other, Feed)));
        Assert.Throws<CryptographicException>(() => trust.VerifyFeed(Feed, "not base64!"));
        Assert.Throws<CryptographicException>(() => trust.VerifyFeed([], signature));
    }

    /// <summary>
    /// 64 hex digits in mixed case; the first theory case shows that upper-case digits pass.
    /// </summary>
    const string Sha = "0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789abcdef";

    /// <summary>
    /// In order: the matching package passes, then a mismatched id, zero size, one byte over the
    /// cap, a path component, a trailing newline and a non-hex digit are each rejected.
    /// </summary>
    [Theory]
    [InlineData("Rentaro.Voice", "Rentaro.Voice-1.2.3-full.nupkg", Sha, 1L, true)]
    [InlineData("Rentaro.Other", "Rentaro.Voice-1.2.3-full.nupkg", Sha, 1L, false)]
    [InlineData("Rentaro.Voice", "Rentaro.Voice-1.2.3-full.nupkg", Sha, 0L, false)]
    [InlineData("Rentaro.Voice", "Rentaro.Voice-1.2.3-full.nupkg", Sha, ReleaseTrust.MaxPackageBytes + 1, false)]
    [InlineData("Rentaro.Voice", "../Rentaro.Voice-1.nupkg", Sha, 1L, false)]
    [InlineData("Rentaro.Voice", "Rentaro.Voice-1.nupkg\n", Sha, 1L, false)]
    [InlineData("Rentaro.Voice", "Rentaro.Voice-1.nupkg", "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdeg", 1L, false)]
    public void ValidAssetAcceptsOnlyTheVoicePackage(string id, string file, string sha, long size, bool valid) =>
        Assert.Equal(valid, ReleaseTrust.ValidAsset(id, file, sha, size));
}

public sealed class CoreUpdatePolicyTests
{
    /// <summary>
    /// In the tray, every activity flag false, and quiet for 30 seconds.
    /// </summary>
    static readonly UpdateActivity Idle = new(true, false, false, false, false, false, false, false, TimeSpan.FromSeconds(30));

    [Fact]
    public void AutomaticNeedsTrayAndQuietManualOnlyNoActivity()
    {
        Assert.True(UpdatePolicy.CanApply(Idle));
        // Ten seconds of quiet, or leaving the tray, blocks an automatic update, while a manual
        // one ignores both; any single activity flag blocks even a manual update.
        Assert.False(UpdatePolicy.CanApply(Idle with { QuietFor = TimeSpan.FromSeconds(10) }));
        Assert.False(UpdatePolicy.CanApply(Idle with { InTray = false }));
        Assert.True(UpdatePolicy.CanApply(Idle with { InTray = false, QuietFor = TimeSpan.FromSeconds(10) }, manual: true));
        UpdateActivity[] busy =
        [
            Idle with { InCall = true }, Idle with { HasInvitation = true }, Idle with { SigningIn = true },
            Idle with { DialogOpen = true }, Idle with { Exiting = true }, Idle with { VoiceStarting = true },
            Idle with { ActionInFlight = true },
        ];
        Assert.All(busy, a => Assert.False(UpdatePolicy.CanApply(a, manual: true)));
    }
}

public sealed class CoreRunningGamesTests
{
    /// <summary>
    /// The display name is the id followed by " name"; the executables become the game's matching
    /// rules.
    /// </summary>
    static PlayGame Game(string id, bool enabled = true, params GameExecutable[] exes) =>
        new(id, id + " name", [], 5, [], Executables: exes, Enabled: enabled);

    /// <summary>
    /// Game d is disabled and e has no executables, so neither can match.
    /// </summary>
    static readonly PlayGame[] Catalogue =
    [
        Game("a", true, new GameExecutable("alpha.exe"), new GameExecutable("launcher", WindowTitle: "Alpha", Label: "Alpha launcher")),
        Game("b", true, new GameExecutable("beta", WindowTitlePrefix: "Beta "), new GameExecutable("shared")),
        Game("c", true, new GameExecutable("shared.exe", ModeUnknown: true)),
        Game("d", false, new GameExecutable("delta")),
        Game("e"),
    ];

    [Fact]
    public void MatchesByNameTitleAndPrefixOneEntryPerGame()
    {
        var found = RunningGames.Match(
        [
            new GameProcess(1, "ALPHA.EXE"), new GameProcess(2, "launcher", true, "Alpha"),
            new GameProcess(3, "beta.exe", false, "Beta 2"), new GameProcess(4, "shared", true),
            new GameProcess(5, "delta"), new GameProcess(6, "launcher", false, "Other"),
        ], Catalogue);
        // Game a appears once, as process 2 with its rule's label; b matches beta.exe by the title
        // prefix and, having no label, takes the game's name; the disabled delta and the launcher
        // titled Other yield nothing.
        Assert.Equal([new RunningGame("a", "Alpha launcher", 2, true), new RunningGame("b", "b name", 3, false)], found);
        // A name rule that also needs a prefix fails when the title differs.
        Assert.Empty(RunningGames.Match([new GameProcess(3, "beta", false, "Gamma")], Catalogue));
    }

    [Fact]
    public void OnlyTitleRulesNeedTheWindowTitle()
    {
        // Only a name whose rule checks a title needs the title read, with case and .exe ignored;
        // a disabled game's executable is no candidate.
        Assert.True(RunningGames.NeedsWindowTitle("Launcher.exe", Catalogue));
        Assert.False(RunningGames.NeedsWindowTitle("alpha", Catalogue));
        Assert.False(new RunningGames.Matcher(Catalogue).IsCandidate("delta"));
    }

    [Fact]
    public void ChooseTakesForegroundThenPreviousThenALoneGame()
    {
        // Only b carries the flag set.
        RunningGame a = new("a", "A", 1, false), b = new("b", "B", 2, true), c = new("c", "C", 3, false);
        // The flagged game beats the previous choice; without one the previous id wins, then a
        // lone game, and otherwise nothing.
        Assert.Equal(b, RunningGames.Choose([a, b], "a"));
        Assert.Equal(c, RunningGames.Choose([a, c], "c"));
        Assert.Equal(a, RunningGames.Choose([a], "x"));
        Assert.Null(RunningGames.Choose([a, c], "x"));
    }
}

public sealed class CoreRulesTests
{
    [Fact]
    public void ReconnectBacksOffToEightSecondsAndHonoursRetryAfter()
    {
        var schedule = new ReconnectSchedule();
        var delays = new List<long>();
        // Every failure is at 100 ms, and the delay doubles from 1000 to a cap of 8000.
        for (var i = 0; i < 5; i++) { schedule.Failed(100); delays.Add(schedule.NextAttempt - 100); }
        Assert.Equal([1000, 2000, 4000, 8000, 8000], delays);
        // The last attempt is due at 8100, so 8099 is too early.
        Assert.False(schedule.Ready(8099));
        Assert.True(schedule.Ready(8100));
        // A Retry-After of 30 s sets the next attempt, an hour is capped at 120 000 ms, and after
        // Reset 10 ms is raised to the first back-off of 1000 ms.
        schedule.Failed(0, TimeSpan.FromSeconds(30));
        Assert.Equal(30_000, schedule.NextAttempt);
        schedule.Failed(0, TimeSpan.FromHours(1));
        Assert.Equal(120_000, schedule.NextAttempt);
        schedule.Reset();
        schedule.Failed(0, TimeSpan.FromMilliseconds(10));
        Assert.Equal(1000, schedule.NextAttempt);
    }

    [Fact]
    public void UsernamesAreNormalisedThenChecked()
    {
        // Normalising trims and lower-cases, and null becomes empty.
        Assert.Equal("player_1", IdentityRules.Normalize("  Player_1 "));
        Assert.Equal("", IdentityRules.Normalize(null));
        Assert.True(IdentityRules.ValidUsername("abc"));
        // ValidUsername does not normalise, so Abc fails; two letters, 25 letters, a space and
        // Cyrillic fail too.
        Assert.All(["ab", new string('a', 25), "ab c", "Abc", "абв"], name => Assert.False(IdentityRules.ValidUsername(name)));
    }

    [Fact]
    public void NetworkSummaryChecksEveryMetricsBounds()
    {
        NetworkMetric ok = new(2, 50), none = new(0, 0);
        // Four metrics given; the fifth, PoorOrLost, is optional.
        var summary = new NetworkSummary(ok, ok, ok, ok);
        Assert.True(summary.Valid());
        Assert.True((summary with { PoorOrLost = ok }).Valid());
        // All-zero metrics fail, as does a null Rtt.
        Assert.False(new NetworkSummary(none, none, none, none, none).Valid());
        Assert.False((summary with { Rtt = null! }).Valid());
        // Percentage metrics above 100 fail while jitter allows 60 000; a first value of 61, a
        // negative value or NaN fails.
        Assert.False((summary with { PoorOrLost = new(1, 101) }).Valid());
        Assert.True((summary with { Jitter = new(1, 60_000) }).Valid());
        Assert.False((summary with { SendLoss = new(1, 101) }).Valid());
        Assert.False((summary with { Rtt = new(61, 0) }).Valid());
        Assert.False((summary with { Rtt = new(1, -1) }).Valid());
        Assert.False((summary with { Rtt = new(1, double.NaN) }).Valid());
    }
}
