/*
 * Queues error reports for the signed-in user and posts them to a diagnostics endpoint from one
 * background loop. The local Offer records the latest error and tags it with the current user's
 * id; the loop skips stale users and repeats, sends each report with a five-second timeout, and
 * waits fifteen seconds between reports.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Rentaro.Wpf
{
    public partial class MainWindow
    {
        /// <summary>
        /// Holds the most recent code and component passed to Offer, even if the queue then drops
        /// that report.
        /// </summary>
        private (string Code, string Component)? supportLastError;

        private void ConfigureErrorObserver()
        {
            // Holds at most 32 pending reports; in Wait mode TryWrite returns false when the
            // channel is full, so any extra report is dropped instead of blocking.
            var queue = Channel.CreateBounded<(Guid Owner, string Code, string Component)>(new BoundedChannelOptions(32)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = false
            });
            WatchSafeErrors(queue);
            void Offer(string code, string component)
            {
                if (disposed || api.Token is null || state is null) return;
                supportLastError = (code, component);
                queue.Writer.TryWrite((state.Me.Id, code, component));
            }
            _ = Task.Run(async () =>
            {
                var recent = new Dictionary<(string Code, string Component), DateTimeOffset>();
                Guid? owner = null;
                try
                {
                    await foreach (var report in queue.Reader.ReadAllAsync(lifetime.Token))
                    {
                        var now = DateTimeOffset.UtcNow;
                        if (disposed || api.Token is null || state?.Me.Id != report.Owner) continue;
                        // When the user changes, the repeat history is cleared so the earlier
                        // user's entries cannot suppress the new user's errors.
                        if (owner != report.Owner)
                        {
                            recent.Clear();
                            owner = report.Owner;
                        }
                        var key = (report.Code, report.Component);
                        // A skipped repeat does not refresh the timestamp: a pair sent at minute 0
                        // is skipped at minute 3 and sent again at minute 6.
                        if (recent.TryGetValue(key, out var last) && now - last < TimeSpan.FromMinutes(5)) continue;
                        recent[key] = now;
                        // Linking to the lifetime token lets shutdown cancel a send that is
                        // already in flight.
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                        timeout.CancelAfter(TimeSpan.FromSeconds(5));
                        using var account = new AccountSessionApi(api, timeout.Token);
                        // A failed send is ignored, and its pair stays recorded, so it is not
                        // retried for five minutes.
                        try { await account.Send("api/diagnostics/errors", new { report.Code, report.Component }); } catch (Exception) { }
                        await Task.Delay(TimeSpan.FromSeconds(15), lifetime.Token);
                    }
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
                catch (Exception) { }
            }, CancellationToken.None);
        }
    }
}
