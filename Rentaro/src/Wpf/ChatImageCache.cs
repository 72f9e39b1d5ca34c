/*
 * Caches chat images for the current account. Thumbnails are downloaded, decoded and kept in
 * memory, while full images are read from a per-account disk cache before the network is tried.
 * Concurrent requests for one key share a single Work in pending, fullPending or accessPending,
 * and Finish removes it only after its task completes and no caller still waits. Each network step
 * captures an Account snapshot and rechecks it under gate, so results belonging to an earlier
 * account, token or session are dropped. A disk hit schedules a throttled background URL check,
 * and an access-denied answer forgets the image or, when unauthorized, clears the account.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using Rentaro.Core;
using Rentaro.Desktop;

namespace Rentaro.Wpf;

// Decoded thumbnails stay in memory; full image bytes are kept in a size-bounded
// disk cache per account.
internal sealed class ChatImageCache : IDisposable
{
    /// <summary>
    /// Minimum time between two background access checks of one key; attempt times are stamped in
    /// accessAttempts.
    /// </summary>
    private static readonly TimeSpan AccessCheckInterval = TimeSpan.FromMinutes(5);
    private readonly ClientApi api;
    private readonly HttpClient cdn;
    private readonly TimeProvider clock;
    /// <summary>
    /// 256L &lt;&lt; 20 is 268,435,456 bytes (256 MiB).
    /// </summary>
    private readonly MediaDiskCache disk = new(Path.Combine(Settings.MediaCacheDirectory, "photos"), 256L << 20,
        TimeSpan.FromHours(72), true);
    /// <summary>
    /// Null means no account; then no disk file name is built, so full images are neither read from
    /// nor written to disk.
    /// </summary>
    private Guid? owner;
    private bool disposed;
    /// <summary>
    /// Keys are "chat/id", or "support/chat/id" for support thumbnails.
    /// </summary>
    private readonly Dictionary<string, BitmapSource> cache = [];
    private readonly Dictionary<string, Work> pending = [];
    private readonly Dictionary<string, Work> fullPending = [];
    private readonly Dictionary<string, Work> accessPending = [];
    private readonly Dictionary<string, long> accessAttempts = [];
    /// <summary>
    /// Each background check takes one of these two slots before one of the four in workers, so
    /// checks can hold at most two network slots and at least two stay free for fetches.
    /// </summary>
    private readonly SemaphoreSlim accessWorkers = new(2, 2);
    private readonly SemaphoreSlim workers = new(4, 4);
    /// <summary>
    /// Guards every dictionary, owner, disposed and session.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Every Work links to this token, so Reset cancelling it stops all running loads at once.
    /// </summary>
    private CancellationTokenSource session = new();

    public event Action<Guid?, string?>? Invalidated;

    public ChatImageCache(ClientApi api, HttpMessageHandler? cdnHandler = null,
        TimeProvider? timeProvider = null)
    {
        this.api = api;
        clock = timeProvider ?? TimeProvider.System;
        // Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode and bytes only
        // come from the validated address.
        cdn = new HttpClient(cdnHandler ?? new HttpClientHandler { AllowAutoRedirect = false })
        { Timeout = TimeSpan.FromSeconds(30) };
        api.TokenChanged += CredentialsChanged;
    }

    /// <summary>
    /// The account prefix ("N" form, 32 hex digits) keeps different accounts' files from sharing a
    /// name.
    /// </summary>
    private static string FileKey(Guid account, Guid chat, string id)
        => account.ToString("N") + "-" + MediaDiskCache.Key(chat + "/" + id);

    /// <summary>
    /// The same account is a no-op with no event; a different one wipes the previous account's disk
    /// files and all memory state.
    /// </summary>
    public void SetOwner(Guid account)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (owner == account)
                return;
            if (owner is { } previous)
                disk.ClearAccount(previous);
            Reset();
            owner = account;
        }
        Invalidated?.Invoke(null, null);
    }

    public void Forget(Guid chat, string id, bool notify = true)
    {
        lock (gate)
            ForgetLocked(chat, id);
        if (notify)
            Invalidated?.Invoke(chat, id);
    }

    public void ForgetChat(Guid chat)
    {
        lock (gate)
        {
            string prefix = chat + "/";
            // Keys are copied with ToArray because ForgetLocked removes from these dictionaries
            // during the loop. Support keys begin with "support/", so they do not match the prefix
            // and are left in place.
            foreach (string key in cache.Keys.Concat(pending.Keys).Concat(fullPending.Keys)
                .Concat(accessPending.Keys).Concat(accessAttempts.Keys)
                .Where(key => key.StartsWith(prefix, StringComparison.Ordinal)).Distinct().ToArray())
                ForgetLocked(chat, key[prefix.Length..]);
            // The whole account's disk cache is cleared, not just this chat's files.
            if (owner is { } account)
                disk.ClearAccount(account);
        }
        Invalidated?.Invoke(chat, null);
    }

    private void ForgetLocked(Guid chat, string id)
    {
        string key = chat + "/" + id;
        cache.Remove(key);
        accessAttempts.Remove(key);
        // Cancelling Stop makes waiters fail their work.Cancellation check; the source itself is
        // disposed later by Finish once the task completes.
        if (pending.Remove(key, out Work? work))
            work.Stop.Cancel();
        if (fullPending.Remove(key, out Work? full))
            full.Stop.Cancel();
        if (accessPending.Remove(key, out Work? access))
            access.Stop.Cancel();
        if (owner is { } account)
            disk.Forget(FileKey(account, chat, id));
    }

    /// <summary>
    /// Memory lookup only; it never starts a load.
    /// </summary>
    public bool TryThumbnail(Guid chat, ChatImageView image, bool support,
        out BitmapSource? result)
    {
        lock (gate)
            return cache.TryGetValue((support ? "support/" : "") + chat + "/" + image.Id, out result);
    }

    public async Task<BitmapSource> Thumbnail(Guid chat, ChatImageView image, CancellationToken ct,
        bool support = false)
    {
        ct.ThrowIfCancellationRequested();
        string key = (support ? "support/" : "") + chat + "/" + image.Id;
        Work work;
        Work operation;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (cache.TryGetValue(key, out BitmapSource? bitmap))
                return bitmap;
            // Joins a running load for the key or starts one; more than 128 pending thumbnails is
            // refused.
            if (!pending.TryGetValue(key, out work!))
            {
                if (pending.Count >= 128)
                    throw new InvalidOperationException("Загрузка изображений занята.");
                work = new Work(session.Token);
                pending[key] = work;
                operation = work;
                // The load runs on the Work's own token rather than the caller's ct, so one caller
                // giving up does not abort a load others share.
                work.Task = Task.Run(() => LoadThumbnail(chat, image, key, operation.Cancellation, support));
                _ = work.Task.ContinueWith(_ => Finish(pending, key, operation), TaskScheduler.Default);
            }
            // Counted under the same lock that published the entry, so Finish cannot remove it
            // before this caller is registered.
            work.Waiters++;
        }
        try
        {
            // WaitAsync lets this caller stop waiting while the shared task keeps running.
            BitmapSource result = await ((Task<BitmapSource>)work.Task).WaitAsync(ct);
            ct.ThrowIfCancellationRequested();
            // Throws if the entry was forgotten or the session reset while waiting, even when the
            // load succeeded.
            work.Cancellation.ThrowIfCancellationRequested();
            return result;
        }
        finally
        {
            // Whichever of the last waiter or the continuation runs after both the task is done
            // and Waiters is zero removes the entry.
            ReleaseWaiter(pending, key, work);
        }
    }

    private async Task<BitmapSource> LoadThumbnail(Guid chat, ChatImageView image, string key,
        CancellationToken ct, bool support)
    {
        // With thumbnail true, Download goes straight to Fetch with no disk file.
        MemoryStream stream = new(await Download(chat, image, true, ct, support).ConfigureAwait(false));
        try
        {
            BitmapImage bitmap = new();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the stream can be disposed in
            // finally; Freeze lets the bitmap cross threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = 320;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            lock (gate)
            {
                // Checked under gate so a load cancelled by Forget or Reset never stores its
                // bitmap afterwards.
                ct.ThrowIfCancellationRequested();
                MediaDiskCache.Remember(cache, key, bitmap, 24L << 20);
                return bitmap;
            }
        }
        finally { stream.Dispose(); }
    }

    /// <summary>
    /// Snapshot of owner, token and session taken under gate; IsCurrent compares against it later.
    /// </summary>
    private readonly record struct Account(Guid? Owner, string Token, CancellationToken Cancellation);

    public async Task<byte[]> Download(Guid chat, ChatImageView image, bool thumbnail,
        CancellationToken ct, bool support = false)
    {
        ct.ThrowIfCancellationRequested();
        Account account;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            account = new Account(owner, api.Token, session.Token);
        }
        // Support and thumbnail downloads skip deduplication and disk; the linked token cancels on
        // either the caller or a session reset.
        if (support || thumbnail)
        {
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(
                    ct, account.Cancellation);
            return await Fetch(chat, image, thumbnail, support, account, null, disk.Generation,
                linked.Token).ConfigureAwait(false);
        }
        string key = chat + "/" + image.Id;
        Work work; Work operation;
        lock (gate)
        {
            EnsureCurrent(account, ct);
            if (!fullPending.TryGetValue(key, out work!))
            {
                // At most 16 full downloads may be pending at once.
                if (fullPending.Count >= 16)
                    throw new InvalidOperationException("Загрузка изображений занята.");
                work = new Work(account.Cancellation);
                fullPending[key] = work;
                operation = work;
                // No owner means no file name, so ReadFull falls straight through to Fetch without
                // caching.
                string? file = account.Owner is { } accountId
                    ? FileKey(accountId, chat, image.Id) : null;
                // Captured when the load is scheduled and later handed to disk.Write.
                long generation = disk.Generation;
                work.Task = Task.Run(() => ReadFull(chat, image, account, file, generation, operation.Cancellation));
                _ = work.Task.ContinueWith(_ => Finish(fullPending, key, operation), TaskScheduler.Default);
            }
            work.Waiters++;
        }
        try
        {
            byte[] result = await ((Task<byte[]>)work.Task).WaitAsync(ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // Rejects the shared result if the account changed or this entry was forgotten while
            // waiting.
            EnsureCurrent(account, work.Cancellation);
            return result;
        }
        finally
        {
            ReleaseWaiter(fullPending, key, work);
        }
    }

    private async Task<byte[]> ReadFull(Guid chat, ChatImageView image, Account account,
        string? file, long generation, CancellationToken ct)
    {
        EnsureCurrent(account, ct);
        // Disk reads are capped at 20 << 20 bytes (20 MiB), the same limit as a network full
        // image.
        if (file is not null && disk.Read(file, 20 << 20) is { } bytes)
        {
            lock (gate)
            {
                EnsureCurrent(account, ct);
                // A disk hit returns at once; the access check runs in the background.
                ScheduleAccessCheck(chat, image, account);
            }
            return bytes;
        }
        lock (gate)
        {
            EnsureCurrent(account, ct);
            // On a miss, a pending check is cancelled because the Fetch below queries the API
            // itself.
            if (accessPending.Remove(chat + "/" + image.Id, out Work? check))
                check.Stop.Cancel();
        }
        return await Fetch(chat, image, false, false, account, file, generation, ct).ConfigureAwait(false);
    }

    private async Task<byte[]> Fetch(Guid chat, ChatImageView image, bool thumbnail, bool support,
        Account account, string? file, long generation, CancellationToken ct)
    {
        EnsureCurrent(account, ct);
        // At most four fetches and checks use the network at once.
        await workers.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            EnsureCurrent(account, ct);
            string area = support ? "support" : "chats";
            ChatImageLink link = await api.Get<ChatImageLink>(
                $"api/{area}/{chat}/images/{Uri.EscapeDataString(image.Id)}/url?thumbnail=" +
                    thumbnail.ToString().ToLowerInvariant(), ct).ConfigureAwait(false);
            // The link is validated before any request reaches the CDN.
            Uri source = Validate(link.Url, thumbnail);
            EnsureCurrent(account, ct);
            using HttpRequestMessage request = new(HttpMethod.Get, source);
            request.Headers.Accept.ParseAdd(thumbnail ? "image/png" : "image/gif, image/png, image/jpeg");
            request.Headers.UserAgent.ParseAdd("Dranodex/1.0");
            using HttpResponseMessage response = await cdn.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // 2 << 20 is 2 MiB for thumbnails and 20 << 20 is 20 MiB for full images.
            int maximum = thumbnail ? 2 << 20 : 20 << 20;
            byte[] payload = await MediaResponse.Read(response.Content, maximum, cdn.Timeout, ct)
                .ConfigureAwait(false);
            lock (gate)
            {
                // Under gate, so a write cannot land after Reset or ClearAccount for a stale
                // account.
                EnsureCurrent(account, ct);
                if (file is not null)
                {
                    disk.Write(file, payload, generation, ct);
                    // A fresh download counts as an access check, so disk hits in the next five
                    // minutes skip rechecking.
                    RememberAccessAttempt(chat + "/" + image.Id);
                }
                return payload;
            }
        }
        catch (Exception ex) when (!support && AccessDenied(ex))
        {
            // Forbidden, NotFound or Gone forgets this image; UnauthorizedAccessException clears
            // the whole account. Support images never take this path.
            ForgetIfCurrent(chat, image.Id, account, ct, ex is UnauthorizedAccessException);
            throw;
        }
        finally { workers.Release(); }
    }

    /// <summary>
    /// Callers hold gate.
    /// </summary>
    private bool IsCurrent(Account account, CancellationToken ct)
        => !disposed && !ct.IsCancellationRequested && !account.Cancellation.IsCancellationRequested
            && owner == account.Owner && api.Token == account.Token;

    private void EnsureCurrent(Account account, CancellationToken ct)
    {
        lock (gate)
        {
            if (!IsCurrent(account, ct))
                throw new OperationCanceledException("Image account changed or image was invalidated.", ct);
        }
    }

    private static bool AccessDenied(Exception error) => error is UnauthorizedAccessException
        || error is ServiceException { StatusCode: HttpStatusCode.Forbidden or HttpStatusCode.NotFound
            or HttpStatusCode.Gone };

    /// <summary>
    /// Capped at 128 entries; a new key beyond that evicts the first key the dictionary enumerates.
    /// </summary>
    private void RememberAccessAttempt(string key)
    {
        if (!accessAttempts.ContainsKey(key) && accessAttempts.Count >= 128)
            accessAttempts.Remove(accessAttempts.First().Key);
        accessAttempts[key] = clock.GetTimestamp();
    }

    /// <summary>
    /// Runs with gate held.
    /// </summary>
    private void ScheduleAccessCheck(Guid chat, ChatImageView image, Account account)
    {
        string key = chat + "/" + image.Id;
        if (accessPending.TryGetValue(key, out Work? existing))
        {
            // A running check is left alone; a completed one is finished so a new one may start.
            if (!existing.Task.IsCompleted)
                return;
            Finish(accessPending, key, existing);
        }
        // Skipped when 16 checks are pending or the key was tried under five minutes ago; a try
        // three minutes ago means no check.
        if (accessPending.Count >= 16 || accessAttempts.TryGetValue(key, out long attempted)
            && clock.GetElapsedTime(attempted) < AccessCheckInterval)
            return;
        // Stamped before starting, so even a failed check waits the full interval.
        RememberAccessAttempt(key);
        Work work = new(account.Cancellation);
        // The whole check, including waiting for slots, is cancelled after ten seconds.
        work.Stop.CancelAfter(TimeSpan.FromSeconds(10));
        accessPending[key] = work;
        work.Task = Task.Run(() => CheckCachedAccess(chat, image, account, work.Cancellation));
        _ = work.Task.ContinueWith(_ => Finish(accessPending, key, work), TaskScheduler.Default);
    }

    private async Task CheckCachedAccess(Guid chat, ChatImageView image, Account account, CancellationToken ct)
    {
        bool accessSlot = false, networkSlot = false;
        try
        {
            // Flags record which semaphores were taken so finally releases only those.
            await accessWorkers.WaitAsync(ct).ConfigureAwait(false); accessSlot = true;
            await workers.WaitAsync(ct).ConfigureAwait(false); networkSlot = true;
            EnsureCurrent(account, ct);
            ChatImageLink link = await api.Get<ChatImageLink>(
                $"api/chats/{chat}/images/{Uri.EscapeDataString(image.Id)}/url?thumbnail=false",
                ct).ConfigureAwait(false);
            // Only the URL is validated; a malformed one falls into the silent catch below.
            _ = Validate(link.Url, false);
            EnsureCurrent(account, ct);
        }
        catch (Exception ex) when (AccessDenied(ex))
            { ForgetIfCurrent(chat, image.Id, account, ct, ex is UnauthorizedAccessException); }
        catch (Exception) { } // A temporary API miss does not discard working files.
        finally
        {
            if (networkSlot) workers.Release();
            if (accessSlot) accessWorkers.Release();
        }
    }

    private void ForgetIfCurrent(Guid chat, string id, Account account, CancellationToken ct, bool accountRevoked)
    {
        lock (gate)
        {
            // An answer for an old account, session or forgotten entry changes nothing.
            if (!IsCurrent(account, ct))
                return;
            if (accountRevoked)
                ClearLocked();
            else
                ForgetLocked(chat, id);
        }
        Invalidated?.Invoke(accountRevoked ? null : chat, accountRevoked ? null : id);
    }

    private void ReleaseWaiter(Dictionary<string, Work> collection, string key, Work work)
    {
        lock (gate)
        {
            work.Waiters--;
            Finish(collection, key, work);
        }
    }

    private void Finish(Dictionary<string, Work> collection, string key, Work work)
    {
        lock (gate)
        {
            // The entry stays while its task runs or any caller still waits.
            if (!work.Task.IsCompleted || work.Waiters != 0)
                return;
            // Finished makes the disposal below happen once, even when both the continuation and
            // the last waiter arrive here.
            if (Interlocked.Exchange(ref work.Finished, 1) != 0)
                return;
            // Removes only if the map still holds this same Work, so a newer Work under the key
            // survives.
            if (collection.TryGetValue(key, out Work? current) && ReferenceEquals(current, work))
                collection.Remove(key);
        }
        // Reading Exception observes a faulted task so it is not reported as unobserved.
        GC.KeepAlive(work.Task.Exception);
        work.Stop.Dispose();
    }

    /// <summary>
    /// Accepts only an absolute https URL on the fixed host and port 443 with no user info or
    /// fragment, a path of a fixed segment, a 36-character hex-and-dash id and the variant matching
    /// thumbnail, and a query of exactly exp (1 to 12 digits) and a 64-character lowercase hex sig.
    /// </summary>
    internal static Uri Validate(string value, bool thumbnail)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? result) || result.Scheme != Uri.UriSchemeHttps
            || result.Host != "imagedelivery.net" || result.Port != 443
            || result.UserInfo.Length != 0 || result.Fragment.Length != 0
            || !Regex.IsMatch(result.AbsolutePath, @"\A/CLOUDFLARE_ACCOUNT_HASH/[a-fA-F0-9-]{36}/"
                + (thumbnail ? "dranodexChatThumb" : "dranodexChatFull") + @"\z")
            || !Regex.IsMatch(result.Query, @"\A\?exp=[0-9]{1,12}&sig=[a-f0-9]{64}\z"))
            throw new InvalidOperationException("Неверный адрес изображения.");
        return result;
    }

    /// <summary>
    /// Does nothing after Dispose.
    /// </summary>
    public void Clear()
    {
        lock (gate)
        {
            if (disposed)
                return;
            ClearLocked();
        }
        Invalidated?.Invoke(null, null);
    }

    /// <summary>
    /// Runs with gate held.
    /// </summary>
    private void ClearLocked()
    {
        if (owner is { } account)
            disk.ClearAccount(account);
        owner = null;
        Reset();
    }

    private void CredentialsChanged() => Clear();

    private void Reset()
    {
        // The old session is cancelled before the maps are cleared; running Works see the
        // cancellation and their continuations still dispose their Stop sources.
        session.Cancel();
        session.Dispose();
        session = new CancellationTokenSource();
        cache.Clear();
        pending.Clear();
        fullPending.Clear();
        accessPending.Clear();
        accessAttempts.Clear();
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
                return;
            disposed = true;
            // Unhooked first so a token change cannot call Clear during teardown.
            api.TokenChanged -= CredentialsChanged;
            Reset();
            // Reset created a fresh session; it is disposed here since no new work can start.
            session.Dispose();
        }
        disk.Dispose();
        cdn.Dispose();
    }

    /// <summary>
    /// One shared load: its task, a cancel source linked to the session, and the count of callers
    /// awaiting it.
    /// </summary>
    private sealed class Work
    {
        public readonly CancellationTokenSource Stop;
        public readonly CancellationToken Cancellation;
        public Task Task = Task.CompletedTask;
        /// <summary>
        /// Set once through Interlocked.Exchange in Finish.
        /// </summary>
        public int Finished;
        /// <summary>
        /// Changed only under gate.
        /// </summary>
        public int Waiters;

        public Work(CancellationToken account)
        {
            Stop = CancellationTokenSource.CreateLinkedTokenSource(account);
            Cancellation = Stop.Token;
        }
    }
}
