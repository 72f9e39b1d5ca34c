/*
 * Two immutable records: a process snapshot, and a game entry pointing back to its process ID.
 */
namespace Rentaro.Core;

public sealed record GameProcess(int Id, string Name, bool Foreground = false, string WindowTitle = "");
public sealed record RunningGame(string GameId, string Label, int ProcessId, bool Foreground, bool ModeUnknown = false);
