// Stand-in for the service the desktop client talks to (shared/service.md), which is not part of
// this program: a small in-memory ASP.NET Core host on 127.0.0.1 that serves only the requests of
// the Desktop layer (browser sign-in, state, chat, typing, the realtime hub, play and the game
// catalogue, call feedback, image uploads, the LiveKit grant and the signed update feed).
// Start it alone with `dotnet run --project stubs/server -- --urls "http://127.0.0.1:5080;https://127.0.0.1:5443"`,
// or in-process with ServiceHost.Start. Settings: Games (catalogue file), Updates (folder of
// Rentaro.Voice-<version>-full.nupkg packages), LiveKit:Url, LiveKit:Key, LiveKit:Secret.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Rentaro.Core;

namespace Rentaro.StubServer;

public sealed class ServiceHost : IAsyncDisposable
{
    readonly WebApplication app;
    /// <summary>Plain http origin, e.g. http://127.0.0.1:41234.</summary>
    public string Http { get; }
    /// <summary>https origin served with <see cref="Certificate"/>.</summary>
    public string Https { get; }
    public X509Certificate2 Certificate { get; }
    /// <summary>SubjectPublicKeyInfo PEM of the key that signs the update feed.</summary>
    public string UpdatePublicKey { get; }

    ServiceHost(WebApplication app, X509Certificate2 certificate)
    {
        this.app = app;
        Certificate = certificate;
        var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses;
        Http = addresses.First(a => a.StartsWith("http:", StringComparison.Ordinal));
        Https = addresses.First(a => a.StartsWith("https:", StringComparison.Ordinal));
        UpdatePublicKey = app.Services.GetRequiredService<Service>().UpdatePublicKey;
    }

    /// <summary>Starts the stand-in on 127.0.0.1 with OS-chosen http and https ports. Settings are
    /// command-line style, e.g. "--Games=/tmp/games.json".</summary>
    public static async Task<ServiceHost> Start(params string[] settings)
    {
        var certificate = CreateCertificate();
        var app = Build(["--urls", "http://127.0.0.1:0;https://127.0.0.1:0", .. settings], certificate);
        await app.StartAsync();
        return new ServiceHost(app, certificate);
    }

    public static async Task Main(string[] args)
    {
        var certificate = CreateCertificate();
        var app = Build(args, certificate);
        await app.StartAsync();
        Console.WriteLine("Certificate thumbprint: " + certificate.Thumbprint);
        Console.WriteLine("Update feed key:\n" + app.Services.GetRequiredService<Service>().UpdatePublicKey);
        await app.WaitForShutdownAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }

    static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    static WebApplication Build(string[] args, X509Certificate2 certificate)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<Service>();
        var app = builder.Build();
        var service = app.Services.GetRequiredService<Service>();
        app.UseWebSockets();
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            var realtime = path.StartsWithSegments("/realtime");
            if (realtime || path.StartsWithSegments("/api"))
            {
                // The hub's WebSocket request carries the token in the query, the rest in the header.
                var header = context.Request.Headers.Authorization.ToString();
                var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : realtime ? context.Request.Query["access_token"].ToString() : null;
                if (service.Caller(token) is not { } user) { context.Response.StatusCode = 401; return; }
                context.Items["user"] = user;
                context.Items["token"] = token;
            }
            try { await next(); }
            catch (Refused refused) when (!context.Response.HasStarted)
            {
                if (refused.RetryAfter is { } seconds) context.Response.Headers.RetryAfter = seconds.ToString();
                await Results.Json(new ApiError(refused.Message), statusCode: refused.Status).ExecuteAsync(context);
            }
        });
        Map(app, service);
        app.MapHub<RealtimeHub>("/realtime");
        return app;
    }

    static User Me(HttpContext context) => (User)context.Items["user"]!;

    static void Map(WebApplication app, Service service)
    {
        // Browser sign-in.
        app.MapPost("/auth/steam/login/flows", (HttpContext c, LoginStart start) =>
            service.StartLogin(start, c.Request.Scheme + "://" + c.Request.Host));
        app.MapGet("/auth/steam/login/{id}", (string id) => service.BrowserCode(id) is { } target
            ? Results.Redirect(target) : Results.NotFound("Вход не найден или устарел."));
        app.MapPost("/auth/steam/login/poll", (LoginPoll poll) => service.Poll(poll));
        app.MapPost("/auth/steam/login/cancel", (LoginPoll poll) => { service.CancelLogin(poll); return Results.NoContent(); });
        app.MapPost("/api/logout", (HttpContext c) => { service.Logout((string)c.Items["token"]!); return Results.NoContent(); });

        // State, chat and typing; the long polls answer within 20 seconds.
        app.MapGet("/api/state", async (HttpContext c, long? version, CancellationToken ct) =>
        {
            if (version is { } v and not -1) await service.Until(() => service.Version != v, ct);
            return service.State(Me(c));
        });
        app.MapGet("/api/chats/{id:guid}/messages", async (HttpContext c, Guid id, long? after, long? before, long? around, bool? wait, CancellationToken ct) =>
        {
            if (wait == true && after is { } a) await service.Until(() => service.LastMessageId(id) > a, ct);
            return service.Page(id, after, before, around);
        });
        app.MapPost("/api/chats/{id:guid}/messages", (HttpContext c, Guid id, MessageInput input) => service.Post(Me(c), id, input));
        app.MapPost("/api/chats/{id:guid}/typing", (HttpContext c, Guid id, TypingInput input) => { service.SetTyping(Me(c), id, input.Active); return Results.NoContent(); });
        app.MapGet("/api/chats/{id:guid}/typing", async (HttpContext c, Guid id, long? version, CancellationToken ct) =>
        {
            if (version is { } v and not -1) await service.Until(() => service.TypingVersion != v, ct);
            return service.Typing(Me(c), id);
        });

        // Images: raw bytes with a Content-Length.
        app.MapPost("/api/chats/{id:guid}/images", async (HttpContext c, Guid id) => service.AddChatImage(Me(c), id, await Body(c)));
        app.MapPost("/api/support/{ticket:guid}/images", async (HttpContext c, Guid ticket) => service.AddSupportImage(Me(c), ticket, await Body(c)));
        app.MapPost("/api/profiles/images/{kind}", async (HttpContext c, string kind) =>
        {
            service.SetProfileImage(Me(c), kind, c.Request.ContentType, await Body(c));
            return Results.NoContent();
        });

        // Play and the game catalogue.
        app.MapGet("/api/play", (HttpContext c, int offset, int limit, string? language, string? game, bool? includeFeed, bool? catalogueRef) =>
            service.Play(Me(c), offset, limit, language, game, catalogueRef == true, includeFeed != false));
        app.MapPost("/api/play/heartbeat", (HttpContext c, PlayHeartbeat beat, bool? catalogueRef) =>
            service.Heartbeat(Me(c), beat, catalogueRef == true));
        app.MapGet("/api/games", (HttpContext c) =>
        {
            var (bytes, _) = service.Catalogue();
            var etag = "\"" + Convert.ToHexString(SHA256.HashData(bytes))[..32] + "\"";
            c.Response.Headers.ETag = etag;
            return c.Request.Headers.IfNoneMatch.ToString() == etag ? Results.StatusCode(304) : Results.Bytes(bytes, "application/json");
        });

        // Call feedback and the LiveKit grant.
        app.MapGet("/api/feedback/pending", (HttpContext c) => service.PendingFeedback(Me(c)));
        app.MapPost("/api/feedback/{callId:guid}", (HttpContext c, Guid callId, FeedbackSubmission value) =>
        {
            service.SubmitFeedback(Me(c), callId, value);
            return Results.NoContent();
        });
        app.MapPost("/api/media/livekit", (HttpContext c) => service.LiveKitGrant(Me(c)));

        // The signed update feed; packages answer range requests.
        app.MapGet("/updates/releases.win.json", () => Results.Bytes(service.Feed().Json, "application/json"));
        app.MapGet("/updates/releases.win.json.sig", () => Results.Text(service.Feed().Signature));
        app.MapGet("/updates/{name}", (string name) => service.Package(name) is { } path
            ? Results.File(path, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound());
    }

    static async Task<byte[]> Body(HttpContext context)
    {
        const int limit = 10 * 1024 * 1024;
        if (context.Request.ContentLength is not { } length) throw new Refused(411, "Нужен размер файла.");
        if (length > limit) throw new Refused(413, "Файл больше 10 МБ.");
        var bytes = new byte[length];
        await context.Request.Body.ReadExactlyAsync(bytes, context.RequestAborted);
        return bytes;
    }
}

/// <summary>A request the stand-in refuses: answered as {"error": …} with its status.</summary>
sealed class Refused(int status, string message, int? retryAfter = null) : Exception(message)
{
    public int Status { get; } = status;
    public int? RetryAfter { get; } = retryAfter;
}
