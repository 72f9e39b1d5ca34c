/*
 * Maps running processes to configured games. A Matcher indexes each enabled game's executable
 * rules by name, and Match filters them by window title and keeps one process per game. Choose
 * then picks a single game from that result.
 */
namespace Rentaro.Core;

public static class RunningGames
{
    public sealed class Matcher
    {
        private readonly ILookup<string, (PlayGame Game, GameExecutable Rule)> rules;
        private readonly HashSet<string> namesNeedingTitle;
        public Matcher(IReadOnlyList<PlayGame> games)
        {
            // Keys drop a trailing .exe and compare case-insensitively, so Game.EXE and game share
            // a key; disabled games are left out and a null Executables list counts as empty.
            rules = games.Where(g => g.Enabled).SelectMany(g => (g.Executables ?? Array.Empty<GameExecutable>()).Select(r => (Game: g, Rule: r))).ToLookup(x => ExecutableKey(x.Rule.Name), StringComparer.OrdinalIgnoreCase);
            // These are the keys where some rule constrains the title, so only these need the
            // window title read.
            namesNeedingTitle = rules.Where(g => g.Any(x => x.Rule.WindowTitle != null || x.Rule.WindowTitlePrefix != null)).Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        public bool IsCandidate(string name) => rules.Contains(ExecutableKey(name));
        public bool NeedsWindowTitle(string name) => namesNeedingTitle.Contains(ExecutableKey(name));
        public RunningGame[] Match(IEnumerable<GameProcess> processes)
        {
            var found = new List<RunningGame>();
            foreach (var process in processes)
            {
                var candidates = rules[ExecutableKey(process.Name)].Where(x => (x.Rule.WindowTitle == null || process.WindowTitle == x.Rule.WindowTitle) && (x.Rule.WindowTitlePrefix == null || process.WindowTitle.StartsWith(x.Rule.WindowTitlePrefix, StringComparison.Ordinal))).ToArray();
                // A process whose rules fit several games is ambiguous and is skipped; several
                // fitting rules of one game still count, and the first is used.
                if (candidates.Select(x => x.Game.Id).Distinct().Count() > 1) continue;
                if (candidates.Length == 0) continue;
                var owner = candidates[0];
                found.Add(new RunningGame(owner.Game.Id, owner.Rule.Label ?? owner.Game.Name, process.Id, process.Foreground, owner.Rule.ModeUnknown));
            }
            // True sorts before false and GroupBy keeps that order, so each game keeps its
            // foreground process if it has one.
            return found.OrderByDescending(g => g.Foreground).GroupBy(g => g.GameId).Select(g => g.First()).OrderBy(g => g.GameId).ToArray();
        }
    }

    public static bool NeedsWindowTitle(string name, IReadOnlyList<PlayGame> games) => new Matcher(games).NeedsWindowTitle(name);

    public static RunningGame[] Match(IEnumerable<GameProcess> processes, IReadOnlyList<PlayGame> games) => new Matcher(games).Match(processes);

    public static RunningGame? Choose(IReadOnlyList<RunningGame> games, string? previous = null)
    {
        // Foreground wins, then the previous game, then a lone game; two background games with no
        // previous match give null.
        var current = games.FirstOrDefault(g => g.Foreground) ?? games.FirstOrDefault(g => g.GameId == previous);
        return current ?? (games.Count == 1 ? games[0] : null);
    }

    private static string ExecutableKey(string value) => value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? value[..^4] : value;
}
