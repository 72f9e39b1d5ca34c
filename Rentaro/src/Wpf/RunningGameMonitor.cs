using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Rentaro.Core;
using static Rentaro.Core.RunningGames;

namespace Rentaro.Wpf;

/// <summary>Reports the play titles that are running on this PC now.</summary>
public sealed class RunningGameMonitor : IDisposable
{
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// With a capacity of one, any number of wake-ups before the loop looks collapse into a single
    /// pending signal.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0, 1);
    private readonly object gate = new();
    private bool enabled = true;
    private PlayGame[] catalogue = [];
    private Matcher matcher = new([]);
    private readonly Func<Matcher, RunningGame[]> scan;
    private readonly TimeSpan interval;
    // Changes whenever the catalogue or enabled flag changes or a scan is requested. Reading that state
    // and the completed process scan happen together, so an old result can never overshoot a newer setting.
    private long revision;
    private readonly Task loop;
    private int disposed;

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    public event Action<RunningGame[]>? Changed;

    public void SetCatalogue(PlayGame[] games)
    {
        lock (gate)
        {
            // Only a different array instance counts as a change, so passing the same array again
            // is ignored.
            if (disposed != 0 || catalogue == games) return;
            catalogue = games;
            matcher = new(games);
            revision++;
            Wake();
        }
    }

    public bool Enabled
    {
        get { lock (gate) return enabled; }
        set
        {
            lock (gate)
            {
                if (disposed != 0 || enabled == value) return;
                enabled = value;
                revision++;
                Wake();
            }
        }
    }

    /// <summary>Publishes the current state as soon as availability changes, without waiting for the next poll.</summary>
    public void RequestScan()
    {
        lock (gate)
        {
            if (disposed == 0)
            {
                revision++;
                Wake();
            }
        }
    }

    private void Wake()
    {
        // Release at the maximum count of one throws SemaphoreFullException. Every caller holds
        // gate, so this check and the release cannot interleave with another release.
        if (wake.CurrentCount == 0) wake.Release();
    }

    public RunningGameMonitor(bool enabled = true)
        : this(enabled, Scan, TimeSpan.FromSeconds(5))
    {
    }

    internal RunningGameMonitor(bool enabled, Func<Matcher, RunningGame[]> scan, TimeSpan interval)
    {
        this.enabled = enabled;
        this.scan = scan;
        this.interval = interval;
        // The first lap runs at once rather than after one interval.
        loop = Task.Run(Run);
    }

    public static RunningGame[] Scan(IReadOnlyList<PlayGame> games) => Scan(new Matcher(games));

    private static RunningGame[] Scan(Matcher rules)
    {
        GetWindowThreadProcessId(GetForegroundWindow(), out var foreground);

        var candidates = new List<GameProcess>();
        using (var self = Process.GetCurrentProcess())
        {
            var session = self.SessionId;  // only this user's session
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        var name = process.ProcessName;
                        // The cheap name test comes first, so SessionId is read only for possible
                        // games.
                        if (!rules.IsCandidate(name) || process.SessionId != session) continue;

                        // Only processes whose name can match a title are asked for their window title.
                        candidates.Add(new GameProcess(
                            process.Id, name, process.Id == foreground,
                            rules.NeedsWindowTitle(name) ? process.MainWindowTitle : ""));
                    }
                    catch (Win32Exception) { }       // process has exited or is protected
                    catch (InvalidOperationException) { }
                }
            }
        }

        return rules.Match(candidates);
    }

    private async Task Run()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                Matcher matcher;
                bool active;
                long snapshot;
                lock (gate)
                {
                    // Signals raised before this snapshot are already covered by it. Ones raised
                    // after it stay pending and cut the next wait short.
                    while (wake.Wait(0)) { } // only the latest request matters

                    matcher = this.matcher;
                    // A disabled monitor or an empty catalogue skips the scan and publishes an
                    // empty result, which clears what was reported.
                    active = enabled && catalogue.Length != 0;
                    snapshot = revision;
                }

                // Scanning and any error handling run outside the lock. If this snapshot is now old,
                // restart immediately instead of publishing it or waiting for a later unrelated event.
                var found = Array.Empty<RunningGame>();
                bool inspected = true;
                if (active)
                {
                    // A failed scan publishes nothing, so the last reported set stands until a
                    // later lap succeeds.
                    try { found = scan(matcher); }
                    catch (Win32Exception) { inspected = false; }         // permission or state changed mid-scan
                    catch (InvalidOperationException) { inspected = false; }
                }

                lock (gate)
                {
                    // Dispose cancels under the same lock, so once it returns no new event starts.
                    if (stop.IsCancellationRequested) return;
                    // Skips the wait, so a newer setting is picked up at once.
                    if (snapshot != revision) continue;
                    // Handlers run on a pool thread with gate held, so setters on other threads
                    // block until they return. The event fires on every completed lap, even when
                    // the set is unchanged.
                    if (inspected) Changed?.Invoke(found);
                }

                // Waking records any later request for the next lap; the timer still covers quiet periods.
                await wake.WaitAsync(interval, stop.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed != 0) return;
            disposed = 1;
            stop.Cancel();
        }

        // Dispose the resources once the background task has really finished.
        loop.ContinueWith(_ => { stop.Dispose(); wake.Dispose(); }, TaskScheduler.Default);
    }
}
