/*
 * Rates a link from probe round trips: Begin stamps a probe id with the caller's clock, Reply
 * turns a matching reply into smoothed round-trip and variation samples, and Snapshot grades them
 * as 0 to 3 bars. Probes unanswered for over 5000 count as lost, and only the latest 20 outcomes
 * feed the loss percentage.
 */
namespace Rentaro.Core;

public record ConnectionQuality(string Label, int Bars, double? RoundTripMs, double ProbeLossPercent, double VariationMs) {
    public ConnectionQualityState State { get; init; }
};

public sealed class ConnectionMonitor {
    private readonly object gate = new();
    private readonly Dictionary<long, long> pending = [];
    private readonly Queue<bool> results = new();
    private long sequence;
    private long lastReply;
    private double? rtt;
    private double variation;

    public long Begin(long now) {
        lock (gate) {
            Expire(now);
            var id = ++sequence;
            pending[id] = now;
            return id;
        }
    }

    public void Reply(long id, long now) {
        lock (gate) {
            // Replies that are unknown, already expired, earlier than the start or later than 5000
            // are dropped without recording any outcome.
            if (!pending.Remove(id, out var started) || now < started || now - started > 5000) return;
            var sample = now - started;
            // Variation updates before rtt so it compares against the previous average; with old
            // 100 and sample 140, variation moves a quarter toward 40 and rtt becomes 110.
            if (rtt is { } old) variation = 0.75 * variation + 0.25 * Math.Abs(sample - old);
            rtt = rtt is { } value ? 0.75 * value + 0.25 * sample : sample;
            lastReply = now;
            Record(true);
        }
    }

    private void Expire(long now) {
        foreach (var id in pending.Where(p => now - p.Value > 5000).Select(p => p.Key).ToArray()) {
            pending.Remove(id);
            Record(false);
        }
    }

    private void Record(bool success) {
        results.Enqueue(success);
        while (results.Count > 20) results.Dequeue();
    }

    public ConnectionQuality Snapshot(long now) {
        lock (gate) {
            Expire(now);
            var loss = results.Count == 0 ? 0.0 : 100.0 * results.Count(x => !x) / results.Count;
            if (rtt is null && results.Count == 0) return new ConnectionQuality("Проверяем связь…", 0, null, loss, variation) { State = ConnectionQualityState.Unrated };
            if (rtt is null) return new ConnectionQuality("Связь прерывается", 1, null, loss, variation);
            // After more than 6000 without a reply, the stale averages are still reported but the
            // link is graded as one bar.
            if (now - lastReply > 6000) return new ConnectionQuality("Связь прерывается", 1, rtt, loss, variation);
            // For example, 4% loss, 160 rtt and 30 variation gives 2 bars because rtt exceeds 150.
            var bars = loss >= 15 || rtt > 300 || variation > 100 ? 1 : loss >= 5 || rtt > 150 || variation > 50 ? 2 : 3;
            return new ConnectionQuality(bars == 3 ? "Хорошая связь" : bars == 2 ? "Нестабильная связь" : "Слабая связь", bars, rtt, loss, variation);
        }
    }
}
