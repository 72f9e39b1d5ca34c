/*
 * Checks desktop rules that need no server: notification policy, microphone option repair and
 * frame processing, quality judging, error classification, and an account-bound API wrapper that
 * drops answers once the token changes. MicrophoneProcessor and MicrophoneQualityEvaluator keep
 * state between calls, so the order of calls inside a test is part of what is checked.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Rentaro.Core;
using Rentaro.Desktop;
using Xunit;

namespace Rentaro.Tests;

public sealed class DesktopNotificationTests
{
    static readonly Guid Chat = Guid.NewGuid();
    static DateTime At(int hour, int minute) => new(2025, 3, 4, hour, minute, 0, DateTimeKind.Local);

    [Fact]
    public void ServerPresenceAloneDecidesOverLocalSettings()
    {
        // Local DoNotDisturb is on, yet the message still notifies under the default presence. The
        // next step sets presence to dnd and turns DoNotDisturb off, and Incoming is refused.
        var settings = new Settings { DoNotDisturb = true, ServerPresence = new PresenceInput() };
        Assert.True(NotificationPolicy.Message(settings, Chat, At(12, 0)));
        settings.ServerPresence = new PresenceInput("dnd");
        settings.DoNotDisturb = false;
        Assert.False(NotificationPolicy.Incoming(settings, At(12, 0)));
    }

    /// <summary>
    /// The window 22:00–07:00 wraps midnight: 23:30 and 06:59 are quiet, but 07:00 is not, so the
    /// end is exclusive. Equal bounds cover the whole day, and an unparsable start of 25:00 turns
    /// the schedule off.
    /// </summary>
    [Theory]
    [InlineData("22:00", "07:00", 23, 30, true)]
    [InlineData("22:00", "07:00", 6, 59, true)]
    [InlineData("22:00", "07:00", 7, 0, false)]
    [InlineData("09:00", "17:00", 8, 59, false)]
    [InlineData("13:00", "13:00", 3, 0, true)]
    [InlineData("25:00", "07:00", 23, 30, false)]
    public void QuietScheduleSpansMidnightAndEqualBoundsMeanAllDay(string start, string end, int hour, int minute, bool quiet)
    {
        var settings = new Settings { QuietSchedule = true, QuietStart = start, QuietEnd = end };
        Assert.Equal(quiet, NotificationPolicy.Quiet(settings, At(hour, minute)));
        // Missed is the exact opposite of Quiet in every one of these cases.
        Assert.Equal(!quiet, NotificationPolicy.Missed(settings, At(hour, minute)));
    }

    [Fact]
    public void MutedChatIsSilentOthersAreNot()
    {
        var settings = new Settings { MutedChats = [Chat] };
        Assert.False(NotificationPolicy.Message(settings, Chat, At(12, 0)));
        Assert.True(NotificationPolicy.Message(settings, Guid.NewGuid(), At(12, 0)));
    }
}

public sealed class DesktopMicrophoneTests
{
    /// <summary>
    /// Noise suppression is off, the threshold is -40 dB, and the gain is 1 unless given.
    /// </summary>
    static MicrophoneOptions Options(VoiceInputMode mode, float gain = 1) => new(gain, mode, -40, false);
    static short[] Frame(short value) => Enumerable.Repeat(value, 960).ToArray();

    [Fact]
    public void OptionsFromSettingsRepairOutOfRangeValues()
    {
        // Every value here is invalid. NaN gain becomes 1, mode 9 becomes Always, -200 dB becomes
        // -60, and an unknown filter name becomes standard with suppression on. In the next step,
        // gain 5 becomes 2 and positive infinity becomes -42.
        var settings = new Settings { MicrophoneGain = float.NaN, VoiceMode = (VoiceInputMode)9, ActivationThresholdDb = -200, NoiseSuppressionMode = "other" };
        Assert.Equal(new MicrophoneOptions(1, VoiceInputMode.Always, -60, true, "standard"), MicrophoneOptions.From(settings));
        settings.MicrophoneGain = 5; settings.ActivationThresholdDb = float.PositiveInfinity; settings.NoiseSuppressionMode = "deepfilter";
        Assert.Equal(new MicrophoneOptions(2, VoiceInputMode.Always, -42, true, "deepfilter"), MicrophoneOptions.From(settings));
    }

    [Fact]
    public void GainSaturatesAndMuteOrReleasedPushToTalkSendSilence()
    {
        using var processor = new MicrophoneProcessor();
        var pcm = Frame(20000);
        // Process takes the buffer (changed in place), the options, a muted flag and a
        // push-to-talk-held flag, and returns whether to send the frame. Gain 2 turns 20000 into
        // 40000, which saturates at short.MaxValue.
        Assert.True(processor.Process(pcm, Options(VoiceInputMode.Always, 2), false, false));
        Assert.All(pcm, sample => Assert.Equal(short.MaxValue, sample));
        Assert.Equal(NoiseFilterStatus.Off, processor.NoiseStatus);
        pcm = Frame(1000);
        // A released push-to-talk key zeroes the frame, yet Peak is still above zero, so metering
        // sees the input before it is silenced.
        Assert.False(processor.Process(pcm, Options(VoiceInputMode.PushToTalk), false, false));
        Assert.All(pcm, sample => Assert.Equal(0, sample));
        Assert.True(processor.Peak > 0);
        Assert.True(processor.Process(Frame(1000), Options(VoiceInputMode.PushToTalk), false, true));
        Assert.False(processor.Process(Frame(1000), Options(VoiceInputMode.Always), true, true));
    }

    [Fact]
    public void ActivationHangoverEndsTenFramesAfterTheLastLoudOne()
    {
        using var processor = new MicrophoneProcessor();
        var activation = Options(VoiceInputMode.Activation);
        // Against the -40 dB threshold, a constant 10 sits about 70 dB below short.MaxValue and a
        // constant 3000 about 21 dB below it.
        Assert.False(processor.Process(Frame(10), activation, false, false));
        Assert.True(processor.Process(Frame(3000), activation, false, false));
        // The nine quiet frames after the loud one still go out; the tenth does not.
        for (var i = 0; i < 9; i++) Assert.True(processor.Process(Frame(10), activation, false, false));
        Assert.False(processor.Process(Frame(10), activation, false, false));
        // Muting clears the hangover: the next quiet frame after unmuting is not sent.
        Assert.True(processor.Process(Frame(3000), activation, false, false));
        Assert.False(processor.Process(Frame(3000), activation, true, false));
        Assert.False(processor.Process(Frame(10), activation, false, false));
    }

    [Fact]
    public void DefaultSettingsRunTheStandardFilterThatKeepsAToneAndQuietsSteadyNoise()
    {
        using var processor = new MicrophoneProcessor();
        var options = MicrophoneOptions.From(new Settings());
        static double Energy(short[] pcm) => pcm.Sum(s => (double)s * s);
        // A 440 Hz sine at amplitude 12000, sampled at 48 kHz. With default settings the standard
        // filter runs, and the sent frame must keep 90 to 100 percent of the tone's energy.
        var tone = Enumerable.Range(0, 960).Select(i => (short)(12000 * Math.Sin(i * 2 * Math.PI * 440 / 48000))).ToArray();
        var sent = (short[])tone.Clone();
        Assert.True(processor.Process(sent, options, false, false));
        Assert.True(processor.NoiseAllocated);
        Assert.Equal(NoiseFilterStatus.Standard, processor.NoiseStatus);
        Assert.InRange(Energy(sent) / Energy(tone), 0.9, 1.0);
        // Seeded noise within ±700 runs for 150 frames, three seconds at 20 ms each, which gives
        // the filter time to adapt. Only the last frame is judged, and it must keep under a
        // quarter of its raw energy.
        var random = new Random(7);
        short[] noise = [], filtered = [];
        for (var i = 0; i < 150; i++)
        {
            noise = Enumerable.Range(0, 960).Select(_ => (short)random.Next(-700, 701)).ToArray();
            filtered = (short[])noise.Clone();
            processor.Process(filtered, options, false, false);
        }
        Assert.True(Energy(filtered) < Energy(noise) / 4);
    }

    [Theory]
    [InlineData(0.5f, -20f, 0, MicrophoneQuality.Good)]
    [InlineData(0.01f, -50f, 0, MicrophoneQuality.LowVolume)]
    [InlineData(0.0001f, -90f, 0, MicrophoneQuality.TooQuiet)]
    [InlineData(0.5f, -20f, 3, MicrophoneQuality.Clipping)]
    [InlineData(0.5f, -20f, 2, MicrophoneQuality.Good)]
    public void QualityIsJudgedEveryHundredFrames(float peak, float level, int clipped, MicrophoneQuality expected)
    {
        var evaluator = new MicrophoneQualityEvaluator();
        // The first clipped frames report a peak of 1. Three of them in the window give Clipping,
        // while two still give Good.
        for (var i = 0; i < 99; i++) evaluator.Observe(i < clipped ? 1f : peak, level);
        // This NaN reading is the 100th call, yet quality stays Listening; the next finite reading
        // brings the judgement.
        evaluator.Observe(float.NaN, level);
        Assert.Equal(MicrophoneQuality.Listening, evaluator.Quality);
        evaluator.Observe(peak, level);
        Assert.Equal(expected, evaluator.Quality);
    }
}

public sealed class DesktopErrorTests
{
    [Fact]
    public void SafeCodeTakesTheFirstMatchingArm()
    {
        // A cancellation counts as timeout only when its inner exception is a TimeoutException.
        // Without one it falls through to unexpected.
        Assert.Equal("timeout", AppDiagnostics.SafeCode(new OperationCanceledException("", new TimeoutException())));
        Assert.Equal("unexpected", AppDiagnostics.SafeCode(new OperationCanceledException()));
        Assert.Equal("invalid-state", AppDiagnostics.SafeCode(new ObjectDisposedException("x")));
        Assert.Equal("io", AppDiagnostics.SafeCode(new FileNotFoundException()));
        Assert.Equal("serialization", AppDiagnostics.SafeCode(new JsonException()));
        Assert.Equal("network", AppDiagnostics.SafeCode(new HttpRequestException()));
    }

    /// <summary>
    /// Codes 408, 429 and the whole range 500–599 are transient; 404 and 600 are not.
    /// </summary>
    [Theory]
    [InlineData(408, true)]
    [InlineData(429, true)]
    [InlineData(500, true)]
    [InlineData(599, true)]
    [InlineData(404, false)]
    [InlineData(600, false)]
    public void TimeoutsRateLimitsAndServerErrorsAreTransient(int status, bool transient) =>
        Assert.Equal(transient, new ServiceException("", (HttpStatusCode)status).IsTransient);
}

public sealed class DesktopAccountSessionTests
{
    /// <summary>
    /// Answers every request with 200 and the JSON of whatever the reply function returns for it.
    /// </summary>
    sealed class Answer(Func<HttpRequestMessage, object> reply) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(reply(request)) });
    }

    [Fact]
    public async Task AnswersForAnAccountThatSignedOutAreThrownAway()
    {
        var saved = DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_000);
        var page = new SavedMessagePage([new(new ChatMessage(5, Guid.Empty, Guid.Empty, "ann", "hi", saved), "chat", saved)], null);
        ClientApi? api = null;
        var paths = new List<string>();
        // On the second request the handler moves the same ClientApi to token two before
        // answering, as when another account signs in while that request is in flight.
        api = new ClientApi("one", new Answer(request => { paths.Add(request.RequestUri!.PathAndQuery); if (paths.Count > 1) api!.SetToken("two"); return page; }), "http://127.0.0.1:9");
        using var account = new AccountSessionApi(api);
        Assert.Equal(saved, (await account.Saved(1)).Single().Message.SavedAt);
        // The answer that arrived after the switch is discarded, and the wrapper reports that it
        // is no longer current.
        await Assert.ThrowsAsync<StaleSessionException>(() => account.Saved(null));
        Assert.False(account.IsCurrent);
        await Assert.ThrowsAsync<StaleSessionException>(() => account.Send("api/missed"));
        // Only two requests reached the handler, so Send failed without sending anything. The
        // first call passed before=1, and both carried limit 50.
        Assert.Equal(["/api/messages/saved?limit=50&before=1", "/api/messages/saved?limit=50"], paths);
        api.Dispose();
    }
}
