namespace Rentaro.Core;

public enum ConnectionQualityState { Rated, Unrated, Reconnecting, Disconnected }

/// <summary>What an open incoming-call prompt does to the sound of the call already running.</summary>
public enum IncomingCallEffect { Silence, Duck }

/// <summary>
/// Callers release implementations with DisposeAsync, since the contract inherits IAsyncDisposable.
/// </summary>
public interface IVoiceTransport : IAsyncDisposable
{
    bool Muted { get; set; }
    bool InputSuspended { get; set; }
    event Action<string> Error;
    event Action<Guid> Speaking;
    bool NeedsReconnect { get; }
    float MicrophoneLevel { get; }
    bool Transmitting { get; }
    ConnectionQuality Quality { get; }
    void ApplyMicrophoneSettings();
    void SetVolume(float value);
    void SetParticipantAudio(Guid id, float gain, bool muted);
    Task Start();
    /// <summary>Holds the playback down while an incoming call rings; Unmute restores it and may repeat.</summary>
    void Mute(IncomingCallEffect effect);
    void Unmute();
}
