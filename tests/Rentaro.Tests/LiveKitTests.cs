using System.Runtime.InteropServices;
using LiveKit.Proto;
using Rentaro.LiveKit;
using Rentaro.Stubs;
using Xunit;

namespace Rentaro.Tests;

/// <summary>AudioRoom over the LiveKit stand-in, and the rules its network figures rest on.</summary>
public sealed class LiveKitTests
{
    const string Url = "wss://livekit.stand-in";
    // 20 ms of mono audio whose halves are equal, so any two 10 ms captures in a row make the same frame.
    static readonly short[] Speech = Enumerable.Range(0, 960).Select(i => (short)(i % 480 * 13 - 3000)).ToArray();

    static async Task<AudioRoom> Join(string room, string identity)
    {
        var joined = new AudioRoom(LiveKitStandIn.Library);
        await joined.Connect(Url, LiveKitStandIn.Grant(Url, room, identity));
        return joined;
    }

    static async Task<byte[]> Hear(AudioRoom speaker, AudioRoom listener, string identity)
    {
        var heard = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        listener.Audio += (who, data) => { if (who == identity) heard.TrySetResult(data); };
        // The listener subscribes on its own event loop, so the speaker talks until a frame arrives.
        for (var i = 0; i < 200 && !heard.Task.IsCompleted; i++)
        {
            await speaker.Send(Speech);
            await Task.Delay(20);
        }
        return await heard.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task RoomMatesHearEachOtherUntilOneLeaves()
    {
        await using var alice = await Join("call", "alice");
        await using var bob = await Join("call", "bob");
        await using var carol = await Join("other", "carol");
        var carolHeard = false;
        carol.Audio += (_, _) => carolHeard = true;
        var ended = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        alice.AudioEnded += identity => ended.TrySetResult(identity);

        var speech = MemoryMarshal.AsBytes(Speech.AsSpan()).ToArray();
        Assert.Equal(speech, await Hear(alice, bob, "alice"));
        Assert.Equal(speech, await Hear(bob, alice, "bob"));
        Assert.False(carolHeard);

        await bob.DisposeAsync();
        Assert.Equal("bob", await ended.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        await alice.DisposeAsync();
        await carol.DisposeAsync();
        Assert.Equal(0, LiveKitStandIn.Handles);
    }

    [Fact]
    public async Task NetworkSampleReportsTheSessionRoundTrip()
    {
        LiveKitStandIn.RoundTrip = TimeSpan.FromMilliseconds(62.5);
        var room = await Join("stats", "dave");
        Assert.Equal(62.5, (await room.ReadNetworkSample())!.Rtt);
        Assert.Equal(62.5, await room.RoundTripMilliseconds());
        await room.DisposeAsync();
        Assert.Null(await room.ReadNetworkSample());
    }

    [Fact]
    public async Task RefusedTokenAndWrongFrameSizeThrow()
    {
        await using var room = new AudioRoom(LiveKitStandIn.Library);
        await Assert.ThrowsAsync<ArgumentException>(() => room.Send(new short[441]));
        await Assert.ThrowsAsync<IOException>(() => room.Connect(Url, "forged"));
    }

    static RtcStats Transport(string pair) => new() { Transport = new() { Transport_ = new() { SelectedCandidatePairId = pair } } };

    static RtcStats Pair(string id, double seconds, IceCandidatePairState state = IceCandidatePairState.PairSucceeded, ulong responses = 1) =>
        new() { CandidatePair = new() { Rtc = new() { Id = id }, CandidatePair_ = new() { State = state, CurrentRoundTripTime = seconds, ResponsesReceived = responses } } };

    static RtcStats Inbound(string id, ulong received, long lost, double jitter, string kind = "audio") =>
        new() { InboundRtp = new() { Rtc = new() { Id = id }, Stream = new() { Kind = kind }, Received = new() { PacketsReceived = received, PacketsLost = lost, Jitter = jitter } } };

    [Fact]
    public void SelectedRoundTripTakesTheFirstMeasuredSucceededPair()
    {
        Assert.Equal(62.5, AudioRoom.SelectedRoundTrip([Transport("b"), Pair("a", 0.5), Pair("b", 0.0625)]));
        Assert.Equal(500, AudioRoom.SelectedRoundTrip([Transport("a"), Transport("b"), Pair("a", 0.5, responses: 0), Pair("b", 0.5)]));
        Assert.Equal(250, AudioRoom.SelectedRoundTrip([Transport("a"), Transport("b"), Pair("a", 0.25), Pair("b", 0.5)]));
        Assert.Null(AudioRoom.SelectedRoundTrip([Transport("a"), Pair("a", 0.5, IceCandidatePairState.PairFrozen)]));
        foreach (var seconds in new[] { double.NaN, -0.001, 60.001 })
        {
            Assert.Null(AudioRoom.SelectedRoundTrip([Transport("a"), Pair("a", seconds)]));
        }
    }

    [Fact]
    public void NetworkStatsTakeLossSinceTheLastReadAndTheWorstAudioJitter()
    {
        var stats = new VoiceNetworkStats();
        Assert.Null(stats.Read([], [Transport("a")], 1));
        var sent = new RtcStats { RemoteInboundRtp = new() { Stream = new() { Kind = "audio" }, RemoteInbound = new() { FractionLost = 0.25 } } };
        // Video is left out; each audio stream counts from its start the first time it is seen.
        Assert.Equal(new VoiceNetworkSample(2, 62.5, 15.625, 5, 25, null), stats.Read([Transport("a"), Pair("a", 0.0625), sent],
            [Inbound("x", 90, 10, 0.0078125), Inbound("y", 100, 0, 0.015625), Inbound("v", 0, 50, 1, "video")], 2));
        Assert.Equal(new VoiceNetworkSample(3, null, 7.8125, 10, null, null), stats.Read([],
            [Inbound("x", 170, 30, 0.0078125), Inbound("y", 200, 0, 0.0078125)], 3));
        Assert.Null(stats.Read([], [Inbound("x", 170, 30, 0.0078125)], 4)!.ReceiveLoss);
    }
}
