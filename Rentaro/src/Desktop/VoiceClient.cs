/*
 * Carries two-way voice over an encrypted UDP session. Microphone audio is cut into 20 ms mono 48
 * kHz frames and Opus-encoded on the capture callback, then handed through a small bounded channel
 * to a sender task. Received packets are checked against the grant id, decrypted and
 * replay-checked, then either answer a heartbeat or go into a per-participant jitter queue. Every
 * participant's queue is decoded on a 20 ms playout timer into a shared mixer. Start must finish
 * before audio flows: it waits for the first authenticated packet before it starts recording, and
 * DisposeAsync cancels everything and awaits the tasks before releasing devices and the socket.
 */
using Concentus;
using Concentus.Enums;
using Rentaro.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Channels;

namespace Rentaro.Desktop;

public sealed class VoiceClient : IVoiceTransport, IAsyncDisposable
{
    /// <summary>
    /// True when a send or receive task has hit a socket error, or when no authenticated packet has
    /// arrived for 8 s. With heartbeats every 2 s, that is about four missed rounds.
    /// </summary>
    public bool NeedsReconnect => Volatile.Read(ref transportFailed) != 0 || Environment.TickCount64 - Interlocked.Read(ref lastPacketTick) > 8000;
    public bool Muted { get => muted; set => muted = value; }
    public bool InputSuspended { get => inputSuspended; set => inputSuspended = value; }
    public float MicrophoneLevel => microphoneProcessor.Peak;
    /// <summary>
    /// Reports whether audio would actually go out now. The processor's gate alone is not enough,
    /// because mute and suspension are applied again at send time.
    /// </summary>
    public bool Transmitting => microphoneProcessor.Transmitting && !Muted && !InputSuspended;

    /// <summary>
    /// Publishes a new options reference that the capture callback picks up on its next frame via
    /// Volatile.Read. The processor is re-prepared without waiting for it to finish.
    /// </summary>
    public void ApplyMicrophoneSettings()
    {
        var options = MicrophoneOptions.From(settings);
        Volatile.Write(ref microphoneOptions, options);
        microphoneProcessor.PrepareAsync(options);
    }

    public ConnectionQuality Quality => connection.Snapshot(Environment.TickCount64);
    public event Action<string>? Error;
    public event Action<Guid>? Speaking;
    readonly MediaGrant grant; readonly Settings settings; readonly CancellationTokenSource cancel;
    readonly SemaphoreSlim sendGate = new(1, 1);
    readonly Dictionary<Guid, Speaker> speakers = [];
    readonly MixingSampleProvider mixer = new(WaveFormat.CreateIeeeFloatWaveFormat(48000, 1)) { ReadFully = true };
    readonly VolumeSampleProvider volume;
    UdpClient? udp; Task? receiver, playout, heartbeat; WasapiCapture? capture; WasapiOut? output; MMDevice? inputDevice, outputDevice; IOpusEncoder? encoder;
    /// <summary>
    /// counter numbers every sealed packet, heartbeats included. frame numbers every 20 ms of
    /// captured audio, whether or not it is sent. replay filters incoming counters.
    /// </summary>
    byte[] upKey = [], downKey = []; ulong counter; uint frame; readonly ReplayWindow replay = new(); long lastPacketTick = Environment.TickCount64; int transportFailed;
    /// <summary>
    /// Holds at most 5 frames (100 ms). When the sender falls behind, the oldest frame is dropped
    /// so latency stays bounded.
    /// </summary>
    readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously); readonly Channel<byte[]> outgoing = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(5) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = true }); Task? sender;
    readonly MicrophoneProcessor microphoneProcessor = new();
    readonly ConnectionMonitor connection = new();
    volatile bool muted, inputSuspended;
    MicrophoneOptions microphoneOptions;

    public VoiceClient(MediaGrant grant, Settings settings, CancellationToken sessionToken = default)
    {
        this.grant = grant; this.settings = settings; microphoneOptions = MicrophoneOptions.From(settings);
        cancel = CancellationTokenSource.CreateLinkedTokenSource(sessionToken);
        volume = new VolumeSampleProvider(mixer) { Volume = level = settings.Volume };
        microphoneProcessor.EnhancedUnavailable += error => Report(error, "Усиленное шумоподавление недоступно. Используется обычное.");
    }

    /// <summary>
    /// Stores the setting even for someone not yet heard, so GetSpeaker applies it later. A
    /// non-finite gain becomes 1 and then is clamped to 0..1.
    /// </summary>
    public void SetParticipantAudio(Guid user, float gain, bool muted)
    {
        lock (speakers)
        {
            settings.ParticipantVolumes[user] = new ParticipantAudio(Math.Clamp(float.IsFinite(gain) ? gain : 1f, 0, 1), muted);
            if (speakers.TryGetValue(user, out var speaker)) speaker.Gain.Volume = muted ? 0 : settings.ParticipantVolumes[user].Volume;
        }
    }

    float level = 1, duck = 1;
    /// <summary>
    /// Output volume is always level times duck. For example, level 0.8 while ringing gives 0.2.
    /// </summary>
    public void SetVolume(float value) { level = value; volume.Volume = level * duck; }
    /// <summary>Ducks playback to a quarter, or silences it, until Unmute.</summary>
    public void Mute(IncomingCallEffect effect) { duck = effect == IncomingCallEffect.Silence ? 0 : 0.25f; volume.Volume = level * duck; }
    public void Unmute() { duck = 1; volume.Volume = level; }

    public async Task Start()
    {
        await microphoneProcessor.PrepareAsync(microphoneOptions).WaitAsync(cancel.Token);
        var addresses = await Dns.GetHostAddressesAsync(grant.Host, cancel.Token);
        // Prefers the first IPv4 address and otherwise takes whatever resolved first. The socket
        // is created for that family and connected, so only that endpoint is used.
        var address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.First();
        udp = new UdpClient(address.AddressFamily);
        udp.Connect(address, grant.Port);
        var master = Convert.FromBase64String(grant.Key);
        // Separate keys are derived from one master key for each direction. Outgoing packets are
        // sealed with upKey and incoming ones opened with downKey.
        upKey = VoiceProtocol.DirectionKey(master, true); downKey = VoiceProtocol.DirectionKey(master, false);

        using var devices = new MMDeviceEnumerator();
        inputDevice = Find(devices, settings.Microphone, DataFlow.Capture);
        outputDevice = Find(devices, settings.Speakers, DataFlow.Render);
        capture = new WasapiCapture(inputDevice);
        var buffer = new BufferedWaveProvider(capture.WaveFormat) { ReadFully = false, BufferDuration = TimeSpan.FromMilliseconds(300), DiscardOnBufferOverflow = true };
        ISampleProvider samples = buffer.ToSampleProvider();
        // Stereo is folded to mono. Any other channel count is rejected rather than mixed down.
        if (samples.WaveFormat.Channels == 2) samples = new StereoToMonoSampleProvider(samples);
        if (samples.WaveFormat.Channels != 1)
            throw new InvalidOperationException("Выберите моно- или стереомикрофон.");
        if (samples.WaveFormat.SampleRate != 48000) samples = new WdlResamplingSampleProvider(samples, 48000);
        encoder = OpusCodecFactory.CreateEncoder(48000, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        // Voice-tuned Opus at 28 kbps with low complexity. In-band FEC is off, so lost frames are
        // left to the receiver's concealment.
        encoder.Bitrate = 28000; encoder.Complexity = 3; encoder.UseInbandFEC = false;
        // Each of 960 samples is 20 ms at 48 kHz. 1275 bytes is the largest single Opus frame.
        var pcm = new short[960]; var floats = new float[960]; var encoded = new byte[1275];
        int filled = 0;
        capture.DataAvailable += (_, args) =>
        {
            try
            {
                buffer.AddSamples(args.Buffer, 0, args.BytesRecorded);
                while (true)
                {
                    // Asks only for what completes the current frame. filled carries a partial
                    // frame across callbacks, so with 10 ms callbacks two calls make one frame.
                    // ReadFully is false, so a drained buffer returns 0 and ends the loop.
                    int read = samples.Read(floats, 0, 960 - filled);
                    if (read == 0) break;
                    for (int i = 0; i < read; i++) pcm[filled + i] = (short)Math.Clamp(floats[i] * 32767f, short.MinValue, short.MaxValue);
                    filled += read;
                    if (filled < 960) break;
                    filled = 0;
                    frame++;
                    var options = Volatile.Read(ref microphoneOptions);
                    // The processor receives the mute/suspend state and whether push-to-talk
                    // currently allows speech. Only when it returns true is the frame encoded.
                    if (microphoneProcessor.Process(pcm, options, Muted || InputSuspended, options.Mode != VoiceInputMode.PushToTalk || PushToTalk.Held(settings.PushToTalkShortcut)))
                    {
                        int size = encoder.Encode(pcm, 960, encoded, encoded.Length);
                        var payload = new byte[4 + size];
                        // The payload is a 4-byte big-endian frame number followed by the Opus
                        // bytes.
                        BinaryPrimitives.WriteUInt32BigEndian(payload, frame);
                        encoded.AsSpan(0, size).CopyTo(payload.AsSpan(4));
                        outgoing.Writer.TryWrite(payload);
                    }
                }
            }
            catch (Exception exception)
            {
                Report(exception, "Не удаётся получить звук с микрофона. Проверьте его подключение.");
            }
        };
        capture.RecordingStopped += (_, args) => { if (args.Exception is not null && !cancel.IsCancellationRequested) Report(args.Exception, "Микрофон отключился. Проверьте его подключение."); };
        output = new WasapiOut(outputDevice, AudioClientShareMode.Shared, true, 60);
        output.Init(volume);
        output.Play();
        receiver = Task.Run(Receive); playout = Task.Run(Playout); heartbeat = Task.Run(Heartbeat); sender = Task.Run(SendAudio);
        // ready is completed by Receive on the first packet that opens and passes the replay
        // check. With no such packet within 6 s, Start fails before the microphone is ever
        // started.
        try { await ready.Task.WaitAsync(TimeSpan.FromSeconds(6), cancel.Token); }
        catch (TimeoutException) { throw new IOException("Голосовой сервер временно недоступен."); }
        capture.StartRecording();
    }

    /// <summary>
    /// Falls back to the default communications endpoint when no id is saved or the saved device
    /// can't be opened for any reason.
    /// </summary>
    internal static MMDevice Find(MMDeviceEnumerator devices, string? id, DataFlow flow)
    { if (id is not null) try { return devices.GetDevice(id); } catch (Exception) { } return devices.GetDefaultAudioEndpoint(flow, Role.Communications); }

    async Task SendAudio()
    {
        try
        {
            // Frames can sit in the channel while mute or push-to-talk changes, so the gate is
            // checked again when each frame is dequeued.
            await foreach (var payload in outgoing.Reader.ReadAllAsync(cancel.Token))
                if (!Muted && !InputSuspended && (Volatile.Read(ref microphoneOptions).Mode != VoiceInputMode.PushToTalk || PushToTalk.Held(settings.PushToTalkShortcut)))
                    await Send(VoiceProtocol.Audio, payload);
        }
        catch (OperationCanceledException) { }
        catch (SocketException exception)
        {
            Interlocked.Exchange(ref transportFailed, 1);
            Report(exception, "Восстанавливаем голосовую связь…");
        }
    }

    async Task Send(byte kind, byte[] payload)
    {
        // Serializes the sender and the heartbeat so that counter increments and socket sends
        // happen in the same order. Sealing uses ++counter under the gate, so no two packets share
        // a counter.
        await sendGate.WaitAsync(cancel.Token);
        try
        {
            // Last check before sealing, since the state may have changed while waiting on the
            // gate. Heartbeats are never filtered.
            if (kind == VoiceProtocol.Audio && (Muted || InputSuspended || (Volatile.Read(ref microphoneOptions).Mode == VoiceInputMode.PushToTalk && !PushToTalk.Held(settings.PushToTalkShortcut))))
                return;
            var packet = VoiceProtocol.Seal(grant.Id, kind, ++counter, payload, upKey);
            await udp!.SendAsync(packet, cancel.Token);
        }
        finally { sendGate.Release(); }
    }

    async Task Heartbeat()
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
            // The do-while sends the first heartbeat at once instead of after the first 2 s tick.
            do
            {
                var payload = new byte[8];
                BinaryPrimitives.WriteInt64BigEndian(payload, connection.Begin(Environment.TickCount64));
                await Send(VoiceProtocol.Heartbeat, payload);
                // Raises Error directly, bypassing Report's 5 s throttle, so this repeats every
                // tick while the link looks dead.
                if (NeedsReconnect) Error?.Invoke("Восстанавливаем голосовую связь…");
            }
            while (await timer.WaitForNextTickAsync(cancel.Token));
        }
        catch (OperationCanceledException) { }
        catch (SocketException exception)
        { Interlocked.Exchange(ref transportFailed, 1); Report(exception, "Восстанавливаем голосовую связь…"); }
    }

    async Task Receive()
    {
        try
        {
            while (!cancel.IsCancellationRequested)
            {
                var result = await udp!.ReceiveAsync(cancel.Token);
                var packet = result.Buffer;
                if (!VoiceProtocol.Header(packet, out var id, out var packetCounter) || id != grant.Id) continue;
                // Decryption happens before the replay check, so a packet that fails to open never
                // reaches the replay window.
                var plain = VoiceProtocol.Open(packet, downKey); if (plain is null || !replay.Accept(packetCounter)) continue;
                Interlocked.Exchange(ref lastPacketTick, Environment.TickCount64);
                ready.TrySetResult();
                // packet[4] is the kind byte in the header. An 8-byte heartbeat echo carries the
                // value from connection.Begin back for the quality measurement.
                if (packet[4] == VoiceProtocol.Heartbeat && plain.Length == sizeof(long))
                    connection.Reply(BinaryPrimitives.ReadInt64BigEndian(plain), Environment.TickCount64);
                // Relayed audio is a 16-byte user id, a 4-byte big-endian sequence and at least
                // one Opus byte, which is why 21 is the minimum length.
                if (packet[4] != VoiceProtocol.Heartbeat && plain.Length >= 21)
                {
                    var user = new Guid(plain.AsSpan(0, 16));
                    uint sequence = BinaryPrimitives.ReadUInt32BigEndian(plain.AsSpan(16));
                    lock (speakers) GetSpeaker(user).Add(sequence, plain.AsSpan(20).ToArray());
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (SocketException exception)
        { Interlocked.Exchange(ref transportFailed, 1); if (!cancel.IsCancellationRequested) Report(exception, "Восстанавливаем голосовую связь…"); }
    }

    /// <summary>
    /// Must be called under the speakers lock. A new speaker takes its stored volume, or full
    /// volume if none is stored, and its gain stage is plugged into the mixer.
    /// </summary>
    Speaker GetSpeaker(Guid user)
    {
        if (speakers.TryGetValue(user, out var speaker)) return speaker;
        speaker = new Speaker();
        var audio = settings.ParticipantVolumes.GetValueOrDefault(user) ?? new ParticipantAudio(1f, false);
        speaker.Gain.Volume = audio.Muted ? 0 : Math.Clamp(float.IsFinite(audio.Volume) ? audio.Volume : 1, 0, 1);
        speakers.Add(user, speaker); mixer.AddMixerInput(speaker.Gain); return speaker;
    }

    async Task Playout()
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
            while (await timer.WaitForNextTickAsync(cancel.Token))
                lock (speakers) foreach (var (user, speaker) in speakers)
                {
                    try
                    {
                        if (speaker.Tick()) Speaking?.Invoke(user);
                    }
                    catch (Exception exception)
                    {
                        Report(exception, "Не удаётся воспроизвести звук. Попробуйте позвонить ещё раз." );
                    }
                }
        }
        catch (OperationCanceledException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancellation comes first so every loop exits. Recording is stopped and the channel
        // completed so no new frames are queued while the tasks are awaited.
        cancel.Cancel(); capture?.StopRecording(); capture?.Dispose(); outgoing.Writer.TryComplete();
        foreach (var task in new[] { receiver, playout, heartbeat, sender })
            if (task is not null) try { await task; } catch (OperationCanceledException) { } catch (ObjectDisposedException) { }
        // Runs only after every task has ended, so nothing is still using the socket, encoder or
        // speakers as they are released.
        output?.Stop(); output?.Dispose(); udp?.Dispose(); encoder?.Dispose(); microphoneProcessor.Dispose(); inputDevice?.Dispose(); outputDevice?.Dispose();
        foreach (var speaker in speakers.Values) speaker.Dispose(); cancel.Dispose(); sendGate.Dispose();
    }

    long lastError;
    /// <summary>
    /// At most one report per 5 s; anything inside that window is dropped, diagnostics included.
    /// </summary>
    void Report(Exception exception, string message)
    { long now = Environment.TickCount64; if (now - Interlocked.Read(ref lastError) < 5000) return; Interlocked.Exchange(ref lastError, now); AppDiagnostics.Record(exception); Error?.Invoke(message); }

    sealed class Speaker : IDisposable
    {
        public VolumeSampleProvider Gain { get; }
        /// <summary>
        /// ReadFully makes an empty buffer yield silence to the mixer instead of ending this input.
        /// </summary>
        public BufferedWaveProvider Buffer { get; } = new(new WaveFormat(48000, 16, 1)) { ReadFully = true, BufferDuration = TimeSpan.FromMilliseconds(200), DiscardOnBufferOverflow = true };
        readonly IOpusDecoder decoder = OpusCodecFactory.CreateDecoder(48000, 1);
        readonly SortedDictionary<uint, byte[]> queue = [];
        readonly short[] pcm = new short[960]; readonly byte[] bytes = new byte[1920];
        uint next; bool started; DateTimeOffset last = DateTimeOffset.UtcNow, first;
        public Speaker() => Gain = new VolumeSampleProvider(Buffer.ToSampleProvider());
        public void Add(uint sequence, byte[] data)
        {
            // Frames older than the playout position are dropped. TryAdd ignores duplicates.
            if (started && sequence < next) return;
            if (queue.Count == 0 && !started) first = DateTimeOffset.UtcNow;
            queue.TryAdd(sequence, data); last = DateTimeOffset.UtcNow;
            // The queue is capped at 10 frames (200 ms). The 11th drops the smallest sequence, and
            // playout jumps to the new smallest.
            if (queue.Count > 10) { queue.Remove(queue.Keys.First()); next = queue.Keys.First(); }
        }
        public bool Tick()
        {
            // Waits 60 ms after the first packet (about three frames) to build up a cushion, then
            // starts at the lowest queued sequence.
            if (!started) { if (queue.Count == 0 || DateTimeOffset.UtcNow - first < TimeSpan.FromMilliseconds(60)) return false; next = queue.Keys.First(); started = true; }
            // After 160 ms with nothing queued the speaker goes idle, and the next packet restarts
            // the 60 ms buffering.
            if (queue.Count == 0 && DateTimeOffset.UtcNow - last > TimeSpan.FromMilliseconds(160)) { started = false; return false; }
            // More than 100 ms already waiting in the output is discarded to keep latency bounded.
            if (Buffer.BufferedDuration > TimeSpan.FromMilliseconds(100)) Buffer.ClearBuffer();
            queue.Remove(next++, out var data);
            // If the expected frame is missing and the next queued one is more than 10 ahead,
            // playout skips to it and resets the decoder. For example, with next at 51 and
            // smallest queued 65, it jumps to 65. With 58, it conceals 50 instead.
            if (data is null && queue.Count > 0 && queue.Keys.First() > next + 10) { next = queue.Keys.First(); queue.Remove(next++, out data); decoder.ResetState(); }
            // A missing frame is decoded from empty input, so Opus fills the gap with concealment
            // audio.
            int count = decoder.Decode(data ?? [], pcm, 960, false);
            System.Buffer.BlockCopy(pcm, 0, bytes, 0, count * 2);
            Buffer.AddSamples(bytes, 0, count * 2);
            // Counts as speaking only for a real frame whose samples exceed 1200 in magnitude.
            return data is not null && pcm.Any(p => Math.Abs((int)p) > 1200);
        }
        public void Dispose() => decoder.Dispose();
    }
}
