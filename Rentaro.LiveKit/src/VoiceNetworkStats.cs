using LiveKit.Proto;

namespace Rentaro.LiveKit;

/// <summary>
/// One reading of the call's network: Rtt and Jitter in milliseconds, the losses in percent.
/// PoorOrLost is not a statistic; the client fills it from AudioRoom.QualityChanged.
/// </summary>
public sealed record VoiceNetworkSample(long Tick, double? Rtt, double? Jitter, double? ReceiveLoss,
    double? SendLoss, bool? PoorOrLost);

/// <summary>
/// Turns a room's session statistics into samples. It is kept for the room, because the receive
/// loss is measured between one Read and the next.
/// </summary>
public sealed class VoiceNetworkStats
{
    Dictionary<string, (ulong Received, long Lost)> previous = [];

    public VoiceNetworkSample? Read(IEnumerable<RtcStats> publisherStats, IEnumerable<RtcStats> subscriberStats, long nowTick)
    {
        var publisher = publisherStats.ToArray();
        var subscriber = subscriberStats.ToArray();
        var rtt = AudioRoom.SelectedRoundTrip(publisher) ?? AudioRoom.SelectedRoundTrip(subscriber);
        // Inbound audio streams: the worst jitter counts, seconds to milliseconds.
        var inbound = subscriber.Select(s => s.InboundRtp)
            .Where(s => s?.Stream?.Kind == "audio" && s.Received is not null && s.Rtc is not null).ToArray();
        var jitter = inbound.Length == 0 ? (double?)null : inbound.Max(s => s!.Received.Jitter) * 1000;
        // Receive loss covers only the packets since the previous Read: a stream seen for the first
        // time counts from its start.
        long lost = 0, received = 0;
        var current = new Dictionary<string, (ulong Received, long Lost)>();
        foreach (var stream in inbound)
        {
            var now = (stream!.Received.PacketsReceived, stream.Received.PacketsLost);
            previous.TryGetValue(stream.Rtc.Id, out var before);
            lost += now.PacketsLost - before.Lost;
            received += (long)(now.PacketsReceived - before.Received);
            current[stream.Rtc.Id] = now;
        }
        previous = current;
        var receiveLoss = lost + received > 0 ? 100.0 * lost / (lost + received) : (double?)null;
        // Send loss is what the far end reports for our audio, as a fraction of one.
        var remote = publisher.Select(s => s.RemoteInboundRtp)
            .Where(s => s?.Stream?.Kind == "audio" && s.RemoteInbound is not null).ToArray();
        var sendLoss = remote.Length == 0 ? (double?)null : remote.Max(s => s!.RemoteInbound.FractionLost) * 100;
        return rtt is null && jitter is null && receiveLoss is null && sendLoss is null
            ? null
            : new VoiceNetworkSample(nowTick, rtt, jitter, receiveLoss, sendLoss, null);
    }
}
