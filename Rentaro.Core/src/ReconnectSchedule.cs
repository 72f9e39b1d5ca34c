/*
 * Spaces reconnect attempts: each failure moves NextAttempt forward by a doubling delay,
 * lengthened by any server retry-after, and Reset allows an immediate attempt.
 */
namespace Rentaro.Core;

/// <summary>Exponential reconnect cadence with bounded failures and honest server pacing.</summary>
public sealed class ReconnectSchedule
{
    private int failures;

    public long NextAttempt { get; private set; }

    public bool Ready(long now) => now >= NextAttempt;

    public void Failed(long now, TimeSpan? retryAfter = null)
    {
        // The shift reads failures before the increment, so delays run 1s, 2s, 4s and then 8s on
        // every later failure; a retry-after clamped to 120 s can only lengthen the delay.
        long delay = 1000L << failures;
        failures = Math.Min(failures + 1, 3);
        if (retryAfter is { } pacing)
            delay = Math.Max(delay, (long)Math.Clamp(pacing.TotalMilliseconds, 0, 120_000));
        NextAttempt = now + delay;
    }

    public void Reset() { failures = 0; NextAttempt = 0; }
}
