using Rentaro.Desktop;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Rentaro.Wpf;

/// <summary>Process-wide event cues played on the default render endpoint.</summary>
internal sealed class CallSounds : IDisposable
{
    readonly Settings settings;
    WaveOutEvent? output;
    WaveStream? stream;
    string? current;
    VolumeSampleProvider? playingVolume;
    public CallSounds(Settings settings) => this.settings = settings;

    /// <summary>Starts, swaps, or stops the looping ring and disables it when ringing is not allowed.</summary>
    public void SetRing(string? name)
    {
        // A ring is disabled globally, per sound, or for incoming calls outside the allowed time.
        // Any of these becomes null, which stops the current ring.
        if (!settings.CallSounds || (name != null && !NotificationPolicy.Sound(settings, name).Enabled) ||
            (name == "incoming" && !NotificationPolicy.Incoming(settings, DateTime.Now))) name = null;
        // When the name is unchanged, nothing restarts and the loop keeps playing.
        if (name != current) { Stop(); if (name != null) Play(name, true, NotificationPolicy.Sound(settings, name).Volume); }
    }

    /// <summary>Re-applies the ring policy and the current volume; if the time window closes while the loop is playing, playback stops.</summary>
    public void RefreshRing()
    {
        string? active = current;
        if (active == null) return;
        SetRing(active);
        // SetRing never changes the volume of a continuing ring, so it is set here. After a stop,
        // playingVolume is null.
        if (playingVolume != null) playingVolume.Volume = Gain(NotificationPolicy.Sound(settings, active).Volume);
    }
    /// <summary>
    /// Non-finite values become silent and the rest is clamped to 0–1, so 1.5 becomes 1.
    /// </summary>
    static float Gain(float value) => Math.Clamp(float.IsFinite(value) ? value : 0, 0, 1);
    public void Cue(string name)
    {
        // A cue always stops the ring, even when the cue itself is disabled.
        Stop();
        SoundPreference sound = NotificationPolicy.Sound(settings, name);
        if (settings.CallSounds && sound.Enabled) Play(name, false, sound.Volume);
    }

    /// <summary>Plays a one-shot preview at the given volume.</summary>
    public void Preview(string name, float volume) { Stop(); Play(name, false, volume); }
    void Play(string name, bool loop, float gain)
    {
        try
        {
            WaveFileReader source = new(typeof(CallSounds).Assembly.GetManifestResourceStream("Rentaro.Sound." + name + ".wav")!);
            stream = loop ? new LoopWave(source) : source;
            playingVolume = new(stream.ToSampleProvider()) { Volume = Gain(gain) };
            output = new() { DesiredLatency = 120 };
            output.Init(playingVolume);
            // The captured instance lets a late stop event from a replaced output leave the new
            // one running.
            WaveOutEvent playing = output;
            // One-shots leave current null, so a later SetRing with the same name restarts the
            // ring.
            current = loop ? name : null;
            output.PlaybackStopped += (_, _) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            { if (output == playing && playing.PlaybackState == PlaybackState.Stopped) Stop(); });
            output.Play();
        }
        catch (Exception exception)
        {
            Stop(); AppDiagnostics.Record(exception);
        }
    }
    /// <summary>Stops looping or one-shot playback; callers own the preference policy so preview can be audible while the bell is disabled.</summary>
    public void Stop()
    {
        current = null; playingVolume = null;
        // The field is cleared before stopping, so this output's stop callback no longer matches
        // and does nothing.
        WaveOutEvent? old = output; output = null;
        old?.Stop();
        old?.Dispose();
        stream?.Dispose();
        stream = null;
    }
    public void Dispose() => Stop();

    sealed class LoopWave(WaveStream source) : WaveStream
    {
        readonly WaveStream inner = source;
        public override WaveFormat WaveFormat => inner.WaveFormat;
        /// <summary>
        /// Reports an effectively endless length for the looping stream.
        /// </summary>
        public override long Length => long.MaxValue;
        public override long Position { get => inner.Position; set => inner.Position = value % inner.Length; }
        public override int Read(byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = inner.Read(buffer, offset + total, count - total);
                // Reaching the end rewinds the stream. An empty source breaks out instead of
                // spinning forever.
                if (read == 0) { inner.Position = 0; if (inner.Length == 0) break; }
                total += read;
            }
            return total;
        }
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }
}
