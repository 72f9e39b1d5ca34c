/*
 * Record describing a game by id, name, modes, party size and platforms; the optional arrays and
 * icon URL default to null, and Enabled defaults to true.
 */
namespace Rentaro.Core;

public record PlayGame(
    string Id,
    string Name,
    string[] Modes,
    int MaxPartySize,
    string[] Platforms,
    string[][] CrossPlayGroups = null!,
    string[] Roles = null!,
    string[] Ranks = null!,
    GameExecutable[] Executables = null!,
    string IconUrl = null!,
    bool Enabled = true);
