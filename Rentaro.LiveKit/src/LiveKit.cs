/*
 * Joins a LiveKit room through a native FFI library as a mono 48 kHz voice participant: it
 * publishes local PCM and surfaces remote microphone audio as byte arrays. Ffi is the process-wide
 * bridge. Its Request sends a serialized protobuf and parses the reply synchronously, Async pairs
 * a request id with the completion event that arrives on the native callback, and all other events
 * go out through its static Event. AudioRoom copies audio frames on the callback thread and queues
 * room events to a single-reader channel that ProcessEvents drains. Owned native handles found by
 * Own are dropped in DisposeAsync, or earlier when a track is unpublished or unsubscribed.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using LiveKit.Proto;
using System.Diagnostics;
using System.Threading.Channels;
using RtcStats = LiveKit.Proto.RtcStats;
using CandidatePairStats = LiveKit.Proto.CandidatePairStats;

namespace Rentaro.LiveKit;

public sealed class AudioRoom : IAsyncDisposable
{
    /// <summary>
    /// Task of ProcessEvents, started in Connect; DisposeAsync completes the channel and then
    /// awaits it, so no event handling overlaps the final handle drops.
    /// </summary>
    Task? eventLoop;
    /// <summary>
    /// Native handle ids; 0 means not connected yet, which Connect, ReadNetworkSample, Send and
    /// DisposeAsync all test.
    /// </summary>
    ulong room, source;
    /// <summary>
    /// 0 until DisposeAsync swaps it to 1 with Interlocked.Exchange; other paths read it to stop
    /// doing work.
    /// </summary>
    int disposed;
    /// <summary>
    /// Every owned handle id recorded by Own, locked on itself because Own runs from both Connect
    /// and the event loop.
    /// </summary>
    readonly HashSet<ulong> handles = [];
    /// <summary>
    /// Audio stream handle to participant identity; read on the native callback thread and written
    /// by the event loop, hence concurrent.
    /// </summary>
    readonly ConcurrentDictionary<ulong, string> streams = new();
    /// <summary>
    /// Held while raising Audio and while removing a stream, so once a stream is removed under it
    /// no further Audio is raised for that stream.
    /// </summary>
    readonly object audioGate = new();
    /// <summary>
    /// Keyed by track sid; touched only by the event loop, so a plain dictionary is used.
    /// </summary>
    readonly Dictionary<string, (ulong Stream, ulong Track)> tracks = [];
    /// <summary>
    /// Publication sid to handle for remote microphone publications; decides which subscribed
    /// tracks get audio streams and which are resubscribed after a reconnect.
    /// </summary>
    readonly ConcurrentDictionary<string, ulong> microphonePublications = new();
    /// <summary>
    /// Unbounded so the native callback never blocks on TryWrite; ProcessEvents is the single
    /// reader.
    /// </summary>
    readonly Channel<RoomEvent> events = Channel.CreateUnbounded<RoomEvent>(new() { SingleReader = true });
    /// <summary>
    /// Allows one Send at a time, which keeps frames in order; DisposeAsync also takes it, so
    /// disconnect waits for an in-flight capture.
    /// </summary>
    readonly SemaphoreSlim captureGate = new(1, 1);
    /// <summary>
    /// Identity from the Connect reply; ConnectionQualityChanged is reported only for this
    /// participant.
    /// </summary>
    string localIdentity = "";
    /// <summary>
    /// Kept across ReadNetworkSample calls, each passing publisher and subscriber stats with the
    /// current millisecond tick.
    /// </summary>
    readonly VoiceNetworkStats networkStats = new();
    /// <summary>
    /// Raised on the native callback thread under audioGate with a fresh copy of 16-bit PCM; one
    /// channel of 960 samples gives 1 × 960 × 2 = 1920 bytes.
    /// </summary>
    public event Action<string, byte[]>? Audio;
    /// <summary>
    /// Raised from the event loop once an identity has no remaining audio stream.
    /// </summary>
    public event Action<string>? AudioEnded;
    /// <summary>
    /// Receives "reconnecting", "connected" or "disconnected" from the event loop.
    /// </summary>
    public event Action<string>? State;
    /// <summary>
    /// Carries the local participant's connection quality enum value cast to int.
    /// </summary>
    public event Action<int>? QualityChanged;
    /// <summary>
    /// Ffi initialization is process-wide, so the library path from the first instance is the one
    /// that is loaded.
    /// </summary>
    public AudioRoom(string nativeLibrary)
    {
        Ffi.Initialize(nativeLibrary);
    }
    /// <summary>
    /// Connects with auto-subscribe off, publishes a local microphone track, and leaves the event
    /// loop running; relayOnly restricts ICE to relay candidates. The 65 s managed wait is longer
    /// than the 30 s native connect timeout.
    /// </summary>
    public async Task Connect(string url, string token, bool relayOnly = false)
    {
        // An instance is single use: a held room handle or prior disposal rejects the call.
        if (room != 0 || disposed != 0)
        {
            throw new InvalidOperationException("Session is not reusable");
        }
        Ffi.Event += OnEvent;
        var connected = (await Ffi.Async(id => new FfiRequest
        {
            Connect = new()
            {
                Url = url,
                Token = token,
                RequestAsyncId = id,
                Options = new()
                {
                    AutoSubscribe = false,
                    JoinRetries = 1,
                    ConnectTimeoutMs = 30000,
                    RtcConfig = new()
                    {
                        IceTransportType = relayOnly
                            ? IceTransportType.TransportRelay
                            : IceTransportType.TransportAll
                    }
                }
            }
        }, TimeSpan.FromSeconds(65))).Connect;
        // A null Result is the failure case of the reply, and its Error text is carried into the
        // exception.
        if (connected.Result is null)
        {
            throw new IOException("LiveKit connection failed: " + connected.Error);
        }
        // Own walks the whole reply, recording the room, local participant, remote participants
        // and their publications for disposal.
        Own(connected.Result);
        room = connected.Result.Room.Handle.Id;
        localIdentity = connected.Result.LocalParticipant.Info.Identity;
        // The loop starts before existing publications are handled and before ReadyForRoomEvent is
        // sent, so events queued from then on are drained.
        eventLoop = ProcessEvents();
        // Each existing publication goes through the microphone filter: microphones are recorded
        // and subscribed, everything else is explicitly unsubscribed.
        foreach (var participant in connected.Result.Participants)
        {
            foreach (var publication in participant.Publications)
            {
                SubscribeMicrophone(publication);
            }
        }
        // Sent once the loop is running and the initial publications have been handled.
        Ffi.Request(new() { ReadyForRoomEvent = new() { RoomHandle = room } });
        // Mono 48 kHz, matching the frame layout that Send passes to CaptureAudioFrame.
        var sourceReply = Ffi.Request(new()
        {
            NewAudioSource = new()
            {
                Type = AudioSourceType.AudioSourceNative,
                SampleRate = 48000,
                NumChannels = 1,
                QueueSizeMs = 0
            }
        }).NewAudioSource.Source;
        Own(sourceReply);
        source = sourceReply.Handle.Id;
        // Local track bound to the source, published below as a microphone with a 28 kbps cap, DTX
        // and RED.
        var trackReply = Ffi.Request(new()
        {
            CreateAudioTrack = new()
            {
                Name = "microphone",
                SourceHandle = source
            }
        }).CreateAudioTrack.Track;
        Own(trackReply);
        var published = (await Ffi.Async(id => new FfiRequest
        {
            PublishTrack = new()
            {
                RequestAsyncId = id,
                LocalParticipantHandle = connected.Result.LocalParticipant.Handle.Id,
                TrackHandle = trackReply.Handle.Id,
                Options = new()
                {
                    Source = TrackSource.SourceMicrophone,
                    AudioEncoding = new() { MaxBitrate = 28_000 },
                    Dtx = true,
                    Red = true
                }
            }
        })).PublishTrack;
        // On failure the handles recorded so far stay in handles and are dropped by DisposeAsync.
        if (published.Publication is null)
        {
            throw new IOException("LiveKit publish failed: " + published.Error);
        }
        Own(published.Publication);
    }
    /// <summary>
    /// Returns null when disposed, not connected, or the stats reply has no result; a 4 s timeout
    /// surfaces as TimeoutException from Ffi.Async.
    /// </summary>
    public async Task<VoiceNetworkSample?> ReadNetworkSample()
    {
        if (disposed != 0 || room == 0)
        {
            return null;
        }
        var stats = (await Ffi.Async(id => new FfiRequest
        {
            GetSessionStats = new()
            {
                RoomHandle = room,
                RequestAsyncId = id
            }
        }, TimeSpan.FromSeconds(4))).GetSessionStats;
        return stats?.Result is null
            ? null
            : networkStats.Read(stats.Result.PublisherStats, stats.Result.SubscriberStats, Environment.TickCount64);
    }
    public async Task<double?> RoundTripMilliseconds()
    {
        return (await ReadNetworkSample())?.Rtt;
    }
    /// <summary>
    /// For each transport stat, finds the candidate pair whose id equals the selected pair id and
    /// accepts it only if it succeeded with at least one response. Seconds become milliseconds:
    /// 0.042 gives 42. A value outside 0 to 60000, such as 75 s giving 75000, is skipped and the
    /// next transport is tried; null means none qualified.
    /// </summary>
    public static double? SelectedRoundTrip(IEnumerable<RtcStats> values)
    {
        // Materialized because the sequence is searched once per transport.
        var stats = values.ToArray();
        foreach (var transport in stats.Where(s => s.Transport is not null))
        {
            var selected = transport.Transport.Transport_?.SelectedCandidatePairId;
            var pair = stats.FirstOrDefault(s => s.CandidatePair?.Rtc?.Id == selected)?.CandidatePair?.CandidatePair_;
            if (pair?.State == IceCandidatePairState.PairSucceeded && pair.ResponsesReceived > 0)
            {
                var value = pair.CurrentRoundTripTime * 1000;
                if (double.IsFinite(value) && value >= 0 && value <= 60000)
                {
                    return value;
                }
            }
        }
        return null;
    }
    /// <summary>
    /// Accepts 480 or 960 mono samples, 10 or 20 ms at 48 kHz, and captures them as consecutive
    /// 480-sample frames, awaiting each. For 960 samples, frames start at offsets 0 and 480, which
    /// is byte offset 960.
    /// </summary>
    public async Task Send(short[] pcm)
    {
        if (pcm.Length != 480 && pcm.Length != 960)
        {
            throw new ArgumentException("Expected 10 or 20ms mono PCM");
        }
        await captureGate.WaitAsync();
        try
        {
            // After disposal the call returns without sending anything.
            if (disposed != 0)
            {
                return;
            }
            if (source == 0)
            {
                throw new InvalidOperationException("Audio source is not connected.");
            }
            // Pinned so the raw pointer handed to the native side stays valid across the awaits
            // until each capture completes; freed in finally.
            var pin = GCHandle.Alloc(pcm, GCHandleType.Pinned);
            try
            {
                var offset = 0;
                while (offset < pcm.Length)
                {
                    var response = await Ffi.Async(id => new FfiRequest
                    {
                        CaptureAudioFrame = new()
                        {
                            SourceHandle = source,
                            RequestAsyncId = id,
                            Buffer = new()
                            {
                                DataPtr = (ulong)(pin.AddrOfPinnedObject() + offset * sizeof(short)),
                                SampleRate = 48000,
                                NumChannels = 1,
                                SamplesPerChannel = 480
                            }
                        }
                    });
                    // An error aborts the remaining frames of this call.
                    if (response.CaptureAudioFrame.HasError)
                    {
                        throw new IOException(response.CaptureAudioFrame.Error);
                    }
                    offset += 480;
                }
            }
            finally
            {
                pin.Free();
            }
        }
        finally
        {
            captureGate.Release();
        }
    }
    /// <summary>
    /// Runs on the native callback thread. The frame is copied here because Ffi.OnEvent drops the
    /// frame handle once handlers return.
    /// </summary>
    void OnEvent(FfiEvent ev)
    {
        if (ev.AudioStreamEvent is { } stream &&
            streams.TryGetValue(stream.StreamHandle, out var identity))
        {
            if (stream.FrameReceived is { } frame)
            {
                var info = frame.Frame.Info;
                // checked turns an oversized length into OverflowException, which Ffi.OnEvent
                // catches and traces.
                var data = new byte[checked((int)(info.NumChannels * info.SamplesPerChannel * 2))];
                Marshal.Copy((nint)info.DataPtr, data, 0, data.Length);
                lock (audioGate)
                {
                    // Rechecked under the gate because the stream may have been removed between
                    // TryGetValue and taking the lock.
                    if (disposed == 0 && streams.ContainsKey(stream.StreamHandle))
                    {
                        Audio?.Invoke(identity, data);
                    }
                }
            }
        }
        else if (ev.RoomEvent is { } room && room.RoomHandle == this.room)
        {
            // Room events are queued rather than handled on the callback thread; after the channel
            // is completed, TryWrite returns false and the event is not queued.
            events.Writer.TryWrite(room);
        }
    }
    /// <summary>
    /// Drains room events until DisposeAsync completes the channel. Each event is passed to Own
    /// before the disposed check, so handles arriving after disposal are still recorded and
    /// dropped. Within one event, several sections can apply in this order.
    /// </summary>
    async Task ProcessEvents()
    {
        await foreach (var ev in events.Reader.ReadAllAsync())
        {
            Own(ev);
            if (disposed != 0)
            {
                continue;
            }
            if (ev.TrackPublished is { } publication)
            {
                SubscribeMicrophone(publication.Publication);
            }
            if (ev.TrackUnpublished is { } unpublished &&
                microphonePublications.TryRemove(unpublished.PublicationSid, out var gone))
            {
                // The publication is gone, so its handle is dropped now rather than at dispose.
                Ffi.Drop(gone);
                lock (handles) handles.Remove(gone);
            }
            // Only audio tracks from recorded microphone publications get a native stream: mono 48
            // kHz, 20 ms frames, at most 5 queued frames.
            if (ev.TrackSubscribed is { Track: { } track } &&
                track.Info.Kind == TrackKind.KindAudio &&
                microphonePublications.ContainsKey(track.Info.Sid))
            {
                var reply = Ffi.Request(new()
                {
                    NewAudioStream = new()
                    {
                        TrackHandle = track.Handle.Id,
                        Type = AudioStreamType.AudioStreamNative,
                        SampleRate = 48000,
                        NumChannels = 1,
                        FrameSizeMs = 20,
                        QueueSizeFrames = 5
                    }
                }).NewAudioStream.Stream;
                Own(reply);
                // Filling streams lets OnEvent route frames; filling tracks lets a later
                // unsubscribe find both handles.
                streams[reply.Handle.Id] = ev.TrackSubscribed.ParticipantIdentity;
                tracks[track.Info.Sid] = (reply.Handle.Id, track.Handle.Id);
            }
            if (ev.TrackUnsubscribed is { } unsubscribed &&
                tracks.Remove(unsubscribed.TrackSid, out var removed))
            {
                // The stream and its track are dropped and removed from handles so DisposeAsync does
                // not drop them twice.
                Ffi.Drop(removed.Stream);
                Ffi.Drop(removed.Track);
                // AudioEnded fires only when no other stream still maps to the same identity.
                lock (audioGate)
                {
                    streams.TryRemove(removed.Stream, out var identity);
                    if (identity is not null && !streams.Values.Contains(identity))
                    {
                        AudioEnded?.Invoke(identity);
                    }
                }
                lock (handles) { handles.Remove(removed.Stream); handles.Remove(removed.Track); }
            }
            if (ev.ConnectionQualityChanged is { } quality &&
                quality.ParticipantIdentity == localIdentity)
            {
                QualityChanged?.Invoke((int)quality.Quality);
            }
            if (ev.Reconnecting is not null)
            {
                State?.Invoke("reconnecting");
            }
            // Each recorded microphone publication is subscribed again before "connected" is
            // reported.
            if (ev.Reconnected is not null)
            {
                foreach (var microphone in microphonePublications.Values)
                {
                    Ffi.Request(new()
                    {
                        SetSubscribed = new()
                        {
                            PublicationHandle = microphone,
                            Subscribe = true
                        }
                    });
                }
                State?.Invoke("connected");
            }
            if (ev.Disconnected is not null)
            {
                State?.Invoke("disconnected");
            }
        }
    }
    /// <summary>
    /// A publication counts as a microphone when its kind is audio and its source is the
    /// microphone. Others are removed from the map, which covers a sid that changes kind, and are
    /// explicitly set unsubscribed.
    /// </summary>
    void SubscribeMicrophone(OwnedTrackPublication publication)
    {
        var isMicrophone = publication.Info.Kind == TrackKind.KindAudio &&
            publication.Info.Source == TrackSource.SourceMicrophone;
        if (isMicrophone)
        {
            microphonePublications[publication.Info.Sid] = publication.Handle.Id;
        }
        else
        {
            microphonePublications.TryRemove(publication.Info.Sid, out _);
        }
        Ffi.Request(new()
        {
            SetSubscribed = new()
            {
                PublicationHandle = publication.Handle.Id,
                Subscribe = isMicrophone
            }
        });
    }
    /// <summary>
    /// Walks a protobuf message through reflection and records the Id of each FfiOwnedHandle it
    /// reaches, descending into singular and repeated message fields and skipping maps.
    /// </summary>
    void Own(IMessage message)
    {
        if (message is FfiOwnedHandle handle)
        {
            lock (handles) handles.Add(handle.Id);
            return;
        }
        foreach (var field in message.Descriptor.Fields.InFieldNumberOrder())
        {
            if (field.FieldType != FieldType.Message || field.IsMap)
            {
                continue;
            }
            var value = field.Accessor.GetValue(message);
            if (field.IsRepeated)
            {
                foreach (var child in (System.Collections.IEnumerable)value!)
                {
                    if (child is IMessage nested)
                    {
                        Own(nested);
                    }
                }
            }
            else if (value is IMessage nested)
            {
                Own(nested);
            }
        }
    }
    /// <summary>
    /// Runs once, guarded by the exchange. It waits for captureGate, disconnects, stops the event
    /// loop, drops stream handles, detaches OnEvent and drops every remaining handle. Nested
    /// finally blocks let each later step run even when an earlier one throws.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }
        await captureGate.WaitAsync();
        try
        {
            if (room != 0)
            {
                await Ffi.Async(id => new FfiRequest
                {
                    Disconnect = new()
                    {
                        RoomHandle = room,
                        RequestAsyncId = id
                    }
                });
            }
        }
        finally
        {
            try
            {
                events.Writer.TryComplete();
                if (eventLoop is not null)
                {
                    await eventLoop;
                }
            }
            finally
            {
                try
                {
                    foreach (var stream in streams.Keys)
                    {
                        Ffi.Drop(stream);
                        lock (handles) handles.Remove(stream);
                    }
                }
                finally
                {
                    // Detached before the remaining drops, so callbacks no longer reach this
                    // instance.
                    Ffi.Event -= OnEvent;
                    lock (handles)
                    {
                        foreach (var handle in handles)
                        {
                            Ffi.Drop(handle);
                        }
                        handles.Clear();
                    }
                    // Released while disposed stays 1, so a waiting Send proceeds and returns
                    // immediately.
                    captureGate.Release();
                }
            }
        }
    }
}

/// <summary>
/// Process-wide bridge to the native library, shared by every AudioRoom.
/// </summary>
internal static class Ffi
{
    static readonly object gate = new();
    static bool initialized;
    /// <summary>
    /// Async id to waiter. Whoever removes an entry owns its outcome: OnEvent completes it, or
    /// Async throws its timeout.
    /// </summary>
    static readonly ConcurrentDictionary<ulong, TaskCompletionSource<FfiEvent>> pending = new();
    /// <summary>
    /// Held in a static field so the delegate is not collected while native code keeps its function
    /// pointer.
    /// </summary>
    static readonly Callback callback = OnEvent;
    /// <summary>
    /// Incremented before use, so ids start at 1 and 0 can mean "no async id" in OnEvent.
    /// </summary>
    static long sequence;
    /// <summary>
    /// Raised on the native callback thread for events without an async id.
    /// </summary>
    internal static event Action<FfiEvent>? Event;
    /// <summary>
    /// The first call wins: the resolver maps "livekit_ffi" to its path, and later paths are
    /// ignored.
    /// </summary>
    internal static void Initialize(string path)
    {
        lock (gate)
        {
            if (initialized)
            {
                return;
            }
            NativeLibrary.SetDllImportResolver(typeof(Ffi).Assembly, (name, _, _) =>
                name == "livekit_ffi" ? NativeLibrary.Load(path) : nint.Zero);
            livekit_ffi_initialize(callback, false, "rust", "0.12.82");
            initialized = true;
        }
    }
    /// <summary>
    /// The span points into native memory, so parsing finishes before the response handle is
    /// dropped in finally.
    /// </summary>
    internal static unsafe FfiResponse Request(FfiRequest request)
    {
        var bytes = request.ToByteArray();
        var handle = livekit_ffi_request(bytes, (nuint)bytes.Length, out var ptr, out var length);
        try
        {
            return FfiResponse.Parser.ParseFrom(new ReadOnlySpan<byte>((void*)ptr, checked((int)length)));
        }
        finally
        {
            Drop(handle);
        }
    }
    /// <summary>
    /// The waiter is registered before the request is sent, so an immediate completion finds it.
    /// Timeout defaults to 20 s. If the delay wins but the entry was already taken, the completion
    /// is awaited instead of throwing.
    /// </summary>
    internal static async Task<FfiEvent> Async(Func<ulong, FfiRequest> request,
        TimeSpan? timeout = null)
    {
        var id = (ulong)Interlocked.Increment(ref sequence);
        // Continuations run asynchronously, so awaiting code does not execute on the native
        // callback thread inside TrySetResult.
        var tcs = new TaskCompletionSource<FfiEvent>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = tcs;
        try
        {
            Request(request(id));
            using var deadline = new CancellationTokenSource();
            var delay = Task.Delay(timeout ?? TimeSpan.FromSeconds(20), deadline.Token);
            if (await Task.WhenAny(tcs.Task, delay) == delay &&
                pending.TryRemove(id, out _))
            {
                throw new TimeoutException("LiveKit operation timed out.");
            }
            deadline.Cancel();
            return await tcs.Task;
        }
        catch
        {
            // If a result had already arrived, its owned handles are released because no caller
            // will receive it.
            pending.TryRemove(id, out _);
            if (tcs.Task.IsCompletedSuccessfully)
            {
                ReleaseOwned(tcs.Task.Result);
            }
            throw;
        }
    }
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void Callback(nint data, nuint length);
    [DllImport("livekit_ffi", CallingConvention = CallingConvention.Cdecl)]
    static extern void livekit_ffi_initialize(Callback cb,
        [MarshalAs(UnmanagedType.I1)] bool logs,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string sdk,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string version);
    [DllImport("livekit_ffi", CallingConvention = CallingConvention.Cdecl)]
    static extern ulong livekit_ffi_request(
        [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] data,
        nuint length, out nint ptr, out nuint responseLength);
    [DllImport("livekit_ffi", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern bool livekit_ffi_drop_handle(ulong handle);
    /// <summary>
    /// Parses each native event and takes the async id from one of six completion kinds; anything
    /// else counts as 0. Completions go to their waiter, and a late one with no waiter has its
    /// owned handles released. Other events are raised, and their audio or video frame handles are
    /// dropped afterwards even if a handler throws. Exceptions are only traced, by type name, so
    /// none escape into native code.
    /// </summary>
    static unsafe void OnEvent(nint ptr, nuint length)
    {
        try
        {
            var ev = FfiEvent.Parser.ParseFrom(new ReadOnlySpan<byte>((void*)ptr, checked((int)length)));
            var async = ev.Connect?.AsyncId ?? ev.Disconnect?.AsyncId ??
                ev.PublishTrack?.AsyncId ?? ev.UnpublishTrack?.AsyncId ??
                ev.CaptureAudioFrame?.AsyncId ?? ev.GetSessionStats?.AsyncId ?? 0;
            if (async != 0)
            {
                if (pending.TryRemove(async, out var tcs))
                {
                    tcs.TrySetResult(ev);
                }
                else
                {
                    ReleaseOwned(ev);
                }
            }
            else
            {
                try
                {
                    Event?.Invoke(ev);
                }
                finally
                {
                    if (ev.AudioStreamEvent?.FrameReceived is { } audio)
                    {
                        Drop(audio.Frame.Handle.Id);
                    }
                    if (ev.VideoStreamEvent?.FrameReceived is { } video)
                    {
                        Drop(video.Buffer.Handle.Id);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError("LiveKit callback: {0}", ex.GetType().Name);
        }
    }
    /// <summary>
    /// Mirrors Own, dropping each FfiOwnedHandle found instead of recording it.
    /// </summary>
    static void ReleaseOwned(IMessage message)
    {
        if (message is FfiOwnedHandle handle)
        {
            Drop(handle.Id);
            return;
        }
        foreach (var field in message.Descriptor.Fields.InFieldNumberOrder())
        {
            if (field.FieldType != FieldType.Message || field.IsMap)
            {
                continue;
            }
            var value = field.Accessor.GetValue(message);
            if (field.IsRepeated)
            {
                foreach (var child in (System.Collections.IEnumerable)value!)
                {
                    if (child is IMessage nested)
                    {
                        ReleaseOwned(nested);
                    }
                }
            }
            else if (value is IMessage nested)
            {
                ReleaseOwned(nested);
            }
        }
    }
    /// <summary>
    /// An id of 0 is skipped as no handle.
    /// </summary>
    internal static void Drop(ulong id)
    {
        if (id != 0)
        {
            livekit_ffi_drop_handle(id);
        }
    }
}
