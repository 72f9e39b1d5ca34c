/*
 * Runs artwork loads one at a time and applies only the newest requested game list. Refresh queues
 * a pending request and starts the Drain loop if it is idle. Drain runs the injected load, merges
 * the result with images kept from earlier loads, and passes a copy to apply. A generation
 * counter, bumped by each new request and by Cancel, marks older results as stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Rentaro.Core;
using Rentaro.Desktop;

namespace Rentaro.Wpf;

public sealed class GameArtworkSync
{
    private sealed record Request(PlayGame[] Games, string Key, CancellationToken Token, long Generation);
    private readonly Func<PlayGame[], CancellationToken, Task<Dictionary<string, ImageSource>>> load;
    private readonly Action<Dictionary<string, ImageSource>> apply;
    private readonly Func<DateTimeOffset>? clock;
    private Request? pending, active;
    private CancellationTokenSource? activeCancellation;
    private Task work = Task.CompletedTask;
    private bool running;
    private long generation;
    private string? appliedKey;
    private DateTimeOffset retryAt;
    private Dictionary<string, ImageSource> images = new();
    private Dictionary<string, string> urls = new();

    public GameArtworkSync(Func<PlayGame[], CancellationToken, Task<Dictionary<string, ImageSource>>> load, Action<Dictionary<string, ImageSource>> apply, Func<DateTimeOffset>? clock = null)
    { this.load = load; this.apply = apply; this.clock = clock; }

    private DateTimeOffset Now => clock?.Invoke() ?? DateTimeOffset.UtcNow;

    public Task Refresh(PlayGame[] games, CancellationToken ct)
    {
        if (ct.IsCancellationRequested) return Task.CompletedTask;
        PlayGame[] snapshot = games.Take(200).ToArray();
        // Ids are sorted ordinally and paired with their URL, or a blank when the URL is invalid,
        // so the same games in another order give the same key.
        string key = string.Join("\n", snapshot.OrderBy(g => g.Id, StringComparer.Ordinal).Select(g => g.Id + ":" + (GameIconCache.ValidUrl(g.IconUrl) ? g.IconUrl : "")));
        Request? current = pending ?? active;
        // An identical request that is still pending or running shares the existing work task.
        if (current?.Key == key && current.Token == ct && current.Generation == generation && !ct.IsCancellationRequested) return work;
        // When idle and this key is already applied, a repeat waits for retryAt, which a complete
        // load sets to never.
        if (!running && appliedKey == key && Now < retryAt) return Task.CompletedTask;
        pending = new Request(snapshot, key, ct, ++generation);
        // Cancelling the running load lets a load that honours its token end early, so Drain moves
        // on to the new request.
        activeCancellation?.Cancel();
        if (!running) { running = true; work = Drain(); }
        return work;
    }
    public void Cancel() { generation++; pending = null; appliedKey = null; activeCancellation?.Cancel(); }

    private async Task Drain()
    {
        try
        {
            while (pending is Request request)
            {
                pending = null; active = request;
                using CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(request.Token);
                activeCancellation = cancellation;
                try
                {
                    Dictionary<string, ImageSource> loaded = await load(request.Games, cancellation.Token);
                    // A cancelled or superseded load is dropped, and the loop takes the next
                    // pending request.
                    if (cancellation.IsCancellationRequested || request.Generation != generation) continue;
                    Dictionary<string, string> nextUrls = request.Games.Where(g => GameIconCache.ValidUrl(g.IconUrl)).GroupBy(g => g.Id).ToDictionary(g => g.Key, g => g.Last().IconUrl);
                    Dictionary<string, ImageSource> next = new();
                    // Only ids with a valid URL survive. A fresh image wins; otherwise the earlier
                    // image is kept while its URL is unchanged.
                    foreach ((string id, string url) in nextUrls)
                        if (loaded.TryGetValue(id, out ImageSource? loadedImage)) next[id] = loadedImage;
                        else if (urls.GetValueOrDefault(id) == url && images.TryGetValue(id, out ImageSource? retained)) next[id] = retained;
                    images = next; urls = nextUrls; appliedKey = request.Key;
                    // Example: 5 valid URLs but only 4 images gives unequal counts, so the same
                    // key may reload after 30 seconds.
                    retryAt = images.Count == urls.Count ? DateTimeOffset.MaxValue : Now.AddSeconds(30);
                    apply(new Dictionary<string, ImageSource>(images));
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
                catch (Exception ex) { if (request.Generation == generation && !cancellation.IsCancellationRequested) { appliedKey = request.Key; retryAt = Now.AddSeconds(30); AppDiagnostics.Record(ex); } }
                finally { activeCancellation = null; active = null; }
            }
        }
        finally { running = false; }
    }
}
