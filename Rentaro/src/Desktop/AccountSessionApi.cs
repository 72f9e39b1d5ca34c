namespace Rentaro.Desktop;

/// <summary>
/// A ClientApi bound to the account that was signed in when it was made. Once the token changes
/// or the given token is cancelled it is no longer current: a call then throws
/// StaleSessionException, a call under way is cancelled, and an answer that arrives after the
/// change is thrown away, so nothing meant for one account reaches another.
/// </summary>
public sealed class AccountSessionApi : IDisposable
{
    private readonly ClientApi api;
    private readonly string? token;
    private readonly CancellationTokenSource cancel;

    public AccountSessionApi(ClientApi api, CancellationToken ct = default)
    {
        this.api = api;
        token = api.Token;
        cancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
        api.TokenChanged += TokenChanged;
    }

    public bool IsCurrent => !cancel.IsCancellationRequested && api.Token == token;

    public void EnsureActive()
    {
        if (!IsCurrent) throw new StaleSessionException();
    }

    public Task<T> Get<T>(string path) => Run(ct => api.Get<T>(path, ct));

    public Task<T> Post<T>(string path, object? body = null) => Run(ct => api.Post<T>(path, body, ct));

    public Task Send(string path, object? body = null, bool delete = false) =>
        Run(async ct => { await api.Send(path, body, delete, ct); return true; });

    public Task<ChatImageView> UploadSupportImage(Guid ticket, byte[] bytes, IProgress<double> progress, CancellationToken ct) =>
        Run(linked => api.UploadSupportImage(ticket, bytes, linked, progress), ct);

    public Task<ChatMessage> SetMessageOrganisation(Guid chat, long message, bool pinned, bool active) =>
        Post<ChatMessage>($"api/chats/{chat}/messages/{message}/{(pinned ? "pin" : "save")}", new { active });

    /// <summary>Pages of up to 50, newest first; before is the previous page's last PinnedAt in Unix milliseconds.</summary>
    public async Task<IReadOnlyList<ChatMessage>> Pinned(Guid chat, long? before) =>
        await Get<ChatMessage[]>($"api/chats/{chat}/pins?limit=50" + (before is null ? "" : "&before=" + before));

    /// <summary>Each entry keeps its chat's title, and its message carries the time it was saved, which the next page's cursor is taken from.</summary>
    public async Task<IReadOnlyList<SavedMessageEntry>> Saved(long? before) =>
        (await Get<SavedMessagePage>("api/messages/saved?limit=50" + (before is null ? "" : "&before=" + before)))
            .Items.Select(item => item with { Message = item.Message with { SavedAt = item.SavedAt } }).ToArray();

    private async Task<T> Run<T>(Func<CancellationToken, Task<T>> call, CancellationToken ct = default)
    {
        EnsureActive();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token, ct);
        try
        {
            var result = await call(linked.Token);
            EnsureActive();
            return result;
        }
        catch (Exception) when (!IsCurrent) { throw new StaleSessionException(); }
    }

    private void TokenChanged()
    {
        if (api.Token != token) try { cancel.Cancel(); } catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        api.TokenChanged -= TokenChanged;
        cancel.Dispose();
    }
}

/// <summary>The account changed or its session ended while a call was made for it.</summary>
public sealed class StaleSessionException() : OperationCanceledException("Сессия аккаунта сменилась.");
