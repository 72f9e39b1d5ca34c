using System;

namespace Rentaro.Core;

/// <summary>
/// Preferences for matchmaking in playable Rentaro.
/// </summary>
public record PlayPreferences(string Game = "", string Mode = "", string Mood = "calm",
    string Platform = "pc", string[]? Languages = null, string Region = "", bool RequireRegion = true,
    string Role = "", int? Rank = null, int? MinRank = null, int? MaxRank = null, string RequiredRole = "", int? Minutes = null,
    string GameName = "", string[]? SelectedGames = null, string Description = "");

/// <summary>
/// A person available in Rentaro playable play.
/// </summary>
public record PlayMember(Guid Id, string Name, string AvatarUrl,
    bool Confirmed, bool Available, bool Voice, string Role, string GameName);
