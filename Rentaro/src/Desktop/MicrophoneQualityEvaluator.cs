/*
 * Judges microphone input over windows of 100 valid frames (2 s at 20 ms each). Each window tracks
 * the loudest level and the count of near-full-scale peaks, then publishes one verdict and starts
 * over.
 */
namespace Rentaro.Desktop;

public sealed class MicrophoneQualityEvaluator
{
    private int frames, clipped;
    private float loudestDb = -96;
    private volatile MicrophoneQuality quality;
    public MicrophoneQuality Quality => quality;
    public void Observe(float peak, float levelDb)
    {
        if (!float.IsFinite(peak) || !float.IsFinite(levelDb)) return;
        loudestDb = Math.Max(loudestDb, levelDb);
        if (peak >= 0.999f) clipped++;
        if (++frames < 100) return;
        // Checked in order, so clipping wins even when loud; a loudest level of -50 dB without
        // clipping gives LowVolume.
        quality = clipped >= 3 ? MicrophoneQuality.Clipping : loudestDb < -75 ? MicrophoneQuality.TooQuiet : loudestDb < -35 ? MicrophoneQuality.LowVolume : MicrophoneQuality.Good;
        frames = 0; clipped = 0; loudestDb = -96;
    }
}

/// <summary>Listening is the state before the first 2 s judgement.</summary>
public enum MicrophoneQuality { Listening, NoSignal, TooQuiet, LowVolume, Clipping, Good }
