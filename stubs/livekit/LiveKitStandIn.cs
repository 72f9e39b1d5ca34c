// Stand-in for LiveKit's native FFI library and the LiveKit room server behind it, neither of
// which can be had here. livekit_ffi.c exports the library's entry points and forwards them to
// this class, which keeps rooms in this process: rooms by URL and the room an access token names
// (checked as LiveKit checks it, with the secret the service stand-in signs with), participants,
// microphone publications and subscriptions, 20 ms audio streams fed by captured frames, session
// statistics of a loss-free link with a 1 ms round trip, and the handles it hands out.
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Google.Protobuf;
using LiveKit.Proto;

namespace Rentaro.Stubs;

/// <summary>
/// Serves LiveKit FFI requests inside this process. Reading Library loads livekit_ffi.so and
/// registers Initialize, Request and Drop with it, so it must be read before the native library is
/// used. Request parses each protobuf request and answers it under one lock, copying the reply into
/// unmanaged memory that stays owned until Drop frees its handle; every object handed out sits in
/// the handles table under an increasing id. Callbacks and room events go through a queue that a
/// thread, started by Initialize, passes on in order, and room events for a participant wait until
/// it sends ReadyForRoomEvent.
/// </summary>
public static unsafe class LiveKitStandIn
{
    sealed class Participant(string identity, List<Participant> room)
    {
        public string Identity = identity;
        public List<Participant> Room = room;
        public ulong RoomHandle;
        public bool Ready;
        public ulong StatsReads;
        public readonly List<RoomEvent> Held = [];
        public readonly List<Publication> Publications = [];
    }
    sealed class AudioSource;
    sealed record LocalTrack(string Sid, AudioSource Source);
    sealed record Publication(Participant Owner, string Sid, AudioSource Source, TrackSource Kind)
    {
        public readonly List<Participant> Subscribers = [];
    }
    // A publication, or its subscribed track, as one participant sees it.
    sealed record View(Participant Viewer, Publication Publication);
    sealed class Stream(View view, int frameSamples)
    {
        public View View = view;
        public ulong Handle, Frames;
        public readonly int FrameSamples = frameSamples;
        public readonly List<short> Pending = [];
    }

    static readonly object gate = new();
    static readonly Dictionary<ulong, object> handles = [];
    // The API secret that access tokens are signed with: the setting LiveKit__Secret, which the
    // service stand-in reads as LiveKit:Secret, with the same default.
    static readonly string secret = Environment.GetEnvironmentVariable("LiveKit__Secret") ?? "secret";
    static readonly Dictionary<string, List<Participant>> rooms = [];
    static readonly List<Stream> streams = [];
    static readonly BlockingCollection<byte[]> events = new();
    static delegate* unmanaged[Cdecl]<byte*, nuint, void> callback;
    static ulong nextHandle, nextSid;

    // The round trip of the simulated link, reported in the session statistics.
    static readonly TimeSpan RoundTrip = TimeSpan.FromMilliseconds(1);
    /// <summary>Handles handed out and not yet dropped.</summary>
    public static int Handles { get { lock (gate) return handles.Count; } }
    /// <summary>Path of the native library to give AudioRoom; the server is attached to it.</summary>
    public static string Library { get; } = Attach();

    static string Attach()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "livekit_ffi.so");
        var attach = (delegate* unmanaged[Cdecl]<void*, void*, void*, void>)
            NativeLibrary.GetExport(NativeLibrary.Load(path), "livekit_standin_attach");
        attach((delegate* unmanaged[Cdecl]<delegate* unmanaged[Cdecl]<byte*, nuint, void>, void>)&Initialize,
            (delegate* unmanaged[Cdecl]<byte*, nuint, byte**, nuint*, ulong>)&Request,
            (delegate* unmanaged[Cdecl]<ulong, byte>)&Drop);
        return path;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void Initialize(delegate* unmanaged[Cdecl]<byte*, nuint, void> receiver)
    {
        callback = receiver;
        // Events reach the callback in order, on one thread of their own, as the library sends them.
        new Thread(() =>
        {
            foreach (var ev in events.GetConsumingEnumerable())
            {
                fixed (byte* data = ev) callback(data, (nuint)ev.Length);
            }
        }) { IsBackground = true, Name = "livekit stand-in events" }.Start();
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static ulong Request(byte* data, nuint length, byte** response, nuint* responseLength)
    {
        FfiResponse reply;
        try
        {
            var request = FfiRequest.Parser.ParseFrom(new ReadOnlySpan<byte>(data, checked((int)length)));
            lock (gate) reply = Handle(request);
        }
        catch (Exception ex)
        {
            // Nothing may escape into the native caller: a request the server cannot serve gets an
            // empty reply.
            Console.Error.WriteLine("LiveKit stand-in: " + ex);
            reply = new();
        }
        var bytes = reply.ToByteArray();
        var memory = Marshal.AllocHGlobal(Math.Max(bytes.Length, 1));
        Marshal.Copy(bytes, 0, memory, bytes.Length);
        *response = (byte*)memory;
        *responseLength = (nuint)bytes.Length;
        lock (gate) return Own(memory);
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static byte Drop(ulong handle)
    {
        lock (gate)
        {
            if (!handles.Remove(handle, out var value))
            {
                return 0;
            }
            if (value is nint memory)
            {
                Marshal.FreeHGlobal(memory);
            }
            if (value is Stream stream)
            {
                streams.Remove(stream);
            }
            return 1;
        }
    }

    static FfiResponse Handle(FfiRequest request)
    {
        switch (request.MessageCase)
        {
            case FfiRequest.MessageOneofCase.Connect:
                Post(new() { Connect = Connect(request.Connect) });
                return new() { Connect = new() { AsyncId = request.Connect.RequestAsyncId } };
            case FfiRequest.MessageOneofCase.ReadyForRoomEvent:
                var ready = (Participant)handles[request.ReadyForRoomEvent.RoomHandle];
                ready.Ready = true;
                ready.Held.ForEach(ev => Post(new() { RoomEvent = ev }));
                ready.Held.Clear();
                return new() { ReadyForRoomEvent = new() };
            case FfiRequest.MessageOneofCase.NewAudioSource:
                return new() { NewAudioSource = new() { Source = new() { Handle = Owned(new AudioSource()) } } };
            case FfiRequest.MessageOneofCase.CreateAudioTrack:
                var track = new LocalTrack("TR_" + ++nextSid, (AudioSource)handles[request.CreateAudioTrack.SourceHandle]);
                return new() { CreateAudioTrack = new() { Track = new() { Handle = Owned(track), Info = new() { Sid = track.Sid, Kind = TrackKind.KindAudio } } } };
            case FfiRequest.MessageOneofCase.PublishTrack:
                var publish = request.PublishTrack;
                var owner = (Participant)handles[publish.LocalParticipantHandle];
                var local = (LocalTrack)handles[publish.TrackHandle];
                var publication = new Publication(owner, local.Sid, local.Source, publish.Options.Source);
                owner.Publications.Add(publication);
                Post(new() { PublishTrack = new() { AsyncId = publish.RequestAsyncId, Publication = Seen(owner, publication) } });
                foreach (var other in owner.Room.Where(p => p != owner))
                {
                    Send(other, new() { TrackPublished = new() { ParticipantIdentity = owner.Identity, Publication = Seen(other, publication) } });
                }
                return new() { PublishTrack = new() { AsyncId = publish.RequestAsyncId } };
            case FfiRequest.MessageOneofCase.SetSubscribed:
                var (viewer, subscribed) = (View)handles[request.SetSubscribed.PublicationHandle];
                if (request.SetSubscribed.Subscribe && !subscribed.Subscribers.Contains(viewer) && subscribed.Owner.Publications.Contains(subscribed))
                {
                    subscribed.Subscribers.Add(viewer);
                    Send(viewer, new() { TrackSubscribed = new() { ParticipantIdentity = subscribed.Owner.Identity, Track = new() { Handle = Owned(new View(viewer, subscribed)), Info = new() { Sid = subscribed.Sid, Kind = TrackKind.KindAudio } } } });
                }
                else if (!request.SetSubscribed.Subscribe && subscribed.Subscribers.Remove(viewer))
                {
                    Send(viewer, new() { TrackUnsubscribed = new() { ParticipantIdentity = subscribed.Owner.Identity, TrackSid = subscribed.Sid } });
                }
                return new() { SetSubscribed = new() };
            case FfiRequest.MessageOneofCase.NewAudioStream:
                var open = request.NewAudioStream;
                var stream = new Stream((View)handles[open.TrackHandle], (int)(open.SampleRate * open.FrameSizeMs / 1000 * open.NumChannels));
                var handle = Owned(stream);
                stream.Handle = handle.Id;
                streams.Add(stream);
                return new() { NewAudioStream = new() { Stream = new() { Handle = handle } } };
            case FfiRequest.MessageOneofCase.CaptureAudioFrame:
                Capture(request.CaptureAudioFrame);
                Post(new() { CaptureAudioFrame = new() { AsyncId = request.CaptureAudioFrame.RequestAsyncId } });
                return new() { CaptureAudioFrame = new() { AsyncId = request.CaptureAudioFrame.RequestAsyncId } };
            case FfiRequest.MessageOneofCase.GetSessionStats:
                Post(new() { GetSessionStats = Stats(request.GetSessionStats) });
                return new() { GetSessionStats = new() { AsyncId = request.GetSessionStats.RequestAsyncId } };
            case FfiRequest.MessageOneofCase.Disconnect:
                Leave((Participant)handles[request.Disconnect.RoomHandle]);
                Post(new() { Disconnect = new() { AsyncId = request.Disconnect.RequestAsyncId } });
                return new() { Disconnect = new() { AsyncId = request.Disconnect.RequestAsyncId } };
            // Any other request kind, such as video tracks or data packets, fails here and gets an
            // empty reply through the catch in Request, while the real library serves those
            // requests.
            default:
                throw new NotSupportedException(request.MessageCase.ToString());
        }
    }

    static ConnectCallback Connect(ConnectRequest request)
    {
        if (Admit(request.Token) is not (var name, var identity))
        {
            return new() { AsyncId = request.RequestAsyncId, Error = "invalid token" };
        }
        var key = request.Url + "#" + name;
        var room = rooms.TryGetValue(key, out var existing) ? existing : rooms[key] = [];
        var self = new Participant(identity, room);
        var result = new ConnectCallback.Types.Result { Room = new() { Handle = Owned(self) }, LocalParticipant = Seen(self) };
        self.RoomHandle = result.Room.Handle.Id;
        foreach (var other in room)
        {
            result.Participants.Add(new ParticipantWithTracks { Participant = Seen(other), Publications = { other.Publications.Select(p => Seen(self, p)) } });
            Send(other, new() { ParticipantConnected = new() { Info = Seen(self) } });
        }
        room.Add(self);
        return new() { AsyncId = request.RequestAsyncId, Result = result };
    }

    // An access token as a LiveKit server checks it: HS256 signed with the API secret, within its
    // validity and allowed to join a room; the room is video.room and the identity the subject.
    static (string Room, string Identity)? Admit(string token)
    {
        var parts = token.Split('.');
        try
        {
            if (parts.Length != 3 || !CryptographicOperations.FixedTimeEquals(Base64Url.DecodeFromChars(parts[2]),
                    HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]))))
                return null;
            using var header = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[0]));
            using var claims = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            var (now, body) = (DateTimeOffset.UtcNow.ToUnixTimeSeconds(), claims.RootElement);
            var video = body.GetProperty("video");
            if (header.RootElement.GetProperty("alg").GetString() != "HS256" || body.GetProperty("exp").GetInt64() <= now ||
                body.TryGetProperty("nbf", out var notBefore) && notBefore.GetInt64() > now ||
                !video.TryGetProperty("roomJoin", out var join) || !join.GetBoolean())
                return null;
            return (video.GetProperty("room").GetString()!, body.GetProperty("sub").GetString()!);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    static void Capture(CaptureAudioFrameRequest request)
    {
        var source = (AudioSource)handles[request.SourceHandle];
        var samples = new short[request.Buffer.NumChannels * request.Buffer.SamplesPerChannel];
        Marshal.Copy((nint)request.Buffer.DataPtr, samples, 0, samples.Length);
        // Each subscribed stream of this source's publications collects the samples into frames of
        // its own size.
        foreach (var stream in streams.Where(s => s.View.Publication.Source == source && s.View.Publication.Subscribers.Contains(s.View.Viewer)))
        {
            // Samples reach subscribers unchanged and at once, with no codec and no network delay,
            // unlike a real room where the audio is Opus-encoded and sent over WebRTC before it is
            // decoded again.
            stream.Pending.AddRange(samples);
            while (stream.Pending.Count >= stream.FrameSamples)
            {
                var memory = Marshal.AllocHGlobal(stream.FrameSamples * sizeof(short));
                Marshal.Copy(stream.Pending.GetRange(0, stream.FrameSamples).ToArray(), 0, memory, stream.FrameSamples);
                stream.Pending.RemoveRange(0, stream.FrameSamples);
                stream.Frames++;
                Post(new()
                {
                    AudioStreamEvent = new()
                    {
                        StreamHandle = stream.Handle,
                        FrameReceived = new()
                        {
                            Frame = new()
                            {
                                Handle = Owned(memory),
                                Info = new()
                                {
                                    DataPtr = (ulong)memory,
                                    NumChannels = request.Buffer.NumChannels,
                                    SampleRate = request.Buffer.SampleRate,
                                    SamplesPerChannel = (uint)stream.FrameSamples / request.Buffer.NumChannels
                                }
                            }
                        }
                    }
                });
            }
        }
    }

    static GetSessionStatsCallback Stats(GetSessionStatsRequest request)
    {
        var self = (Participant)handles[request.RoomHandle];
        self.StatsReads++;
        // Each peer connection has one transport whose selected pair has answered every check so far.
        RtcStats[] Link(string name) =>
        [
            new() { Transport = new() { Rtc = new() { Id = name + "T" }, Transport_ = new() { SelectedCandidatePairId = name + "CP" } } },
            new() { CandidatePair = new() { Rtc = new() { Id = name + "CP" }, CandidatePair_ = new() { State = IceCandidatePairState.PairSucceeded, CurrentRoundTripTime = RoundTrip.TotalSeconds, ResponsesReceived = self.StatsReads } } }
        ];
        var result = new GetSessionStatsCallback.Types.Result { PublisherStats = { Link("P") }, SubscriberStats = { Link("S") } };
        // The link loses nothing and delivers every frame on time.
        result.PublisherStats.Add(self.Publications.Select(p => new RtcStats { RemoteInboundRtp = new() { Rtc = new() { Id = "RI" + p.Sid }, Stream = new() { Kind = "audio" }, RemoteInbound = new() { FractionLost = 0 } } }));
        // PacketsReceived here counts the frames this stream has delivered, and ResponsesReceived
        // counts this participant's stats requests, whereas a real session reports counters and a
        // round-trip time measured on its WebRTC connection.
        result.SubscriberStats.Add(streams.Where(s => s.View.Viewer == self).Select(s => new RtcStats { InboundRtp = new() { Rtc = new() { Id = "IR" + s.Handle }, Stream = new() { Kind = "audio" }, Received = new() { PacketsReceived = s.Frames, PacketsLost = 0, Jitter = 0 } } }));
        return new() { AsyncId = request.RequestAsyncId, Result = result };
    }

    static void Leave(Participant self)
    {
        self.Room.Remove(self);
        foreach (var publication in self.Publications)
        {
            foreach (var viewer in publication.Subscribers)
            {
                Send(viewer, new() { TrackUnsubscribed = new() { ParticipantIdentity = self.Identity, TrackSid = publication.Sid } });
            }
            publication.Subscribers.Clear();
            self.Room.ForEach(other => Send(other, new() { TrackUnpublished = new() { ParticipantIdentity = self.Identity, PublicationSid = publication.Sid } }));
        }
        self.Publications.Clear();
        foreach (var other in self.Room)
        {
            other.Publications.ForEach(p => p.Subscribers.Remove(self));
            Send(other, new() { ParticipantDisconnected = new() { ParticipantIdentity = self.Identity } });
        }
        if (self.Room.Count == 0)
        {
            rooms.Remove(rooms.First(r => r.Value == self.Room).Key);
        }
    }

    static FfiOwnedHandle Owned(object value) => new() { Id = Own(value) };

    static ulong Own(object value)
    {
        handles[++nextHandle] = value;
        return nextHandle;
    }

    static OwnedParticipant Seen(Participant participant) =>
        new() { Handle = Owned(participant), Info = new() { Identity = participant.Identity } };

    static OwnedTrackPublication Seen(Participant viewer, Publication publication) => new()
    {
        Handle = Owned(new View(viewer, publication)),
        Info = new() { Sid = publication.Sid, Kind = TrackKind.KindAudio, Source = publication.Kind }
    };

    // Room events wait until the participant is ready for them.
    static void Send(Participant participant, RoomEvent ev)
    {
        ev.RoomHandle = participant.RoomHandle;
        if (participant.Ready)
        {
            Post(new() { RoomEvent = ev });
        }
        else
        {
            participant.Held.Add(ev);
        }
    }

    static void Post(FfiEvent ev) => events.Add(ev.ToByteArray());
}
