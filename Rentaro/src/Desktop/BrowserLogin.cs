/*
 * Signs the desktop client in through the system browser. A random secret is kept locally and only
 * its SHA-256 hex hash is sent when the flow is created. A loopback listener waits for the browser
 * to deliver a one-time code, and the client then polls the server with the flow id, secret and
 * code until a token arrives. If the token is never handed over, the finally block revokes any
 * issued token and cancels the flow.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Rentaro.Core;
using System.Text;

namespace Rentaro.Desktop;

public static class BrowserLogin
{
    public static async Task SignIn(ClientApi api, Action<string> openBrowser, Action<string> adoptToken, CancellationToken ct)
    {
        // 32 random bytes give a 64-character hex secret; the secret itself is sent only in the
        // poll and cancel calls.
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var challenge = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
        LoginFlow? flow = null;
        string? issuedToken = null;
        var adopted = false;
        using var browserReturn = new BrowserReturnListener();
        try
        {
            ct.ThrowIfCancellationRequested();
            flow = await api.Post<LoginFlow>("auth/steam/login/flows", new LoginStart(challenge, browserReturn.ReturnUrl), ct);
            ct.ThrowIfCancellationRequested();
            // The login URL is checked before the browser sees it, so a malformed server answer
            // never opens a page.
            if (!ValidUrl(api.Origin, flow)) throw new InvalidOperationException("Сервер вернул неверный адрес входа.");
            openBrowser(flow.Url);
            // Blocks until a request passes every ReadCode rule or ct is cancelled.
            var browserCode = await browserReturn.Receive(ct);
            while (true)
            {
                var r = await api.Post<LoginResult>("auth/steam/login/poll", new LoginPoll(flow.Id, secret, browserCode), ct);
                // The token is recorded before the cancellation check, so a token issued just
                // before cancellation is still revoked in finally.
                issuedToken = r.Token;
                ct.ThrowIfCancellationRequested();
                if (!r.Pending) break;
                // A pending reply that already carries a token breaks the protocol; because it was
                // recorded above, finally revokes it.
                if (issuedToken is not null) throw new InvalidOperationException("Некорректный ответ сервера входа.");
                await Task.Delay(2000, ct);
            }
            if (string.IsNullOrWhiteSpace(issuedToken)) throw new InvalidOperationException("Не удалось завершить вход. Попробуйте ещё раз.");
            adoptToken(issuedToken);
            adopted = true;
        }
        finally
        {
            browserReturn.Dispose();
            // If the flow was never created, flow is null and there is nothing to cancel; after
            // adoptToken succeeds, the token belongs to the caller.
            if (!adopted && flow is not null)
            {
                // A separate 5-second source is used because ct may already be cancelled at this
                // point.
                using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // Failures here are swallowed so they cannot replace the exception that brought
                // control to finally.
                if (issuedToken is not null) try { await api.RevokeLoginToken(issuedToken, cleanup.Token); } catch (Exception) { }
                try { await api.Send("auth/steam/login/cancel", new LoginPoll(flow.Id, secret, null), false, cleanup.Token); } catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// The flow id must be 1–160 characters, and the URL must be absolute HTTPS with no user info,
    /// query or fragment. Its origin must pass IsSteamOrigin, and its path must equal the prefix
    /// plus the escaped id; for id "abc" the path must be exactly "/auth/steam/login/abc".
    /// </summary>
    static bool ValidUrl(string origin, LoginFlow flow) => !string.IsNullOrEmpty(flow.Id) && flow.Id.Length <= 160 && Uri.TryCreate(flow.Url, UriKind.Absolute, out var url)
        && url.Scheme == Uri.UriSchemeHttps && url.UserInfo.Length == 0 && url.Query.Length == 0 && url.Fragment.Length == 0
        && AppConfiguration.IsSteamOrigin(origin, url) && url.AbsolutePath == "/auth/steam/login/" + Uri.EscapeDataString(flow.Id);
}

sealed class BrowserReturnListener : IDisposable
{
    readonly TcpListener listener;
    readonly string host;
    readonly string path;

    public string ReturnUrl { get; }
    public BrowserReturnListener()
    {
        // Port 0 lets the OS choose a free port, and binding to loopback keeps the listener off
        // other interfaces.
        listener = new(IPAddress.Loopback, 0) { ExclusiveAddressUse = true };
        listener.Start(4);
        host = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        // The 64-hex random segment makes the return path unguessable to other local processes.
        path = "/rentaro/steam/" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        ReturnUrl = "http://" + host + path;
    }

    /// <summary>
    /// Connections are served one at a time, each with a 3-second deadline; a rejected request gets
    /// a 404 and the loop waits for the next one.
    /// </summary>
    public async Task<string> Receive(CancellationToken ct)
    {
        while (true)
        {
            string? code;
            using var client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromSeconds(3));
            var stream = client.GetStream();
            code = null;
            try
            {
                var buffer = new byte[4096];
                var length = 0;
                var request = "";
                // Reading stops at the blank line ending the headers, at end of stream or when the
                // 4096-byte buffer is full.
                while (length < buffer.Length)
                {
                    var read = await stream.ReadAsync(buffer.AsMemory(length), deadline.Token).ConfigureAwait(false);
                    if (read == 0) break;
                    length += read;
                    request = Encoding.ASCII.GetString(buffer, 0, length);
                    if (request.Contains("\r\n\r\n", StringComparison.Ordinal)) break;
                }
                code = ReadCode(request);
                var body = code is null ? "Not found." : "<!doctype html><html lang=\"ru\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\"><title>Dranodex</title><h1>Подтверждение получено</h1><p>Вернитесь в Dranodex, чтобы завершить вход. Эту вкладку можно закрыть.</p></html>";
                var payload = Encoding.UTF8.GetBytes(body);
                var headers = Encoding.ASCII.GetBytes("HTTP/1.1 " + (code is null ? "404 Not Found" : "200 OK") +
                    "\r\nContent-Type: " + (code is null ? "text/plain" : "text/html") + "; charset=utf-8\r\nContent-Length: " + payload.Length +
                    "\r\nCache-Control: no-store\r\nPragma: no-cache\r\nReferrer-Policy: no-referrer\r\nContent-Security-Policy: default-src 'none'; frame-ancestors 'none'; base-uri 'none'; form-action 'none'\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(headers, deadline.Token).ConfigureAwait(false);
                await stream.WriteAsync(payload, deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            catch (IOException) when (!ct.IsCancellationRequested) { }
            catch (SocketException) when (!ct.IsCancellationRequested) { }
            // Timeouts and socket errors on one connection are ignored; only the caller's token
            // ends the loop.
            ct.ThrowIfCancellationRequested();
            if (code is not null) return code;
        }
    }

    /// <summary>
    /// Accepts exactly "GET &lt;path&gt;?code=&lt;64 hex&gt; HTTP/1.1" with complete headers, one
    /// Host header equal to the listener's address, and no request body.
    /// </summary>
    string? ReadCode(string request)
    {
        var headerEnd = request.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (headerEnd < 0) return null;
        var lines = request[..headerEnd].Split("\r\n");
        var requestLine = lines[0].Split(' ');
        if (requestLine.Length != 3 || requestLine[0] != "GET" || requestLine[2] != "HTTP/1.1") return null;
        var prefix = path + "?code=";
        if (!requestLine[1].StartsWith(prefix, StringComparison.Ordinal)) return null;
        var value = requestLine[1][prefix.Length..];
        // Any extra query parameter changes the length and is rejected.
        if (value.Length != 64) return null;
        foreach (var c in value) if (!Uri.IsHexDigit(c)) return null;
        var hosts = 0;
        for (var i = 1; i < lines.Length; i++)
        {
            var separator = lines[i].IndexOf(':');
            // A header line with no colon, or with a colon first, rejects the whole request.
            if (separator < 1) return null;
            var name = lines[i][..separator];
            var headerValue = lines[i][(separator + 1)..].Trim();
            if (name.Equals("Host", StringComparison.OrdinalIgnoreCase))
            {
                hosts++;
                if (headerValue != host) return null;
            }
            if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)) return null;
            if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) && headerValue != "0") return null;
        }
        // Zero or duplicate Host headers are both rejected.
        return hosts == 1 ? value : null;
    }
    public void Dispose() => listener.Stop();
}
