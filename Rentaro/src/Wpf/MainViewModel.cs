using System.Collections.ObjectModel;

namespace Rentaro.Wpf;

public enum FriendsFilter { All, Online, Offline, Requests }

/// <summary>
/// The main window's bound state. Every property notifies; the counts are read from the
/// collections, so whoever refills a collection raises them through Changed.
/// </summary>
public sealed class MainViewModel : Bindable
{
    public ObservableCollection<MessageItem> Messages { get; } = [];
    public ObservableCollection<ConversationItem> Conversations { get; } = [];
    public ObservableCollection<PersonItem> Friends { get; } = [];
    public ObservableCollection<PersonItem> Members { get; } = [];
    public ObservableCollection<PersonItem> Requests { get; } = [];
    public ObservableCollection<MissedItem> Missed { get; } = [];
    public ObservableCollection<JoinableCallItem> JoinableCalls { get; } = [];

    private bool canSend, deafened, muted, hasCall, outgoingCall, signedIn, playEnabled;
    public bool CanSend { get => canSend; set => Set(ref canSend, value); }
    public bool Deafened { get => deafened; set => Set(ref deafened, value); }
    public bool Muted { get => muted; set => Set(ref muted, value); }
    public bool HasCall { get => hasCall; set => Set(ref hasCall, value); }
    public bool OutgoingCall { get => outgoingCall; set => Set(ref outgoingCall, value); }
    public bool SignedIn { get => signedIn; set => Set(ref signedIn, value); }
    public bool PlayEnabled { get => playEnabled; set => Set(ref playEnabled, value); }
    /// <summary>The online filter of the friends page.</summary>
    public bool OnlineOnly { get => FriendFilter == FriendsFilter.Online; set => FriendFilter = value ? FriendsFilter.Online : FriendsFilter.All; }

    private string draft = "", status = "", username = "", title = "", subtitle = "", quality = "", qualityColor = "", outgoingCallTargets = "", friendsSearch = "", search = "";
    public string Draft { get => draft; set => Set(ref draft, value); }
    public string Status { get => status; set => Set(ref status, value); }
    public string Username { get => username; set => Set(ref username, value); }
    public string Title { get => title; set => Set(ref title, value); }
    public string Subtitle { get => subtitle; set => Set(ref subtitle, value); }
    public string Quality { get => quality; set => Set(ref quality, value); }
    public string QualityColor { get => qualityColor; set => Set(ref qualityColor, value); }
    public string OutgoingCallTargets { get => outgoingCallTargets; set => Set(ref outgoingCallTargets, value); }
    public string FriendsSearch { get => friendsSearch; set => Set(ref friendsSearch, value); }
    public string Search { get => search; set => Set(ref search, value); }

    private string? ownAvatarUrl, outgoingCallAvatar, gameStatus;
    public string? OwnAvatarUrl { get => ownAvatarUrl; set => Set(ref ownAvatarUrl, value); }
    public string? OutgoingCallAvatar { get => outgoingCallAvatar; set => Set(ref outgoingCallAvatar, value); }
    public string? GameStatus { get => gameStatus; set => Set(ref gameStatus, value); }

    private string presenceMode = "online";
    public string PresenceMode { get => presenceMode; set { if (Set(ref presenceMode, value)) Changed(nameof(OwnPresence)); } }

    /// <summary>The own presence as a label; any mode but dnd, away or invisible reads as online.</summary>
    public string OwnPresence => UiText.Translate(PresenceMode switch { "dnd" => "Не беспокоить", "away" => "Нет на месте", "invisible" => "Невидимый", _ => "В сети" });

    private string section = "chat";
    /// <summary>The page shown, such as "chat", "friends", "missed" or "play".</summary>
    public string Section { get => section; set { if (Set(ref section, value)) Changed(nameof(ShowChat), nameof(ShowPlay)); } }
    public bool ShowChat => Section == "chat";
    public bool ShowPlay => Section == "play";

    private FriendsFilter friendFilter;
    public FriendsFilter FriendFilter { get => friendFilter; set { if (Set(ref friendFilter, value)) RefreshChipStyles(); } }

    public int FriendCount => Friends.Count;
    public int OnlineCount => Friends.Count(friend => friend.Online);
    public int MemberCount => Members.Count;
    /// <summary>Call member cards: one column for one person, two up to four, three beyond.</summary>
    public int MemberColumns => MemberCount <= 1 ? 1 : MemberCount <= 4 ? 2 : 3;
    public double MemberCardHeight => MemberColumns switch { 1 => 240, 2 => 176, _ => 132 };

    /// <summary>
    /// The filter chips show the selected filter and the counts; a request answered in place
    /// changes neither collection, so this raises them.
    /// </summary>
    public void RefreshChipStyles() => Changed(nameof(FriendFilter), nameof(FriendCount), nameof(OnlineCount));
}
