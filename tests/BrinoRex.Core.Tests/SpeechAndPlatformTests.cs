/*
 * Exercises the speech adapters over two hand-written fakes. One is a text-to-speech service that
 * records what it is asked to speak and filters voices by exact language. The other is a dictation
 * service that pushes one level frame and one partial, then waits on a result the test controls.
 * The renderer, voice catalog, availability provider and streaming recognizer are each built over
 * a fake and checked by their return values and by what the fake recorded. A second class drives
 * provider availability and the agent launch policy through process environment variables,
 * restoring each one after the check.
 */
using BrinoRex.AI.Abstractions;
using BrinoRex.Core.Services;

namespace BrinoRex.Core.Tests;

public class SpeechTests
{
    /// <summary>
    /// Answers voice queries from the voices given to its constructor and records speech and stop
    /// calls; several members the adapters do not use throw NotSupportedException, so an unexpected
    /// call fails the test.
    /// </summary>
    private sealed class FakeTtsService(params TtsVoice[] voices) : ITtsService
    {
        /// <summary>
        /// Each SpeakAsync call in order, so tests can compare the exact options the renderer
        /// built.
        /// </summary>
        public List<(string Text, TtsOptions? Options)> Spoken { get; } = [];
        /// <summary>
        /// When set, GetVoicesAsync fails with this exception instead of listing voices, which
        /// gives the availability test its error path.
        /// </summary>
        public Exception? VoiceError { get; init; }
        public bool Stopped { get; private set; }
        public bool IsSpeaking => false;
        public TtsVoiceGender PreferredGender { get; set; }

        /// <summary>
        /// A null language lists every voice; otherwise only voices whose Language equals the
        /// argument exactly, so "en" would not match "en-US".
        /// </summary>
        public Task<IReadOnlyList<TtsVoice>> GetVoicesAsync(string? language = null) =>
            VoiceError is null
                ? Task.FromResult<IReadOnlyList<TtsVoice>>(voices.Where(voice => language is null || voice.Language == language).ToList())
                : Task.FromException<IReadOnlyList<TtsVoice>>(VoiceError);

        public Task SpeakAsync(string text, TtsOptions? options = null)
        {
            Spoken.Add((text, options));
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            Stopped = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Matches language exactly and, unless the gender is Unspecified, gender as well; with no
        /// match FirstOrDefault yields null, which the fr-FR request in the second test meets.
        /// </summary>
        public TtsVoice FindBestVoice(string langCodeOrLocale, TtsVoiceGender preferredGender = TtsVoiceGender.Unspecified, bool strictRegion = false) =>
            voices.FirstOrDefault(voice => voice.Language == langCodeOrLocale && (preferredGender == TtsVoiceGender.Unspecified || voice.Gender == preferredGender))!;

        public void Speak(string text, string language = "en-US", int speed = TtsSpeed.Normal) => throw new NotSupportedException();
        public Task SpeakAsync(string text, string language = "en-US", int speed = TtsSpeed.Normal) => throw new NotSupportedException();
        public void StopSpeak() => throw new NotSupportedException();
        public IEnumerable<TtsVoice> GetTtsVoices() => voices;
        public void SetOptions(IDictionary<string, TtsLangOptions> ttsOptionsMap) => throw new NotSupportedException();
    }

    /// <summary>
    /// Simulates one dictation run: it reports a level frame and a partial, then blocks on Final
    /// until the test, StopAsync or a cancelled token completes it.
    /// </summary>
    private sealed class FakeDictationService : IDictationService
    {
        /// <summary>
        /// Completed by the test with the final transcript, by StopAsync with the partial, or
        /// cancelled through the caller's token.
        /// </summary>
        public TaskCompletionSource<string> Final { get; } = new();
        public DictationOptions? Options { get; private set; }
        public bool IsSupported => true;
        public bool IsListening => false;

        public async Task<string> DictateAsync(DictationOptions? options = null, Func<string, Task>? onPartial = null, CancellationToken cancellationToken = default)
        {
            // Kept so the test can check which options the recognizer passed through.
            Options = options;
            // Both callbacks are dereferenced, so the recognizer must supply OnLevels and
            // onPartial; the level frame [0.25, 0.5] always arrives before the partial "hel".
            await options!.OnLevels!([0.25, 0.5]);
            await onPartial!("hel");
            // The registration turns a caller cancellation into a cancelled Final task, and
            // disposing it after the await detaches that callback.
            using (cancellationToken.Register(() => Final.TrySetCanceled(cancellationToken)))
                return await Final.Task;
        }

        // Like the platform service, a stop ends dictation with the transcript heard so far.
        public Task StopAsync()
        {
            // TrySetResult, not SetResult, so a stop after the test already completed or cancelled
            // Final does nothing instead of throwing.
            Final.TrySetResult("hel");
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Both voices are en-US and differ in gender; the catalog test expects only the male voice to
    /// carry a quality tier.
    /// </summary>
    private static readonly TtsVoice Female = new("com.voice.female", "Ava", "en-US", TtsVoiceGender.Female);
    private static readonly TtsVoice Male = new("com.voice.enhanced.male", "Tom", "en-US", TtsVoiceGender.Male);

    [Fact]
    public async Task Renderer_picks_a_voice_for_the_language_and_speaks_with_clamped_options()
    {
        var tts = new FakeTtsService(Female, Male);
        var renderer = new TtsServiceTextToSpeechRenderer(tts);

        // PreferredGender picks the male voice over the female one listed first; the spoken
        // options carry 10.0 and 2.0 rather than the requested 8.0 and 3.0, so this pins how the
        // renderer bounds them.
        var result = await renderer.SynthesizeAsync(new TextToSpeechRequest("Hi", "en-US", PreferredGender: TtsVoiceGender.Male, Rate: 8.0, Pitch: 3.0, Speed: 2));

        // The result names the system-tts provider, sets both flags and reports the chosen voice
        // id.
        Assert.Equal(new TextToSpeechResult("system-tts", true, true, Male.Id), result);
        Assert.Equal(("Hi", new TtsOptions(Male.Id, 10.0, 2.0)), tts.Spoken.Single());
    }

    [Fact]
    public async Task Renderer_rules_for_explicit_voices_blank_text_output_mode_and_stop()
    {
        var tts = new FakeTtsService(Female);
        var renderer = new TtsServiceTextToSpeechRenderer(tts);

        // Whitespace-only text is expected neither to play nor to reach the fake; Spoken ends with
        // only the explicit and fr-FR calls.
        var blank = await renderer.SynthesizeAsync(new TextToSpeechRequest(" ", "en-US"));
        // An explicit VoiceId is used as given even though the fake has no voice with that id.
        var explicitVoice = await renderer.SynthesizeAsync(new TextToSpeechRequest("Hi", "en-US", VoiceId: "explicit", Rate: 0.1, Speed: 1));
        // Asking for an audio file is expected to throw before anything is spoken; AsTask adapts
        // the ValueTask for ThrowsAsync.
        await Assert.ThrowsAsync<NotSupportedException>(() => renderer.SynthesizeAsync(new TextToSpeechRequest("Hi", OutputMode: TextToSpeechOutputMode.AudioFile)).AsTask());
        // No fr-FR voice exists, so speech still happens, with a null voice and 1.0 defaults.
        var noVoice = await renderer.SynthesizeAsync(new TextToSpeechRequest("Hi", "fr-FR"));
        await renderer.StopAsync();

        Assert.False(blank.WasPlayed);
        Assert.Equal("explicit", explicitVoice.VoiceId);
        Assert.Null(noVoice.VoiceId);
        Assert.Equal([new TtsOptions("explicit", 0.1, 1.0), new TtsOptions(null, 1.0, 1.0)], tts.Spoken.Select(spoken => spoken.Options));
        Assert.True(tts.Stopped);
    }

    [Fact]
    public async Task Voice_catalog_describes_the_service_voices_with_a_quality_tier()
    {
        // The de-DE voice is excluded by the fake's exact language match, leaving the two en-US
        // voices.
        var catalog = new TtsServiceVoiceCatalog(new FakeTtsService(Female, Male, new TtsVoice("x", "Neural Bea", "de-DE")));

        var voices = await catalog.GetVoicesAsync("en-US");

        // Only the male voice gets a QualityTier; the female descriptor keeps the default.
        Assert.Equal(
            [new TextToSpeechVoiceDescriptor(Female.Id, "Ava", "en-US", TtsVoiceGender.Female, "system-tts"),
             new TextToSpeechVoiceDescriptor(Male.Id, "Tom", "en-US", TtsVoiceGender.Male, "system-tts", QualityTier: "system-enhanced")],
            voices);
    }

    [Fact]
    public async Task System_tts_availability_follows_the_voice_list()
    {
        static async Task<BrinoRexPlatformAICapabilityStatus> StatusOf(FakeTtsService tts) =>
            (await new SystemTextToSpeechAvailabilityProvider(tts).GetStatusesAsync()).Single();

        // One voice means Available, an empty list gives the no-system-voices reason, and a
        // failing voice query surfaces as Error with the exception message as the developer
        // message.
        Assert.Equal(BrinoRexPlatformAIStatus.Available, (await StatusOf(new FakeTtsService(Female))).Status);
        Assert.Equal("no-system-voices", (await StatusOf(new FakeTtsService())).ReasonCode);
        var error = await StatusOf(new FakeTtsService { VoiceError = new InvalidOperationException("boom") });
        Assert.Equal((BrinoRexPlatformAIStatus.Error, "boom"), (error.Status, error.DeveloperMessage));
    }

    [Fact]
    public async Task Dictation_recognizer_streams_levels_partials_and_the_final_text()
    {
        var dictation = new FakeDictationService();
        var recognizer = new DictationStreamingSpeechRecognizer(dictation);

        // These options are expected to reach the dictation service unchanged, with InterimResults
        // switched on.
        var session = await recognizer.StartAsync(new SpeechRecognitionOptions("de-DE", Continuous: true, AudioInputDeviceId: "mic-2"));
        // Setting the final text lets the fake's DictateAsync return; the await foreach below
        // relies on the Results stream ending after that.
        dictation.Final.SetResult("hello");
        var results = new List<SpeechRecognitionResult>();
        await foreach (var result in session.Results)
            results.Add(result);

        Assert.Equal("hello", await session.Completion);
        Assert.Equal(("de-DE", true, true, "mic-2"), (dictation.Options!.Language, dictation.Options.Continuous, dictation.Options.InterimResults, dictation.Options.AudioInputDeviceId));
        // The first result carries only the level frame; the rest are the partial and then the
        // final text.
        Assert.Equal([0.25, 0.5], results[0].Levels!);
        Assert.Equal([("hel", false), ("hello", true)], results.Skip(1).Select(result => (result.Text, result.IsFinal)));
    }

    [Fact]
    public async Task Stopping_the_recognizer_emits_the_final_transcript_and_caller_cancellation_completes_with_null()
    {
        var dictation = new FakeDictationService();
        var session = await new DictationStreamingSpeechRecognizer(dictation).StartAsync();

        // The stop is expected to reach the fake's StopAsync, which completes dictation with the
        // partial "hel", so both Completion and the last streamed result carry it as final.
        await session.StopAsync();

        Assert.Equal("hel", await session.Completion);
        var results = new List<SpeechRecognitionResult>();
        await foreach (var result in session.Results)
            results.Add(result);
        Assert.Equal(("hel", true), (results[^1].Text, results[^1].IsFinal));

        using var cancel = new CancellationTokenSource();
        // Cancelling the caller's token cancels the fake's Final task; the session is expected to
        // absorb that and complete with null rather than throw.
        var cancelled = await new DictationStreamingSpeechRecognizer(new FakeDictationService()).StartAsync(cancellationToken: cancel.Token);
        cancel.Cancel();
        Assert.Null(await cancelled.Completion);
    }
}

/// <summary>
/// These tests set process environment variables, so they run in one class, one after another.
/// </summary>
public class EnvironmentDrivenProviderTests
{
    /// <summary>
    /// Each provider here reports exactly one capability status; Single fails the test otherwise.
    /// </summary>
    private static async Task<BrinoRexPlatformAICapabilityStatus> StatusOf(IBrinoRexPlatformAIAvailabilityProvider provider) =>
        (await provider.GetStatusesAsync()).Single();

    /// <summary>
    /// Sets each variable (null removes it), runs the action and restores the earlier values in
    /// finally, even when an assertion throws; variables that were unset are restored as null,
    /// which removes them again.
    /// </summary>
    private static void WithEnvironment(Dictionary<string, string?> values, Action action)
    {
        // Snapshot taken before any change so the finally block can put it back.
        var saved = values.Keys.ToDictionary(key => key, Environment.GetEnvironmentVariable);
        try
        {
            foreach (var (key, value) in values)
                Environment.SetEnvironmentVariable(key, value);
            action();
        }
        finally
        {
            foreach (var (key, value) in saved)
                Environment.SetEnvironmentVariable(key, value);
        }
    }

    [Fact]
    public void Cloud_tts_providers_are_available_only_when_configured()
    {
        // The Gemini-specific key is removed and only the general Google key is set, so the Google
        // provider must fall back to that key to be Available.
        WithEnvironment(new() { ["BRINOREX_AZURE_SPEECH_ENDPOINT"] = "https://speech.invalid", ["BRINOREX_AZURE_SPEECH_KEY"] = "k", ["BRINOREX_GEMINI_API_KEY"] = null, ["GOOGLE_API_KEY"] = "g" }, () =>
        {
            // The action is synchronous, so .Result blocks until the status is read while the
            // variables are still set.
            Assert.Equal(BrinoRexPlatformAIStatus.Available, StatusOf(new AzureSpeechTextToSpeechAvailabilityProvider()).Result.Status);
            Assert.Equal(BrinoRexPlatformAIStatus.Available, StatusOf(new GoogleGeminiTextToSpeechAvailabilityProvider()).Result.Status);
        });
        // A whitespace-only key counts as missing for the speech provider.
        WithEnvironment(new() { ["BRINOREX_AZURE_SPEECH_ENDPOINT"] = "https://speech.invalid", ["BRINOREX_AZURE_SPEECH_KEY"] = " ", ["BRINOREX_GEMINI_API_KEY"] = " ", ["GOOGLE_API_KEY"] = "g" }, () =>
        {
            Assert.Equal("missing-azure-speech-config", StatusOf(new AzureSpeechTextToSpeechAvailabilityProvider()).Result.ReasonCode);
            // A blank BrinoRex key is set, so the Google fallback is not read.
            Assert.Equal("missing-google-tts-config", StatusOf(new GoogleGeminiTextToSpeechAvailabilityProvider()).Result.ReasonCode);
        });
    }

    [Fact]
    public async Task Platform_speech_providers_report_unsupported_off_their_platforms()
    {
        // The test assumes a host that is none of these providers' platforms; ProviderId is
        // checked only for the first.
        IBrinoRexPlatformAIAvailabilityProvider[] providers =
        [
            new ApplePersonalVoiceAvailabilityProvider(), new AppleSpeechAnalyzerAvailabilityProvider(),
            new AndroidOnDeviceSpeechRecognizerAvailabilityProvider(), new WindowsMediaSpeechRecognitionAvailabilityProvider(),
        ];

        foreach (var provider in providers)
            Assert.Equal(BrinoRexPlatformAIStatus.Unsupported, (await StatusOf(provider)).Status);
        Assert.Equal("apple-personal-voice", (await StatusOf(providers[0])).ProviderId);
    }

    [Fact]
    public void Launch_policy_allows_non_agents_and_gateways_and_honours_the_disable_override()
    {
        var policy = new DefaultAgentProcessLaunchPolicy();
        var cli = new AiProviderInfo(WellKnownAiEngineIds.CodexCli, IsAgent: true);

        // With the override set to Gateway, the direct CLI agent is refused with the gateway
        // guidance, while another agent and a non-agent engine may still launch.
        WithEnvironment(new() { [DefaultAgentProcessLaunchPolicy.DirectCliLaunchOverrideEnvironmentVariable] = "Gateway" }, () =>
        {
            Assert.Equal(new AgentProcessLaunchDecision(false, DefaultAgentProcessLaunchPolicy.GatewayGuidance), policy.Evaluate(cli));
            Assert.True(policy.Evaluate(new AiProviderInfo("OpenClaw", IsAgent: true)).CanLaunch);
            Assert.True(policy.Evaluate(new AiProviderInfo(WellKnownAiEngineIds.OpenAi)).CanLaunch);
        });
        // Any other value cannot force a launch; outside a macOS sandbox the launch is allowed.
        WithEnvironment(new() { [DefaultAgentProcessLaunchPolicy.DirectCliLaunchOverrideEnvironmentVariable] = "force" }, () =>
            Assert.Equal(!DefaultAgentProcessLaunchPolicy.IsCurrentProcessSandboxed(), policy.Evaluate(cli).CanLaunch));
    }
}
