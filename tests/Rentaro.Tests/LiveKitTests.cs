/*
 * Tests AudioRoom over LiveKitStandIn: Send rejects a wrongly sized frame, and SelectedRoundTrip
 * reads the round trip of the selected candidate pair. VoiceNetworkStats keeps per-stream counters
 * between Read calls, so loss covers only the span since the last read.
 */
using LiveKit.Proto;
using Rentaro.LiveKit;
using Rentaro.Stubs;
using Xunit;

namespace Rentaro.Tests;

/// <summary>AudioRoom over the LiveKit stand-in, and the rules its network figures rest on.</summary>
public sealed class LiveKitTests
{
    [Fact]
    public async Task WrongFrameSizeThrows()
    {
        await using var room = new AudioRoom(LiveKitStandIn.Library);
        await Assert.ThrowsAsync<ArgumentException>(() => room.Send(new short[441]));
    }

    static RtcStats Transport(string pair) => new() { Transport = new() { Transport_ = new() { SelectedCandidatePairId = pair } } };

    static RtcStats Pair(string id, double seconds, IceCandidatePairState state = IceCandidatePairState.PairSucceeded, ulong responses = 1) =>
        new() { CandidatePair = new() { Rtc = new() { Id = id }, CandidatePair_ = new() { State = state, CurrentRoundTripTime = seconds, ResponsesReceived = responses } } };

    static RtcStats Inbound(string id, ulong received, long lost, double jitter, string kind = "audio") =>
        new() { InboundRtp = new() { Rtc = new() { Id = id }, Stream = new() { Kind = kind }, Received = new() { PacketsReceived = received, PacketsLost = lost, Jitter = jitter } } };

    [Fact]
    public void SelectedRoundTripTakesTheFirstMeasuredSucceededPair()
    {
        // Transport b selects pair b, so its 0.0625 s gives 62.5 ms.
        Assert.Equal(62.5, AudioRoom.SelectedRoundTrip([Transport("b"), Pair("a", 0.5), Pair("b", 0.0625)]));
        // Pair a has no responses, so b's 500 ms is used. When both pairs are measured, a, listed
        // first, gives 250.
        Assert.Equal(500, AudioRoom.SelectedRoundTrip([Transport("a"), Transport("b"), Pair("a", 0.5, responses: 0), Pair("b", 0.5)]));
        Assert.Equal(250, AudioRoom.SelectedRoundTrip([Transport("a"), Transport("b"), Pair("a", 0.25), Pair("b", 0.5)]));
        // A frozen pair, NaN, a negative time or a time above 60 s all give null.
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
        // In the first read, x loses 10 of 100 and y none of 100, so 10 of 200 gives 5. The worst
        // jitter is y's 15.625 ms, and FractionLost 0.25 becomes 25.
        var sent = new RtcStats { RemoteInboundRtp = new() { Stream = new() { Kind = "audio" }, RemoteInbound = new() { FractionLost = 0.25 } } };
        // Video is left out; each audio stream counts from its start the first time it is seen.
        Assert.Equal(new VoiceNetworkSample(2, 62.5, 15.625, 5, 25, null), stats.Read([Transport("a"), Pair("a", 0.0625), sent],
            [Inbound("x", 90, 10, 0.0078125), Inbound("y", 100, 0, 0.015625), Inbound("v", 0, 50, 1, "video")], 2));
        // Since the last read, x got 80 more and lost 20, and y got 100, so 20 of 200 gives 10.
        // With no pair stats there is no round trip.
        Assert.Equal(new VoiceNetworkSample(3, null, 7.8125, 10, null, null), stats.Read([],
            [Inbound("x", 170, 30, 0.0078125), Inbound("y", 200, 0, 0.0078125)], 3));
        // Stream x is unchanged since the last read, so nothing was received and receive loss is
        // null.
        Assert.Null(stats.Read([], [Inbound("x", 170, 30, 0.0078125)], 4)!.ReceiveLoss);
    }
}
