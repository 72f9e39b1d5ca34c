using Velopack;

namespace Rentaro.Desktop;

/// <summary>What the update panel shows. Phase is "idle", "downloading", "ready", "paused" or "error".</summary>
public sealed record UpdateStatus(string Phase, int Percent, string Version);

/// <summary>
/// Keeps the client current through Velopack: checks the signed feed at start and every few hours,
/// downloads a newer release unless a call holds the download back, and offers the staged package
/// to apply, which installs it only when UpdatePolicy allows. A declined package is offered again
/// each minute, or at once when the user asks for the update.
/// </summary>
internal sealed class Updater : IDisposable
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4), RetryInterval = TimeSpan.FromMinutes(1);
    private readonly UpdateManager manager;
    private readonly Func<UpdateManager, VelopackAsset, Task<bool>> apply;
    private readonly Action<UpdateStatus> render;
    private readonly Func<CancellationToken> callPause;
    private readonly CancellationTokenSource lifetime = new();
    private readonly SemaphoreSlim wake = new(0);
    private VelopackAsset? staged;
    private string version = "";

    /// <summary>Set once the user asks for the update; the window then applies it without waiting in the tray.</summary>
    public bool ManualRequested { get; private set; }

    /// <param name="callPause">The current call's token: cancelled while a call runs, so a download pauses and resumes after it.</param>
    public Updater(UpdateManager manager, Func<UpdateManager, VelopackAsset, Task<bool>> apply, Action<UpdateStatus> render,
        Func<CancellationToken> callPause)
    {
        this.manager = manager;
        this.apply = apply;
        this.render = render;
        this.callPause = callPause;
        // A build run outside an installation has nothing to update.
        if (manager.IsInstalled) _ = Run();
    }

    public void RequestUpdate()
    {
        ManualRequested = true;
        wake.Release();
    }

    private async Task Run()
    {
        var ct = lifetime.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                staged ??= await Download(ct);
                // Continuations come back to the caller's thread, so apply runs where the window lives.
                if (staged is not null && await apply(manager, staged)) return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception exception)
            {
                AppDiagnostics.Record(exception);
                // A failed check with no release found yet stays silent unless the user asked.
                if (version.Length > 0 || ManualRequested) render(new("error", 0, version));
            }
            // Once a release is known (paused, failed or declined), it is tried again each minute.
            try { await wake.WaitAsync(version.Length > 0 ? RetryInterval : CheckInterval, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>The newer release, downloaded and verified; null when there is none or a call pauses it.</summary>
    private async Task<VelopackAsset?> Download(CancellationToken ct)
    {
        var update = await manager.CheckForUpdatesAsync();
        if (update is null)
        {
            version = "";
            render(new("idle", 0, ""));
            return null;
        }
        version = update.TargetFullRelease.Version.ToString();
        var pause = callPause();
        if (pause.IsCancellationRequested)
        {
            render(new("paused", 0, version));
            return null;
        }
        using var download = CancellationTokenSource.CreateLinkedTokenSource(ct, pause);
        render(new("downloading", 0, version));
        try { await manager.DownloadUpdatesAsync(update, percent => render(new("downloading", percent, version)), download.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The parts downloaded so far stay cached, so the next attempt goes on from there.
            render(new("paused", 0, version));
            return null;
        }
        render(new("ready", 100, version));
        return update.TargetFullRelease;
    }

    public void Dispose() => lifetime.Cancel();
}
