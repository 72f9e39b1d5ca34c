/*
 * Carries a voice call both ways through a LiveKit AudioRoom. Microphone audio from WASAPI is
 * buffered, made mono at 48 kHz and cut into 960-sample 16-bit frames. MicrophoneProcessor gates
 * each frame, and frames it lets through are queued in a bounded channel that SendAudio drains to
 * the room. Frames arriving from the room go into one buffered, gain-controlled input per
 * participant in a shared mixer, which is played through WASAPI. A second background loop reads
 * network statistics every 5 s. Start connects the room before opening any device, and
 * DisposeAsync cancels the shared token before releasing capture, room and playback in turn.
 */
using System.Runtime.InteropServices;
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Rentaro.LiveKit;

namespace Rentaro.Desktop;

/// <summary>
/// The voice transport of a LiveKit call: VoiceClient's microphone capture, processing and
/// playback over an AudioRoom, which carries the PCM both ways. Participant identities are user
/// ids. Each Start needs a new instance, as each AudioRoom connects once.
/// </summary>
public sealed class LiveKitVoiceClient : IVoiceTransport
{
    /// <summary>
    /// True once SendAudio has failed (transportFailed set to 1) or the room last reported
    /// disconnected; a reconnecting room alone does not count.
    /// </summary>
    public bool NeedsReconnect => Volatile.Read(ref transportFailed) != 0 || roomState == "disconnected";
    public bool Muted { get => muted; set => muted = value; }
    public bool InputSuspended { get => inputSuspended; set => inputSuspended = value; }
    public float MicrophoneLevel => microphoneProcessor.Peak;
    /// <summary>
    /// Follows the processor's own gate, overridden by the user's mute and by input suspension.
    /// </summary>
    public bool Transmitting => microphoneProcessor.Transmitting && !Muted && !InputSuspended;
    /// <summary>The last network reading, taken every 5 s, with PoorOrLost from the room's own quality rating.</summary>
    public VoiceNetworkSample? LatestSample { get; private set; }
    public event Action<string>? Error;
    public event Action<Guid>? Speaking;

    readonly string nativeLibraryPath, url, token; readonly Settings settings; readonly CancellationTokenSource cancel;
    readonly Dictionary<Guid, Speaker> speakers = [];
    /// <summary>
    /// The output mix format is IEEE float, 48 kHz mono, and every Speaker's gain stage must
    /// produce it to be added. ReadFully keeps the mixer returning silence when it has no inputs,
    /// so playback never reaches an end.
    /// </summary>
    readonly MixingSampleProvider mixer = new(WaveFormat.CreateIeeeFloatWaveFormat(48000, 1)) { ReadFully = true };
    readonly VolumeSampleProvider volume;
    /// <summary>At most 5 frames wait; when sending falls behind the oldest are dropped.</summary>
    readonly Channel<short[]> outgoing = Channel.CreateBounded<short[]>(new BoundedChannelOptions(5) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = true });
    readonly MicrophoneProcessor microphoneProcessor = new();
    AudioRoom? room; Task? sender, sampler; WasapiCapture? capture; WasapiOut? output; MMDevice? inputDevice, outputDevice;
    MicrophoneOptions microphoneOptions;
    /// <summary>
    /// roomState starts as connected and is replaced by the room's State event; it is volatile
    /// because that event and the property readers run on different threads.
    /// </summary>
    volatile bool muted, inputSuspended; volatile string roomState = "connected";
    /// <summary>
    /// transportFailed is written with Interlocked and read with Volatile. rating stays -1 until
    /// the room first reports quality. level is the user's volume and duck the incoming-call
    /// factor, and volume gets their product.
    /// </summary>
    int transportFailed, rating = -1; float level = 1, duck = 1; long lastError;

    public LiveKitVoiceClient(string nativeLibraryPath, string url, string token, Settings settings, CancellationToken sessionToken = default)
    {
        this.nativeLibraryPath = nativeLibraryPath; this.url = url; this.token = token; this.settings = settings;
        microphoneOptions = MicrophoneOptions.From(settings);
        // Linked, so cancelling the session, or DisposeAsync cancelling this source, stops both
        // background loops and the awaits in Start.
        cancel = CancellationTokenSource.CreateLinkedTokenSource(sessionToken);
        volume = new VolumeSampleProvider(mixer) { Volume = level = settings.Volume };
        microphoneProcessor.EnhancedUnavailable += error => Report(error, "Усиленное шумоподавление недоступно. Используется обычное.");
    }

    /// <summary>The room's rating (0 poor, 1 good, 2 excellent, 3 lost) gives the bars; reconnecting and disconnected win.</summary>
    public ConnectionQuality Quality
    {
        get
        {
            var sample = LatestSample;
            // Example: with roomState connected and rating 1 the result is two bars with State
            // Rated; with rating still -1 it is zero bars and Unrated.
            var (label, bars, state) = roomState switch
            {
                "disconnected" => ("Связь прерывается", 0, ConnectionQualityState.Disconnected),
                "reconnecting" => ("Восстанавливаем связь…", 1, ConnectionQualityState.Reconnecting),
                _ => Volatile.Read(ref rating) switch
                {
                    2 => ("Хорошая связь", 3, ConnectionQualityState.Rated),
                    1 => ("Нестабильная связь", 2, ConnectionQualityState.Rated),
                    0 => ("Слабая связь", 1, ConnectionQualityState.Rated),
                    3 => ("Связь прерывается", 1, ConnectionQualityState.Rated),
                    _ => ("Проверяем связь…", 0, ConnectionQualityState.Unrated),
                },
            };
            // RTT stays null without a sample, while loss and jitter fall back to 0.
            return new ConnectionQuality(label, bars, sample?.Rtt, sample?.ReceiveLoss ?? 0, sample?.Jitter ?? 0) { State = state };
        }
    }

    public void ApplyMicrophoneSettings()
    {
        var options = MicrophoneOptions.From(settings);
        // Published with Volatile so the capture callback and SendAudio, on other threads, pick up
        // the new mode on their next frame.
        Volatile.Write(ref microphoneOptions, options);
        microphoneProcessor.PrepareAsync(options);
    }

    public void SetParticipantAudio(Guid user, float gain, bool muted)
    {
        lock (speakers)
        {
            // A non-finite gain becomes 1 and the rest is clamped to 0..1, so 1.5 is stored as 1.
            // The setting is stored even when no speaker exists yet, and Receive applies it when
            // that participant's first frame arrives.
            settings.ParticipantVolumes[user] = new ParticipantAudio(Math.Clamp(float.IsFinite(gain) ? gain : 1f, 0, 1), muted);
            // A muted participant's gain stage is set to 0 rather than removed, so their buffer
            // keeps filling.
            if (speakers.TryGetValue(user, out var speaker)) speaker.Gain.Volume = muted ? 0 : settings.ParticipantVolumes[user].Volume;
        }
    }

    /// <summary>
    /// Example: level 0.8 while ringing (duck 0.25) plays at 0.2, and Unmute then restores 0.8.
    /// </summary>
    public void SetVolume(float value) { level = value; volume.Volume = level * duck; }
    public void Mute(IncomingCallEffect effect) { duck = effect == IncomingCallEffect.Silence ? 0 : 0.25f; volume.Volume = level * duck; }
    public void Unmute() { duck = 1; volume.Volume = level; }

    public async Task Start()
    {
        // The processor is ready before the room connects, so the first captured frame can be
        // processed.
        await microphoneProcessor.PrepareAsync(microphoneOptions).WaitAsync(cancel.Token);
        room = new AudioRoom(nativeLibraryPath);
        // Handlers are attached before Connect so that events raised while connecting are not
        // missed.
        room.Audio += Receive;
        // A participant whose audio ended loses both its dictionary entry and its mixer input; a
        // later frame from them builds a new Speaker.
        room.AudioEnded += identity => { if (Guid.TryParse(identity, out var user)) lock (speakers) if (speakers.Remove(user, out var speaker)) mixer.RemoveMixerInput(speaker.Gain); };
        room.QualityChanged += value => Volatile.Write(ref rating, value);
        room.State += state =>
        {
            roomState = state;
            // Any state other than connected is surfaced at once through Error, without the 5 s
            // throttle in Report.
            if (state != "connected") Error?.Invoke("Восстанавливаем голосовую связь…");
        };
        await room.Connect(url, token).WaitAsync(cancel.Token);

        using var devices = new MMDeviceEnumerator();
        inputDevice = VoiceClient.Find(devices, settings.Microphone, DataFlow.Capture);
        outputDevice = VoiceClient.Find(devices, settings.Speakers, DataFlow.Render);
        capture = new WasapiCapture(inputDevice);
        // Holds up to 300 ms of raw capture and discards overflow instead of growing. With
        // ReadFully false, Read returns 0 once the buffer is empty, which ends the framing loop.
        var buffer = new BufferedWaveProvider(capture.WaveFormat) { ReadFully = false, BufferDuration = TimeSpan.FromMilliseconds(300), DiscardOnBufferOverflow = true };
        ISampleProvider samples = buffer.ToSampleProvider();
        // Stereo is folded to mono; any other count above one is rejected right after.
        if (samples.WaveFormat.Channels == 2) samples = new StereoToMonoSampleProvider(samples);
        if (samples.WaveFormat.Channels != 1)
            throw new InvalidOperationException("Выберите моно- или стереомикрофон.");
        // Resampled to 48 kHz so that 960 samples make exactly 20 ms.
        if (samples.WaveFormat.SampleRate != 48000) samples = new WdlResamplingSampleProvider(samples, 48000);
        // pcm and floats are reused across callbacks, and filled counts the samples already in
        // pcm.
        var pcm = new short[960]; var floats = new float[960];
        int filled = 0;
        capture.DataAvailable += (_, args) =>
        {
            try
            {
                buffer.AddSamples(args.Buffer, 0, args.BytesRecorded);
                // As in VoiceClient: 20 ms frames of 960 samples, a partial frame carried over.
                while (true)
                {
                    int read = samples.Read(floats, 0, 960 - filled);
                    if (read == 0) break;
                    // The float-to-16-bit conversion turns 0.5 into 16383 and clamps 1.2 to 32767
                    // instead of letting it wrap.
                    for (int i = 0; i < read; i++) pcm[filled + i] = (short)Math.Clamp(floats[i] * 32767f, short.MinValue, short.MaxValue);
                    filled += read;
                    if (filled < 960) break;
                    filled = 0;
                    var options = Volatile.Read(ref microphoneOptions);
                    // The last argument is the push-to-talk gate: it is always open in other modes
                    // and open only while the shortcut is held in push-to-talk. A frame is queued
                    // only when Process returns true, and it is queued as a copy because pcm is
                    // overwritten by the next frame.
                    if (microphoneProcessor.Process(pcm, options, Muted || InputSuspended, options.Mode != VoiceInputMode.PushToTalk || PushToTalk.Held(settings.PushToTalkShortcut)))
                        outgoing.Writer.TryWrite((short[])pcm.Clone());
                }
            }
            catch (Exception exception)
            {
                Report(exception, "Не удаётся получить звук с микрофона. Проверьте его подключение.");
            }
        };
        // A stop caused by DisposeAsync finds cancellation already requested, so only an
        // unexpected stop is reported.
        capture.RecordingStopped += (_, args) => { if (args.Exception is not null && !cancel.IsCancellationRequested) Report(args.Exception, "Микрофон отключился. Проверьте его подключение."); };
        // Shared mode with event-driven sync and 60 ms latency, playing the whole mix through the
        // volume stage.
        output = new WasapiOut(outputDevice, AudioClientShareMode.Shared, true, 60);
        output.Init(volume);
        output.Play();
        // Both loops start before recording, so frames queued by the first callback already have a
        // reader.
        sender = Task.Run(SendAudio); sampler = Task.Run(SampleNetwork);
        capture.StartRecording();
    }

    /// <summary>Runs on the native callback thread with one 16-bit frame of the participant.</summary>
    void Receive(string identity, byte[] frame)
    {
        // Identities that are not GUIDs are ignored.
        if (!Guid.TryParse(identity, out var user)) return;
        lock (speakers)
        {
            // speakers is locked because Receive, AudioEnded and SetParticipantAudio run on
            // different threads.
            if (!speakers.TryGetValue(user, out var speaker))
            {
                speakers.Add(user, speaker = new Speaker());
                var audio = settings.ParticipantVolumes.GetValueOrDefault(user) ?? new ParticipantAudio(1f, false);
                // The same sanitising as SetParticipantAudio, applied to the stored setting or to
                // the default of full volume, unmuted.
                speaker.Gain.Volume = audio.Muted ? 0 : Math.Clamp(float.IsFinite(audio.Volume) ? audio.Volume : 1, 0, 1);
                mixer.AddMixerInput(speaker.Gain);
            }
            // More than 100 ms waiting is cleared to keep latency bounded, as in VoiceClient.
            if (speaker.Buffer.BufferedDuration > TimeSpan.FromMilliseconds(100)) speaker.Buffer.ClearBuffer();
            // The Speaker buffer drops anything beyond its 200 ms capacity instead of growing.
            speaker.Buffer.AddSamples(frame, 0, frame.Length);
        }
        // Speaking, as in VoiceClient, means a sample above 1200 of 32767.
        foreach (var sample in MemoryMarshal.Cast<byte, short>(frame))
            if (Math.Abs((int)sample) > 1200) { Speaking?.Invoke(user); break; }
    }

    /// <summary>
    /// Drains the queue one frame at a time and awaits each Send, so frames reach the room in
    /// order.
    /// </summary>
    async Task SendAudio()
    {
        try
        {
            // Mute, suspend and push-to-talk are checked again, so a frame queued before the user
            // muted or released the key is dropped instead of sent late.
            await foreach (var frame in outgoing.Reader.ReadAllAsync(cancel.Token))
                if (!Muted && !InputSuspended && (Volatile.Read(ref microphoneOptions).Mode != VoiceInputMode.PushToTalk || PushToTalk.Held(settings.PushToTalkShortcut)))
                    await room!.Send(frame);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // Marks the transport failed so NeedsReconnect turns true; sending does not resume
            // after this.
            Interlocked.Exchange(ref transportFailed, 1);
            Report(exception, "Восстанавливаем голосовую связь…");
        }
    }

    async Task SampleNetwork()
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
            while (await timer.WaitForNextTickAsync(cancel.Token))
            {
                // A reading that fails or times out is skipped; the next tick tries again.
                try
                {
                    // The rating is read before the await, so PoorOrLost matches the rating at
                    // request time: -1 gives null, 0 or 3 give true, and 1 or 2 give false.
                    var value = Volatile.Read(ref rating);
                    if (await room!.ReadNetworkSample() is { } sample) LatestSample = sample with { PoorOrLost = value < 0 ? null : value is 0 or 3 };
                }
                catch (Exception) when (!cancel.IsCancellationRequested) { }
            }
        }
        catch (OperationCanceledException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel comes first, so the capture's stop is not reported and SendAudio's read ends;
        // completing the writer also ends it if it is between frames.
        cancel.Cancel(); capture?.StopRecording(); capture?.Dispose(); outgoing.Writer.TryComplete();
        foreach (var task in new[] { sender, sampler })
            if (task is not null) try { await task; } catch (OperationCanceledException) { } catch (ObjectDisposedException) { }
        // The room goes first, so no more Audio arrives while the playback is released.
        if (room is not null) await room.DisposeAsync();
        // Playback stops only after the room is gone. The processor and devices are released next,
        // and the token source last, after every task that used it.
        output?.Stop(); output?.Dispose(); microphoneProcessor.Dispose(); inputDevice?.Dispose(); outputDevice?.Dispose();
        cancel.Dispose();
    }

    /// <summary>At most one report per 5 s, as in VoiceClient.</summary>
    void Report(Exception exception, string message)
    { long now = Environment.TickCount64; if (now - Interlocked.Read(ref lastError) < 5000) return; Interlocked.Exchange(ref lastError, now); AppDiagnostics.Record(exception); Error?.Invoke(message); }

    sealed class Speaker
    {
        /// <summary>
        /// Uses the same format as the room's frames. ReadFully makes an empty buffer return
        /// silence, so the mixer keeps this input until AudioEnded removes it.
        /// </summary>
        public BufferedWaveProvider Buffer { get; } = new(new WaveFormat(48000, 16, 1)) { ReadFully = true, BufferDuration = TimeSpan.FromMilliseconds(200), DiscardOnBufferOverflow = true };
        public VolumeSampleProvider Gain { get; }
        /// <summary>
        /// Gain wraps the float conversion of the buffer, which is 48 kHz mono float like the
        /// mixer.
        /// </summary>
        public Speaker() => Gain = new VolumeSampleProvider(Buffer.ToSampleProvider());
    }
}
