/*
 * Runs the client's HTTP, sign-in, real-time, media, catalogue and update paths end to end against
 * a ServiceHost started in-process by the StandIn fixture. One fixture serves all tests in
 * ServiceTests, so a test that changes its catalogue or update folder changes them for the tests
 * after it; the updater test removes its package again. Every client goes through Trusting, which
 * accepts only the server's certificate and logs each path with its status. Most tests first sign
 * in through BrowserLogin, with a plain HttpClient playing the browser.
 */
using System.Buffers.Text;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Rentaro.Core;
using Rentaro.Desktop;
using Rentaro.LiveKit;
using Rentaro.StubServer;
using Rentaro.Stubs;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;
using Xunit;

namespace Rentaro.Tests;

/// <summary>The stand-in service, hosted in-process, with its own catalogue file and update folder.</summary>
public sealed class StandIn : IAsyncLifetime
{
    /// <summary>
    /// Each fixture gets a fresh temporary folder, and DisposeAsync deletes it along with
    /// everything in it.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("rentaro-service").FullName;
    public string Games => Path.Combine(Folder, "games.json");
    public string Updates => Path.Combine(Folder, "updates");
    public ServiceHost Server { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Updates);
        // The catalogue file is written before the server is started with its path, so it exists
        // from the first request on.
        WriteGames("v1", 2);
        Server = await ServiceHost.Start("--Games=" + Games, "--Updates=" + Updates);
    }

    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        Directory.Delete(Folder, true);
    }

    /// <summary>
    /// Rewrites the catalogue with the given number of generated games. Tests call it to change
    /// what the running server serves next.
    /// </summary>
    public void WriteGames(string version, int count) => File.WriteAllText(Games, JsonSerializer.Serialize(new GameCatalogue(version,
        Enumerable.Range(0, count).Select(i => new PlayGame("game" + i, "Game " + i, ["casual"], 4, ["pc"])).ToArray()), JsonSerializerOptions.Web));
}

public sealed class ServiceTests(StandIn standIn) : IClassFixture<StandIn>
{
    readonly ServiceHost server = standIn.Server;

    /// <summary>Trusts the stand-in's certificate, follows no redirect and records each answer.</summary>
    sealed class Trusting(ServiceHost server) : DelegatingHandler(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        ServerCertificateCustomValidationCallback = (_, certificate, _, _) => certificate?.Thumbprint == server.Certificate.Thumbprint,
    })
    {
        // Each entry reads as the path with its query, a space and the status, for example
        // /api/games 304. The lock guards adds from concurrent requests.
        public List<string> Seen { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = await base.SendAsync(request, ct);
            lock (Seen) Seen.Add(request.RequestUri!.PathAndQuery + " " + (int)response.StatusCode);
            return response;
        }
    }

    sealed class Reports : IProgress<double>
    {
        public List<double> Values { get; } = [];
        public void Report(double value) => Values.Add(value);
    }

    /// <summary>Plays the browser: loads the sign-in page and follows its redirect back to the app.</summary>
    async Task Browse(string url, bool wrongCodeFirst)
    {
        // Redirects are not followed, so the sign-in page's answer exposes its Location, which is
        // the callback address.
        using var browser = new HttpClient(new Trusting(server));
        var back = (await browser.GetAsync(url)).Headers.Location!;
        if (wrongCodeFirst)
            Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync(back.GetLeftPart(UriPartial.Path) + "?code=not-a-code")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync(back)).StatusCode);
    }

    async Task<string> SignIn(ClientApi? api = null, bool wrongCodeFirst = false)
    {
        // With no client passed, a tokenless one is created over HTTPS and disposed at the end. A
        // client that is passed in stays open.
        using var own = api == null ? new ClientApi(null, new Trusting(server), server.Https) : null;
        var client = api ?? own!;
        Task? browsing = null;
        // As the program does, the adopted token is set on the same ClientApi.
        await BrowserLogin.SignIn(client, url => browsing = Browse(url, wrongCodeFirst), client.SetToken, CancellationToken.None);
        await browsing!;
        return client.Token!;
    }

    /// <summary>
    /// Signs in over HTTPS, then opens a second ClientApi with that token over the plain HTTP
    /// address.
    /// </summary>
    async Task<ClientApi> SignedIn(Trusting? handler = null) => new(await SignIn(), handler ?? new Trusting(server), server.Http);

    static async Task<Guid> Chat(ClientApi api) => (await api.Get<StateView>("api/state?version=-1")).Chats![0].Id;

    [Fact]
    public async Task SignInCompletesAfterAWrongCodeAndSignOutRevokesTheToken()
    {
        using var api = new ClientApi(null, new Trusting(server), server.Https);
        await SignIn(api, wrongCodeFirst: true);
        Assert.StartsWith("player", (await api.Get<StateView>("api/state?version=-1")).Me.Username);
        await api.RevokeLoginToken(api.Token!);
        // Once the token is revoked, the server refuses it and ClientApi raises
        // UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => api.Get<StateView>("api/state?version=-1"));
    }

    [Fact]
    public async Task CancelledSignInRevokesTheIssuedToken()
    {
        using var api = new ClientApi(null, new Trusting(server), server.Https);
        using var cancel = new CancellationTokenSource();
        Task? browsing = null;
        string? issued = null;
        // As the program's adoptToken does, a token arriving for a cancelled attempt is refused.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => BrowserLogin.SignIn(api, url => browsing = Browse(url, false), token =>
        {
            // The adopt callback records the token, cancels and throws, so SignIn ends in
            // cancellation after a token was already issued.
            issued = token;
            cancel.Cancel();
            cancel.Token.ThrowIfCancellationRequested();
        }, cancel.Token));
        await browsing!;
        // A separate client presenting the issued token is refused, which shows that SignIn
        // revoked it on cancellation.
        using var revoked = new ClientApi(issued, new Trusting(server), server.Http);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => revoked.Get<StateView>("api/state?version=-1"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task PostedMessageComesBackAndWakesAWait(bool realtime)
    {
        var handler = new Trusting(server);
        using var api = await SignedIn(handler);
        // With LiveKit enabled, waits go over the real-time hub instead of long-polling GETs, as
        // the last assertion checks.
        if (realtime) api.EnableLiveKit();
        var chat = await Chat(api);
        // The last message id before posting; both the wait and the final read ask only for
        // messages after it.
        var after = (await api.Get<ChatPage>($"api/chats/{chat}/messages")).Chat.LastMessageId;
        var waiting = Next();
        // Gives the waiting request half a second to reach the server before the post.
        await Task.Delay(500);
        var input = new MessageInput(Guid.NewGuid(), "привет");
        var posted = await api.Post<ChatMessage>($"api/chats/{chat}/messages", input);
        Assert.Equal(posted.Id, (await waiting.WaitAsync(TimeSpan.FromSeconds(5))).Id);
        // Exactly one message follows the earlier last id, and it is the posted one.
        Assert.Equal([posted.Id], (await api.Get<ChatPage>($"api/chats/{chat}/messages?after={after}")).Messages.Select(m => m.Id));
        // Over the hub no waiting GET goes through the HTTP handler.
        Assert.Equal(realtime, !handler.Seen.Any(s => s.Contains("wait=true")));

        async Task<ChatMessage> Next()
        {
            // A wait can return no messages, so the loop asks again until a page holds at least
            // one, then returns the first.
            while (true)
                if ((await api.Get<ChatPage>($"api/chats/{chat}/messages?after={after}&wait=true")).Messages is [var first, ..]) return first;
        }
    }

    // 20 ms of mono audio whose halves are equal, so any two 10 ms captures in a row make the same frame.
    static readonly short[] Speech = Enumerable.Range(0, 960).Select(i => (short)(i % 480 * 13 - 3000)).ToArray();

    static async Task<byte[]> Hear(AudioRoom speaker, AudioRoom listener, string identity)
    {
        // RunContinuationsAsynchronously keeps the awaiting test from running inside the
        // listener's Audio event.
        var heard = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        listener.Audio += (who, data) => { if (who == identity) heard.TrySetResult(data); };
        // The listener subscribes on its own event loop, so the speaker talks until a frame arrives.
        for (var i = 0; i < 200 && !heard.Task.IsCompleted; i++)
        {
            // Up to 200 frames 20 ms apart, about four seconds of talk, followed by at most five
            // seconds of waiting.
            await speaker.Send(Speech);
            await Task.Delay(20);
        }
        return await heard.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task CallMembersJoinTheLiveKitRoomTheirGrantNamesAndHearEachOther()
    {
        using var alice = await SignedIn();
        using var bob = await SignedIn();
        // As a LiveKit call starts (MainWindow.Lifecycle): the grant's URL and token open the room.
        async Task<(AudioRoom Room, string Identity, LiveKitGrant Grant)> Join(ClientApi api)
        {
            // The grant carries the room URL and access token. The state's Me id is the identity
            // the other side sees on Audio events.
            var grant = await api.Post<LiveKitGrant>("api/media/livekit", null);
            var room = new AudioRoom(LiveKitStandIn.Library);
            await room.Connect(grant.Url, grant.Token);
            return (room, (await api.Get<StateView>("api/state?version=-1")).Me.Id.ToString(), grant);
        }
        var (aliceRoom, aliceId, grant) = await Join(alice);
        // The handle count with only alice's room open is the baseline for the checks after bob
        // leaves.
        var alone = LiveKitStandIn.Handles;
        var (bobRoom, bobId, _) = await Join(bob);
        var ended = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        aliceRoom.AudioEnded += identity => ended.TrySetResult(identity);

        var speech = MemoryMarshal.AsBytes(Speech.AsSpan()).ToArray();
        Assert.Equal(speech, await Hear(aliceRoom, bobRoom, aliceId));
        Assert.Equal(speech, await Hear(bobRoom, aliceRoom, bobId));
        await bobRoom.DisposeAsync();
        // Disposing bob's room raises AudioEnded on alice's side with bob's identity.
        Assert.Equal(bobId, await ended.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        // Bob's publication, track and stream go with him; alice keeps his participant until she leaves.
        Assert.True(SpinWait.SpinUntil(() => LiveKitStandIn.Handles == alone + 1, 5000));
        await aliceRoom.DisposeAsync();
        Assert.Equal(0, LiveKitStandIn.Handles);

        // Keeps the grant token up to its last dot and replaces the rest with a Base64Url
        // HMAC-SHA256 of that part under a different key. Connect refuses the result with
        // IOException.
        var body = grant.Token[..grant.Token.LastIndexOf('.')];
        await using var forged = new AudioRoom(LiveKitStandIn.Library);
        await Assert.ThrowsAsync<IOException>(() => forged.Connect(grant.Url,
            body + "." + Base64Url.EncodeToString(HMACSHA256.HashData("another secret"u8, Encoding.ASCII.GetBytes(body)))));
    }

    [Fact]
    public async Task PlayResolvesTheNamedCatalogueReusesItOn304AndRefusesAnInvalidOne()
    {
        var handler = new Trusting(server);
        using var api = await SignedIn(handler);
        standIn.WriteGames("v2", 3);
        var snapshot = await api.GetPlay();
        Assert.Equal(("v2", 3), (snapshot.CatalogueVersion, snapshot.Games.Length));
        // The follow-up catalogue fetch is answered 304 and returns the very same array instance,
        // so the client reused what GetPlay loaded.
        Assert.Same(snapshot.Games, (await api.GetGameCatalogue()).Games);
        Assert.Contains("/api/games 304", handler.Seen);
        // An empty version makes the catalogue invalid, and GetPlay throws.
        standIn.WriteGames("", 3);
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetPlay());
    }

    [Fact]
    public async Task AnErrorBodyBecomesServiceExceptionWithRetryAfter()
    {
        using var api = await SignedIn();
        var chat = await Chat(api);
        for (var i = 0; i < 10; i++) await api.Post<ChatMessage>($"api/chats/{chat}/messages", new MessageInput(Guid.NewGuid(), "m" + i));
        var error = await Assert.ThrowsAsync<ServiceException>(() => api.Post<ChatMessage>($"api/chats/{chat}/messages", new MessageInput(Guid.NewGuid(), "m")));
        // The message comes from the error body and the status from the response. RetryAfter falls
        // between 1 and 10 seconds.
        Assert.Equal(("Слишком много сообщений. Подождите немного.", HttpStatusCode.TooManyRequests), (error.Message, error.StatusCode));
        Assert.InRange(error.RetryAfter!.Value.TotalSeconds, 1, 10);
    }

    [Fact]
    public async Task ImageUploadReportsProgress()
    {
        using var api = await SignedIn();
        var chat = await Chat(api);
        // 150,000 bytes, zero except for the header copied over the start.
        var png = new byte[150_000];
        byte[] header = [0x89, .. "PNG\r\n"u8, 0x1A, (byte)'\n', 0, 0, 0, 13, .. "IHDR"u8, 0, 0, 0x02, 0x80, 0, 0, 0x01, 0xE0];
        header.CopyTo(png, 0);
        var progress = new Reports();
        await api.UploadChatImage(chat, png, progress: progress);
        // Progress is reported after each 65,536-byte chunk and once at the end: 65536 and 131072
        // of 150,000, then 1 after the last 18,928 bytes.
        Assert.Equal([65536 / 150_000.0, 131072 / 150_000.0, 1], progress.Values);
    }

    [Fact]
    public async Task UpdateFeedIsVerifiedAndAPackageDownloadsInRanges()
    {
        var package = RandomNumberGenerator.GetBytes(2_500_000);
        // 2,500,000 random bytes stored as version 1.2.0 in the update folder. The file stays for
        // the tests that follow.
        File.WriteAllBytes(Path.Combine(standIn.Updates, "Rentaro.Voice-1.2.0-full.nupkg"), package);
        var handler = new Trusting(server);
        using var source = new SignedReleaseSource(new Uri(server.Https + "/updates/"), new ReleaseTrust(server.UpdatePublicKey), handler, Path.Combine(standIn.Folder, "cache"));
        var asset = Assert.Single((await source.GetReleaseFeed(NullVelopackLogger.Instance, "Rentaro", "win")).Assets);
        var file = Path.Combine(standIn.Folder, "download.nupkg");
        await source.DownloadReleaseEntry(NullVelopackLogger.Instance, asset, file, _ => { });
        Assert.Equal(package, File.ReadAllBytes(file));
        // Three 206 answers show the package came in three range requests, and the reassembled
        // file matches byte for byte.
        Assert.Equal(3, handler.Seen.Count(s => s.EndsWith(" 206", StringComparison.Ordinal)));
    }

    [Fact]
    public async Task AFeedWhoseSignatureDoesNotMatchIsRefused()
    {
        // A freshly generated P-256 key that did not sign the feed. Using its public key as trust
        // makes GetReleaseFeed throw CryptographicException.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var source = new SignedReleaseSource(new Uri(server.Https + "/updates/"), new ReleaseTrust(key.ExportSubjectPublicKeyInfoPem()), new Trusting(server));
        await Assert.ThrowsAsync<CryptographicException>(() => source.GetReleaseFeed(NullVelopackLogger.Instance, "Rentaro", "win"));
    }

    [Fact]
    public async Task UpdaterDownloadsTheNewerReleaseAndOffersItButWaitsOutACall()
    {
        var package = Path.Combine(standIn.Updates, "Rentaro.Voice-1.3.0-full.nupkg");
        File.WriteAllBytes(package, RandomNumberGenerator.GetBytes(4096));
        // The 1.3.0 package is deleted even on failure, so the feed goes back to what the other
        // tests expect.
        try { await UpdaterRuns(); }
        finally { File.Delete(package); }
    }

    async Task UpdaterRuns()
    {
        // Each manager gets its own install folder and cache under the given name and presents
        // Rentaro.Voice 1.0.0 on channel win, so 1.3.0 is newer.
        UpdateManager Manager(string name) => new(
            new SignedReleaseSource(new Uri(server.Https + "/updates/"), new ReleaseTrust(server.UpdatePublicKey), new Trusting(server), Path.Combine(standIn.Folder, name, "cache")),
            new UpdateOptions { ExplicitChannel = "win" },
            new TestVelopackLocator("Rentaro.Voice", "1.0.0", Directory.CreateDirectory(Path.Combine(standIn.Folder, name)).FullName, NullVelopackLogger.Instance));
        var offered = new TaskCompletionSource<VelopackAsset>(TaskCreationOptions.RunContinuationsAsynchronously);
        var phases = new List<string>();
        // The offer callback records the asset and accepts it. Phases are gathered under a lock
        // because status reports may come from other threads. The last argument yields a token
        // that is never cancelled.
        using var updater = new Updater(Manager("free"), (_, asset) => { offered.TrySetResult(asset); return Task.FromResult(true); },
            status => { lock (phases) phases.Add(status.Phase); }, () => CancellationToken.None);
        Assert.Equal("1.3.0", (await offered.Task.WaitAsync(TimeSpan.FromSeconds(20))).Version.ToString());
        Assert.Equal(["downloading", "ready"], phases.Distinct());

        var paused = new TaskCompletionSource<UpdateStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var call = new CancellationTokenSource();
        call.Cancel();
        // The call token is already cancelled, and an offer would throw here. Instead the status
        // callback must report paused with progress 0 for 1.3.0.
        using var held = new Updater(Manager("call"), (_, _) => throw new InvalidOperationException("offered during a call"),
            status => paused.TrySetResult(status), () => call.Token);
        Assert.Equal(new UpdateStatus("paused", 0, "1.3.0"), await paused.Task.WaitAsync(TimeSpan.FromSeconds(20)));
    }
}
