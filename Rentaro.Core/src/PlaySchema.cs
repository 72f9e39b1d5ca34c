using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace Rentaro.Core;

/// <summary>Presence-first browser play snapshot.</summary>
public record PlaySnapshot(
    bool Enabled,
    long Revision,
    long ServerTime,
    PlayGame[] Games,
    PlayPreferences Preferences,
    long PreferencesVersion,
    PlaySessionView Lobby,
    PlaySessionView[] Sessions,
    bool HasMore,
    PlayRequestView[] Requests,
    long SubscriptionUntil,
    bool SubscriptionMatched,
    Person[] Recent,
    int HeartbeatSeconds = 20,
    int PageLimit = 5,
    int IdleHeartbeatSeconds = 0,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string CatalogueVersion = null)
{
    /// <summary>Settable: the feed recomputes it for the page it shows.</summary>
    public bool HasMore { get; set; } = HasMore;
}

/// <summary>A commit or a cancellable intent against the live room.</summary>
public record PlayCommand(
    Guid OperationId,
    String Kind,
    long Version = 0,
    Guid? SessionId = null,
    Guid? RequestId = null,
    Guid? PeerId = null,
    PlayPreferences Preferences = null,
    int Capacity = 2,
    bool Replace = false,
    String Text = "",
    Guid? ClientId = null);

/// <summary>Public room page for a long-poll client.</summary>
public record PlayHeartbeat(
    Guid ClientId,
    int Offset = 0,
    int Limit = 5,
    String Language = null,
    String Game = null,
    bool IncludeFeed = true);
