/*
 * Wraps the desktop app's server API: ordinary calls go over one HttpClient that carries the
 * bearer token and device headers, while state, typing and waiting message reads can be served
 * over a SignalR hub once EnableLiveKit has been called and the hub is connected. When the hub is
 * unavailable or a hub call fails, the same path is requested over HTTP instead. Hub notifications
 * write into single-slot channels, and the read methods wait on those channels before querying, so
 * a notification that arrives before a wait still releases it. The game catalogue is cached by
 * version and ETag behind its own semaphore. Changing the token drops the hub and wakes every
 * waiter.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Channels;
using Rentaro.Core;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;

namespace Rentaro.Desktop;

public sealed class ClientApi : IDisposable
{
    private readonly HttpClient http;
    /// <summary>
    /// Serializes building and starting the hub in Connected, so only one StartAsync runs at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim connectionGate = new(1, 1);
    /// <summary>
    /// Index 0 is woken by StateChanged, 1 by StateChanged for message reads, 2 by TypingChanged
    /// and 3 by PlayChanged. With capacity 1 and DropOldest, many notifications collapse into one
    /// pending wake, and each read consumes it.
    /// </summary>
    private readonly Channel<bool>[] signals = Enumerable.Range(0, 4).Select(_ => Channel.CreateBounded<bool>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest })).ToArray();
    /// <summary>
    /// Serializes ReadCatalogue so that gameCatalogue and catalogueEtag are read and replaced
    /// together.
    /// </summary>
    private readonly SemaphoreSlim catalogueGate = new(1, 1);
    private HubConnection? realtime;
    private bool useRealtime;
    /// <summary>
    /// Until this time Connected returns false without trying. It is set 15 s ahead after a failed
    /// start and 5 s ahead after a failed hub read in Get.
    /// </summary>
    private DateTimeOffset retryAt;
    /// <summary>
    /// The chat of the last hub message read. A later read waits for a signal only if it is for
    /// this same chat.
    /// </summary>
    private Guid? messageChat;
    private Guid? typingChat;
    /// <summary>
    /// True when the last hub message page held exactly 100 messages, so the next read fetches
    /// again without waiting.
    /// </summary>
    private bool moreMessages;
    /// <summary>
    /// Null means unknown. Otherwise it holds the value last accepted by SetPlayFeed, so the call
    /// is repeated only when the wanted value changes.
    /// </summary>
    private bool? playFeedSubscribed;
    private bool playFeedUnsupported;
    private GameCatalogue? gameCatalogue;
    private string? catalogueEtag;
    public string Origin { get; }
    public string? Token { get; private set; }
    public event Action? TokenChanged;

    public ClientApi(string? token = null, HttpMessageHandler? handler = null, string? testOrigin = null)
    {
        http = handler == null ? new HttpClient() : new HttpClient(handler);
        http.Timeout = TimeSpan.FromSeconds(30);
        // A malformed testOrigin makes the Uri constructor throw before the loopback check runs.
        if (testOrigin != null && !new Uri(testOrigin).IsLoopback) throw new ArgumentException("Test origin must be loopback");
        Origin = (testOrigin ?? AppConfiguration.ApiOrigin).TrimEnd('/');
        http.BaseAddress = new Uri(Origin + "/");
        SetToken(token);
        http.DefaultRequestHeaders.TryAddWithoutValidation("X-Rentaro-Device", "Windows");
        // ToString(3) sends major.minor.build; if the assembly has no version, null is passed.
        http.DefaultRequestHeaders.TryAddWithoutValidation("X-Rentaro-Version", typeof(ClientApi).Assembly.GetName().Version?.ToString(3));
    }

    /// <summary>
    /// Until this is called, useRealtime is false and every read goes over HTTP.
    /// </summary>
    public void EnableLiveKit()
    {
        useRealtime = true;
        http.DefaultRequestHeaders.TryAddWithoutValidation("X-Rentaro-Voice", "livekit-v1");
    }

    public System.Threading.Tasks.Task<CallFeedbackPrompt[]> GetPendingFeedback(CancellationToken ct = default)
        => Get<CallFeedbackPrompt[]>("api/feedback/pending", ct);

    public System.Threading.Tasks.Task SubmitFeedback(Guid callId, FeedbackSubmission value, CancellationToken ct = default)
        => Send("api/feedback/" + callId, value, ct: ct);

    public async System.Threading.Tasks.Task<PlaySnapshot> GetPlay(int offset = 0, int limit = 5, CancellationToken ct = default, string? language = null, string? game = null, bool includeFeed = true)
    {
        // Offset is clamped to 0..1000 and limit to 1..1005, e.g. offset -3 becomes 0 and limit 0
        // becomes 1.
        var snapshot = await Get<PlaySnapshot>("api/play?offset=" +
            Math.Clamp(offset, 0, 1_000) + "&limit=" + Math.Clamp(limit, 1, 1_005) +
            (string.IsNullOrEmpty(language) ? "" : "&language=" + Uri.EscapeDataString(language)) +
            (string.IsNullOrEmpty(game) ? "" : "&game=" + Uri.EscapeDataString(game)) +
            (includeFeed ? "" : "&includeFeed=false") + "&catalogueRef=true&directJoinOnly=true", ct);
        return await ResolvePlayCatalogue(snapshot, ct);
    }

    public async System.Threading.Tasks.Task<PlaySnapshot> Heartbeat(PlayHeartbeat heartbeat, CancellationToken ct)
    {
        var snapshot = await Post<PlaySnapshot>("api/play/heartbeat?catalogueRef=true&directJoinOnly=true", heartbeat, ct);
        return await ResolvePlayCatalogue(snapshot, ct);
    }

    private async System.Threading.Tasks.Task<PlaySnapshot> ResolvePlayCatalogue(PlaySnapshot snapshot, CancellationToken ct)
    {
        // A snapshot without a CatalogueVersion is returned as is. Otherwise its Games are filled
        // from the catalogue.
        if (snapshot.CatalogueVersion is not { } version) return snapshot;
        var catalogue = await ReadCatalogue(version, ct);
        // The version is taken from the catalogue actually returned, which differs from the
        // snapshot's version when a refetch brought back a newer one.
        return snapshot with { Games = catalogue.Games, CatalogueVersion = catalogue.Version };
    }

    /// <summary>
    /// A null version never matches the cache, so this always sends a request, though a conditional
    /// one when an ETag is stored.
    /// </summary>
    public System.Threading.Tasks.Task<GameCatalogue> GetGameCatalogue(CancellationToken ct = default)
        => ReadCatalogue(null, ct);

    private async System.Threading.Tasks.Task<GameCatalogue> ReadCatalogue(string? knownVersion, CancellationToken ct)
    {
        await catalogueGate.WaitAsync(ct);
        try
        {
            // The cached catalogue is reused without a request only when the caller names a
            // version and it equals the cached one.
            if (knownVersion != null && gameCatalogue?.Version == knownVersion) return gameCatalogue;
            return await FetchCatalogue(ct);
        }
        finally { catalogueGate.Release(); }
    }

    private async System.Threading.Tasks.Task<GameCatalogue> FetchCatalogue(CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/games");
        if (catalogueEtag != null) request.Headers.TryAddWithoutValidation("If-None-Match", catalogueEtag);
        using var response = await http.SendAsync(request, ct);
        // A 304 without a cached catalogue falls through to EnsureSuccessStatusCode, which throws
        // because 304 is outside 2xx.
        if (response.StatusCode == HttpStatusCode.NotModified && gameCatalogue != null) return gameCatalogue;
        response.EnsureSuccessStatusCode();
        var value = await response.Content.ReadFromJsonAsync<GameCatalogue>(ct)
            ?? throw new InvalidOperationException("Пустой каталог игр.");
        // A catalogue with null Games, more than 200 games or an empty version is rejected, and
        // the previous cache and ETag stay in place.
        if (value.Games == null || value.Games.Length > 200 || string.IsNullOrEmpty(value.Version))
            throw new InvalidOperationException("Неверный каталог игр.");
        gameCatalogue = value;
        // A response without an ETag clears the stored one, so the next fetch is unconditional.
        catalogueEtag = response.Headers.ETag?.ToString();
        return value;
    }

    /// <summary>
    /// Drops the hub instead of reusing it, resets the feed and chat tracking, and wakes all
    /// channels so pending waits return and re-query with the new token. TokenChanged fires only
    /// when the value actually changed. The old connection's DisposeAsync is not awaited.
    /// </summary>
    public void SetToken(string? token)
    {
        var old = Token;
        Token = token;
        http.DefaultRequestHeaders.Authorization = token == null ? null : new AuthenticationHeaderValue("Bearer", token);
        var connection = realtime;
        realtime = null;
        playFeedSubscribed = null;
        playFeedUnsupported = false;
        if (connection != null) _ = connection.DisposeAsync();
        messageChat = null;
        typingChat = null;
        WakeAll();
        if (old != token) TokenChanged?.Invoke();
    }

    private void WakeAll()
    {
        foreach (var channel in signals) channel.Writer.TryWrite(true);
    }

    /// <summary>
    /// Returns true only for a connected hub. The first check runs without the lock as a fast path,
    /// and the same checks are repeated under connectionGate because another caller may have
    /// connected or failed meanwhile.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> Connected(CancellationToken ct)
    {
        if (!useRealtime || Token == null || DateTimeOffset.UtcNow < retryAt)
            return false;
        var active = realtime;
        if (active?.State == HubConnectionState.Connected)
            return true;
        await connectionGate.WaitAsync(ct);
        try
        {
            if (DateTimeOffset.UtcNow < retryAt)
                return false;
            active = realtime;
            if (active?.State == HubConnectionState.Connected)
                return true;
            if (realtime == null)
            {
                realtime = new HubConnectionBuilder().WithUrl(Origin + "/realtime", o =>
                {
                    // The token is read each time the hub connects or reconnects, not captured
                    // once.
                    o.AccessTokenProvider = () => Task.FromResult(Token);
                }).WithAutomaticReconnect().Build();
                realtime.On("StateChanged", () =>
                {
                    signals[0].Writer.TryWrite(true);
                    signals[1].Writer.TryWrite(true);
                });
                realtime.On("TypingChanged", () => signals[2].Writer.TryWrite(true));
                realtime.On("PlayChanged", () => signals[3].Writer.TryWrite(true));
                // After an automatic reconnect the server-side feed choice is treated as lost, so
                // the next WaitForPlayChange sends SetPlayFeed again.
                realtime.Reconnected += _ =>
                {
                    playFeedSubscribed = null;
                    playFeedUnsupported = false;
                    WakeAll();
                    return Task.CompletedTask;
                };
                realtime.Closed += _ =>
                {
                    WakeAll();
                    return Task.CompletedTask;
                };
            }
            active = realtime;
            // A hub that is Connecting or Reconnecting is left alone, and the caller uses HTTP for
            // this call.
            if (active.State != HubConnectionState.Disconnected)
                return false;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(4));
            // The start is cut off after 4 s. That timeout counts as a failure in the catch below,
            // while cancellation by the caller propagates.
            await active.StartAsync(timeout.Token);
            // Waking every channel makes waiters query at once, since notifications sent before
            // the connection existed were not received.
            WakeAll();
            return true;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            retryAt = DateTimeOffset.UtcNow.AddSeconds(15);
            return false;
        }
        finally { connectionGate.Release(); }
    }

    /// <summary>
    /// With wait false it returns immediately. Otherwise it waits up to 20 s for a signal, and that
    /// timeout is swallowed so the caller queries anyway. Only the caller's own cancellation
    /// throws.
    /// </summary>
    private async System.Threading.Tasks.Task WaitSignal(int index, bool wait, CancellationToken ct)
    {
        if (!wait) return;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        try { await signals[index].Reader.ReadAsync(timeout.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// A call that runs past 8 s becomes a TimeoutException, while cancellation by the caller stays
    /// an OperationCanceledException. A null result is rejected by ValidateResponse.
    /// </summary>
    private static async Task<T> InvokeWithDeadline<T>(HubConnection hub, string method, object?[] arguments, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        try { return ValidateResponse(await hub.InvokeCoreAsync<T>(method, arguments, deadline.Token)); }
        catch (OperationCanceledException exception) when (!ct.IsCancellationRequested && deadline.IsCancellationRequested)
        { throw new TimeoutException("Сервер не ответил вовремя.", exception); }
    }

    /// <summary>
    /// Releases a pending WaitForPlayChange, or the next one if nothing is waiting.
    /// </summary>
    public void WakePlay() => signals[3].Writer.TryWrite(true);

    public async System.Threading.Tasks.Task WaitForPlayChange(TimeSpan delay, CancellationToken ct = default, bool includeFeed = true)
    {
        // A zero or negative delay returns at once. Without a hub the method just sleeps for the
        // full delay.
        if (delay <= TimeSpan.Zero) return;
        if (!await Connected(ct)) { await Task.Delay(delay, ct); return; }
        if (!playFeedUnsupported && playFeedSubscribed != includeFeed && realtime is { } connection)
        {
            try
            {
                using var subscribeTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                subscribeTimeout.CancelAfter(TimeSpan.FromSeconds(8));
                await connection.InvokeAsync("SetPlayFeed", includeFeed, subscribeTimeout.Token);
                playFeedSubscribed = includeFeed;
            }
            catch (HubException exception)
            {
                // Only an unknown-method reply stops further SetPlayFeed attempts. Any other hub
                // error leaves the flag false, so the next wait tries again.
                playFeedUnsupported = exception.Message.Contains("Unknown hub method", StringComparison.OrdinalIgnoreCase)
                    || exception.Message.Contains("Method does not exist", StringComparison.OrdinalIgnoreCase);
                playFeedSubscribed = null;
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                playFeedSubscribed = null;
            }
        }
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(delay);
        // Returns on a PlayChanged signal or when the delay elapses, whichever comes first.
        try { await signals[3].Reader.ReadAsync(timeout.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
        }
    }

    public async System.Threading.Tasks.Task<T> Get<T>(string path, CancellationToken ct = default)
    {
        // Only three path shapes use the hub: state reads, message reads with wait=true and typing
        // reads. All other paths, or any hub failure, go over HTTP.
        var state = path.StartsWith("api/state?", StringComparison.Ordinal);
        var messages = path.Contains("/messages?", StringComparison.Ordinal) && path.Contains("wait=true", StringComparison.Ordinal);
        var typing = path.Contains("/typing?", StringComparison.Ordinal);
        if ((state || messages || typing) && await Connected(ct))
        {
            var hub = realtime!;
            try
            {
                if (state)
                {
                    // A path ending in "=-1" is read without waiting for a signal.
                    await WaitSignal(0, !path.EndsWith("=-1", StringComparison.Ordinal), ct);
                    return await InvokeWithDeadline<T>(hub, "State", Array.Empty<object?>(), ct);
                }
                // For a path like "api/chats/{id}/messages?after=42&wait=true", the third segment
                // is the chat id. A malformed id throws and is caught below.
                var chat = Guid.Parse(path.Split('/')[2]);
                if (typing)
                {
                    // Typing waits only when polling the same chat as last time. The first read
                    // for a new chat is immediate.
                    await WaitSignal(2, typingChat == chat && !path.EndsWith("=-1", StringComparison.Ordinal), ct);
                    typingChat = chat;
                    return await InvokeWithDeadline<T>(hub, "Typing", new object?[] { chat }, ct);
                }
                await WaitSignal(1, messageChat == chat && !moreMessages, ct);
                messageChat = chat;
                // Exactly one "after=" parameter must exist, and [6..] drops its prefix, e.g.
                // "after=42" gives 42. A missing or repeated parameter makes Single throw, and the
                // read falls back to HTTP.
                var after = long.Parse(path.Split('?')[1].Split('&').Single(p => p.StartsWith("after=", StringComparison.Ordinal))[6..]);
                var result = await InvokeWithDeadline<T>(hub, "Messages", new object?[] { chat, after }, ct);
                // A full page of 100 means more messages may follow, so the next read skips the
                // wait.
                moreMessages = result is ChatPage page && page.Messages.Length == 100;
                return result;
            }
            catch (HubException) when (!ct.IsCancellationRequested)
            {
                // A failed hub read, including a timeout or parse error, pauses hub use for 5 s
                // and then falls through to the same path over HTTP.
                retryAt = DateTimeOffset.UtcNow.AddSeconds(5);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                retryAt = DateTimeOffset.UtcNow.AddSeconds(5);
            }
        }
        using var r = await http.GetAsync(path, ct);
        await Check(r, ct);
        return await ReadResponse<T>(r, ct);
    }

    public async System.Threading.Tasks.Task<T> Post<T>(string path, object? body = null, CancellationToken ct = default)
    {
        // A null body is sent as an empty JSON object.
        using var r = await http.PostAsJsonAsync(path, body ?? new { }, ct);
        await Check(r, ct);
        return await ReadResponse<T>(r, ct);
    }

    public async System.Threading.Tasks.Task Send(string path, object? body = null, bool delete = false, CancellationToken ct = default)
    {
        // For DELETE the body is ignored.
        using var r = delete ? await http.DeleteAsync(path, ct) : await http.PostAsJsonAsync(path, body ?? new { }, ct);
        await Check(r, ct);
    }

    public async System.Threading.Tasks.Task RevokeLoginToken(string token, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/logout");
        // The per-request header overrides the default Authorization, so any token can be revoked
        // without changing Token.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await http.SendAsync(request, ct);
        await Check(response, ct);
    }

    public async System.Threading.Tasks.Task UploadProfileImage(string kind, byte[] bytes, CancellationToken ct = default)
    {
        if (kind != "avatar" && kind != "banner") throw new ArgumentException("kind");
        var gif = GifAvatar.IsGif(bytes);
        // Only avatars may be GIFs. Any other bytes are labelled image/jpeg without further
        // checks.
        if (gif && kind != "avatar") throw new InvalidOperationException("GIF поддерживается только для аватара.");
        using var body = new ByteArrayContent(bytes);
        body.Headers.ContentType = new MediaTypeHeaderValue(gif ? "image/gif" : "image/jpeg");
        using var response = await http.PostAsync("api/profiles/images/" + kind, body, ct);
        await Check(response, ct);
    }

    public async System.Threading.Tasks.Task<ChatImageView> UploadChatImage(Guid chat, byte[] bytes, CancellationToken ct = default, IProgress<double>? progress = null)
    {
        using var body = new ImageUploadContent(bytes, progress);
        body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var response = await http.PostAsync($"api/chats/{chat}/images", body, ct);
        await Check(response, ct);
        return await ReadResponse<ChatImageView>(response, ct);
    }

    public async System.Threading.Tasks.Task<ChatImageView> UploadSupportImage(Guid ticket, byte[] bytes, CancellationToken ct = default, IProgress<double>? progress = null)
    {
        using var body = new ImageUploadContent(bytes, progress);
        body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var response = await http.PostAsync($"api/support/{ticket}/images", body, ct);
        await Check(response, ct);
        return await ReadResponse<ChatImageView>(response, ct);
    }

    /// <summary>
    /// Malformed JSON becomes ApiProtocolException, and a null body is rejected by
    /// ValidateResponse.
    /// </summary>
    private static async Task<T> ReadResponse<T>(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return ValidateResponse(await response.Content.ReadFromJsonAsync<T>(ct));
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new ApiProtocolException("Сервер вернул некорректный ответ. Повторите попытку позже.", exception);
        }
    }

    private static T ValidateResponse<T>(T? value)
    {
        if (value == null)
        {
            throw new ApiProtocolException("Сервер вернул пустой ответ. Повторите попытку позже.", null);
        }

        // A call grant must have an absolute ws, wss, http or https URL and a non-blank token.
        if (value is LiveKitGrant grant &&
            (!Uri.TryCreate(grant.Url, UriKind.Absolute, out var endpoint) ||
             endpoint.Scheme is not ("ws" or "wss" or "http" or "https") ||
             string.IsNullOrWhiteSpace(grant.Token)))
        {
            throw new ApiProtocolException("Сервер вернул некорректные данные для подключения к звонку.", null);
        }

        return value;
    }

    private static async Task Check(HttpResponseMessage r, CancellationToken ct)
    {
        if (r.IsSuccessStatusCode) return;
        // A 401 throws before the body is read, so the server's error text is not used.
        if (r.StatusCode == HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException("Сессия истекла. Войдите снова.");
        ApiError? error = null;
        try
        { error = await r.Content.ReadFromJsonAsync<ApiError>(ct); }
        catch (System.Text.Json.JsonException)
        {
        }
        // Retry-After is read as a delta or as a date minus now, then clamped to 0..120 s, e.g. a
        // date 200 s ahead gives 120 s and a past date gives 0.
        var delay = r.Headers.RetryAfter?.Delta ?? (r.Headers.RetryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : null);
        if (delay != null) delay = TimeSpan.FromSeconds(Math.Clamp(delay.Value.TotalSeconds, 0, 120));
        throw new ServiceException(error?.Error ?? "Не удалось выполнить действие. Попробуйте ещё раз.", r.StatusCode, delay);
    }

    public void Dispose()
    {
        var connection = realtime;
        realtime = null;
        // The hub's DisposeAsync is started but not awaited before the HttpClient is disposed.
        if (connection != null) _ = connection.DisposeAsync();
        http.Dispose();
    }
}
