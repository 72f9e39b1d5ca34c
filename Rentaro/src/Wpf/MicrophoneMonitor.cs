using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Rentaro.Wpf;

/// <summary>
/// The local microphone test of the settings window. Captured audio goes through the same processor
/// as a call, in 20 ms frames, and the quality evaluator judges the level. With Listen on, the
/// processed sound plays on the chosen output device. Nothing is sent anywhere.
/// </summary>
internal sealed class MicrophoneMonitor : IDisposable
{
    private readonly MicrophoneProcessor processor = new();
    private readonly MicrophoneQualityEvaluator evaluator = new();
    private readonly MMDevice inputDevice, outputDevice;
    private readonly WasapiCapture capture;
    private readonly WasapiOut output;
    private readonly BufferedWaveProvider playback = new(new WaveFormat(48000, 16, 1)) { BufferDuration = TimeSpan.FromMilliseconds(300), DiscardOnBufferOverflow = true };
    private volatile MicrophoneOptions options;
    private volatile bool listen, disposed;
    private long startedAt = long.MaxValue, lastSignal;

    public event Action<Exception>? Error;

    public MicrophoneMonitor(MicrophoneOptions options, string? microphoneId, string? speakerId)
    {
        this.options = options;
        using var devices = new MMDeviceEnumerator();
        inputDevice = VoiceClient.Find(devices, microphoneId, DataFlow.Capture);
        outputDevice = VoiceClient.Find(devices, speakerId, DataFlow.Render);
        capture = new WasapiCapture(inputDevice);
        output = new WasapiOut(outputDevice, AudioClientShareMode.Shared, true, 60);
        output.Init(playback);
        var buffer = new BufferedWaveProvider(capture.WaveFormat) { ReadFully = false, BufferDuration = TimeSpan.FromMilliseconds(300), DiscardOnBufferOverflow = true };
        ISampleProvider samples = buffer.ToSampleProvider();
        if (samples.WaveFormat.Channels == 2) samples = new StereoToMonoSampleProvider(samples);
        if (samples.WaveFormat.Channels != 1) throw new InvalidOperationException("Выберите моно- или стереомикрофон.");
        if (samples.WaveFormat.SampleRate != 48000) samples = new WdlResamplingSampleProvider(samples, 48000);
        var floats = new float[960];
        var pcm = new short[960];
        var bytes = new byte[1920];
        var filled = 0;
        capture.DataAvailable += (_, args) =>
        {
            try
            {
                buffer.AddSamples(args.Buffer, 0, args.BytesRecorded);
                int read;
                while ((read = samples.Read(floats, 0, 960 - filled)) > 0)
                {
                    for (var i = 0; i < read; i++) pcm[filled + i] = (short)Math.Clamp(floats[i] * 32767f, short.MinValue, short.MaxValue);
                    filled += read;
                    if (filled < 960) break;
                    filled = 0;
                    // The push-to-talk key is not needed here: the frame counts as held.
                    processor.Process(pcm, this.options, false, true);
                    evaluator.Observe(processor.Peak, processor.LevelDb);
                    if (processor.Peak > 0) Interlocked.Exchange(ref lastSignal, Environment.TickCount64);
                    if (!listen) continue;
                    Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
                    playback.AddSamples(bytes, 0, bytes.Length);
                }
            }
            catch (Exception exception) { Fail(exception); }
        };
        capture.RecordingStopped += (_, args) => { if (args.Exception is not null) Fail(args.Exception); };
        output.PlaybackStopped += (_, args) => { if (args.Exception is not null) Fail(args.Exception); };
    }

    public bool Listen
    {
        get => listen;
        set { listen = value; if (!value) playback.ClearBuffer(); }
    }

    public MicrophoneOptions Options { set => options = value; }
    public float Peak => processor.Peak;
    public NoiseFilterStatus NoiseStatus => processor.NoiseStatus;

    /// <summary>
    /// No frame with any sound for 2 s since the start reads as no signal, such as from a muted
    /// device; otherwise the evaluator's judgement stands.
    /// </summary>
    public MicrophoneQuality Quality =>
        Environment.TickCount64 - Math.Max(Interlocked.Read(ref startedAt), Interlocked.Read(ref lastSignal)) > 2000 ? MicrophoneQuality.NoSignal : evaluator.Quality;

    public void Start()
    {
        _ = processor.PrepareAsync(options);
        Interlocked.Exchange(ref startedAt, Environment.TickCount64);
        output.Play();
        capture.StartRecording();
    }

    private void Fail(Exception exception)
    {
        if (!disposed) Error?.Invoke(exception);
    }

    public void Dispose()
    {
        if (disposed) return;
        // Set first, so the stop events raised below are not reported as failures.
        disposed = true;
        try { capture.StopRecording(); } catch (Exception) { }
        capture.Dispose();
        output.Dispose();
        processor.Dispose();
        inputDevice.Dispose();
        outputDevice.Dispose();
    }
}
