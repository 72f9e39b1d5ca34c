using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using Keys = System.Windows.Forms.Keys;

namespace Rentaro.Desktop;

/// <summary>
/// The user's settings, kept as JSON under LocalApplicationData/Rentaro. A new instance holds the
/// defaults; Load reads the saved ones and falls back to the defaults when the file is missing or
/// unreadable. The sign-in token is stored only in its Windows data protection form.
/// </summary>
public sealed class Settings
{
    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rentaro");
    private static readonly string FilePath = Path.Combine(Folder, "settings.json");
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static string MediaCacheDirectory { get; } = Path.Combine(Folder, "media");

    public float Volume { get; set; } = 1f;
    public float MicrophoneGain { get; set; } = 1f;
    public VoiceInputMode VoiceMode { get; set; }
    public float ActivationThresholdDb { get; set; } = -42f;
    public bool NoiseSuppression { get; set; } = true;
    public string NoiseSuppressionMode { get; set; } = "standard";
    public string? Microphone { get; set; }
    public string? Speakers { get; set; }
    // The shortcuts are kept as numbers so that this class loads where Windows Forms is absent.
    private int muteShortcut = (int)(Keys.Control | Keys.Shift | Keys.M), pushToTalkShortcut = (int)Keys.CapsLock;
    public Keys MuteShortcut { get => (Keys)muteShortcut; set => muteShortcut = (int)value; }
    public Keys PushToTalkShortcut { get => (Keys)pushToTalkShortcut; set => pushToTalkShortcut = (int)value; }
    public bool StartMuted { get; set; }
    public Dictionary<Guid, ParticipantAudio> ParticipantVolumes { get; set; } = [];

    public PresenceInput? ServerPresence { get; set; }
    public bool DoNotDisturb { get; set; }
    public bool QuietSchedule { get; set; }
    public string QuietStart { get; set; } = "22:00";
    public string QuietEnd { get; set; } = "08:00";
    public bool NotifyMessages { get; set; } = true;
    public bool NotifyIncomingCalls { get; set; } = true;
    public bool NotifyMissedCalls { get; set; } = true;
    public bool NotifyFriendsOnline { get; set; } = true;
    public bool HideNotificationText { get; set; }
    public bool SilenceOpenChat { get; set; } = true;
    public HashSet<Guid> MutedChats { get; set; } = [];
    public bool CallSounds { get; set; } = true;
    public Dictionary<string, SoundPreference> Sounds { get; set; } = [];
    public float RingVolume { get; set; } = 0.8f;

    public bool ActivateOnCallAccepted { get; set; } = true;
    public AlarmAction Alarm { get; set; }
    public IncomingCallEffect IncomingEffect { get; set; }
    public LateCallJoinMode LateCallMode { get; set; }

    public string Accent { get; set; } = "#5865F2";
    public string InterfaceLanguage { get; set; } = "ru";
    public string InterfaceDensity { get; set; } = "compact";
    public double ChatFontSize { get; set; } = 13;
    public bool ReduceMotion { get; set; }
    public bool DetectRunningGames { get; set; } = true;
    public bool ShareGameActivity { get; set; } = true;
    public bool ShareNetworkDiagnostics { get; set; } = true;

    public string? ProtectedToken { get; set; }

    /// <summary>Setting the token protects it into ProtectedToken and saves at once.</summary>
    [JsonIgnore]
    public string? Token
    {
        get
        {
            if (ProtectedToken is null) return null;
            try { return Encoding.UTF8.GetString(Protect(Convert.FromBase64String(ProtectedToken), false)); }
            catch (Exception exception) when (exception is CryptographicException or FormatException) { return null; }
        }
        set
        {
            ProtectedToken = value is null ? null : Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(value), true));
            Save();
        }
    }

    /// <summary>Read from the same Run value that SetAutostart writes.</summary>
    [JsonIgnore]
    public bool Autostart
    {
        get { using var run = Registry.CurrentUser.OpenSubKey(RunKey); return run?.GetValue("Dranodex") is string; }
    }

    public void SetAutostart(bool enabled)
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) run.SetValue("Dranodex", "\"" + Environment.ProcessPath + "\" --background");
        else run.DeleteValue("Dranodex", false);
    }

    /// <summary>Windows data protection for the current user; protect false reverses it.</summary>
    public static byte[] Protect(byte[] data, bool protect) => protect
        ? ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser)
        : ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);

    public static Settings Load()
    {
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllBytes(FilePath)) ?? new(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            if (exception is not FileNotFoundException and not DirectoryNotFoundException) AppDiagnostics.Record(exception);
            return new();
        }
    }

    /// <summary>Written to a temporary file first, so a failed write never leaves half a file.</summary>
    public void Save()
    {
        Directory.CreateDirectory(Folder);
        var temp = FilePath + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(this));
        File.Move(temp, FilePath, true);
    }
}

/// <summary>The values are the voice-mode list's indexes in the settings window.</summary>
public enum VoiceInputMode { Always, PushToTalk, Activation }

public sealed record SoundPreference(bool Enabled, float Volume);

public sealed record ParticipantAudio(float Volume, bool Muted);

public enum AlarmAction { Animate, DisplayFinalAnimationFrame }

public enum LateCallJoinMode { Join, MuteMicrophone }
