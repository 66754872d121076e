using Dorlatix.App.Services;
using Dorlatix.App.ViewModels;
using Dorlatix.Core.Dsp;
using Dorlatix.Core.Plans;
using Dorlatix.Core.Translation;
using Microsoft.Extensions.Time.Testing;
using NAudio.CoreAudioApi;
using NAudio.Wasapi.StandIn;

namespace Dorlatix.Tests.App;

/// <summary>
/// Calls and the playground on the relay of the service stand-in, which the app finds through
/// DORLATIX_API, and on the Windows-audio stand-in, with a headset microphone that speaks.
/// </summary>
[Collection("Audio devices")]
public sealed class CallJobTests : IClassFixture<ServiceFixture>, IDisposable
{
    private const string Headset = "test-headset";
    private readonly ServiceFixture _service;
    private readonly string? _api = Environment.GetEnvironmentVariable("DORLATIX_API");
    private readonly string _folder = Directory.CreateTempSubdirectory("dorlatix-call-").FullName;

    public CallJobTests(ServiceFixture service)
    {
        _service = service;
        Environment.SetEnvironmentVariable("DORLATIX_API", service.Origin);
        var speech = Path.Combine(_folder, "speech.wav");
        WavFile.WritePcm16(Enumerable.Range(0, 96_000).Select(i => i < 40_000 ? 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / 48_000) : 0).ToArray(), 48_000, speech);
        StandInDevices.Add(new() { Id = Headset, Name = "Headset Microphone (Test)", Flow = DataFlow.Capture, Play = speech });
    }

    public void Dispose()
    {
        StandInDevices.Remove(Headset);
        Environment.SetEnvironmentVariable("DORLATIX_API", _api);
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task Onboarding_starts_a_trial_probes_the_microphone_plays_it_translated_and_pauses_on_silence()
    {
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        await using var app = new AppHarness(_service);
        using var onboarding = app.Onboarding(time);
        var finished = false;
        onboarding.Finished += (_, _) => finished = true;

        await onboarding.OpenAsync();
        Assert.Equal(MicrophoneAccess.Allowed, onboarding.MicrophoneAccess);
        Assert.True(app.Account.HasAccount);
        Assert.StartsWith("The free minutes on this PC are used up.", onboarding.NoticeText);

        _service.SetAccount(app.Call.Credentials.Token!, account => account.SecondsRemaining = 600);
        await app.Account.RefreshAsync();
        await onboarding.ToggleAsync();
        await AppHarness.Until(() => onboarding.State == TranslatorState.Live);
        Assert.Equal("Live", onboarding.StateLabel);

        time.Advance(OnboardingViewModel.PauseAfter);
        await AppHarness.Until(() => onboarding.State == TranslatorState.Idle);
        Assert.True(onboarding.PausedForSilence);
        Assert.StartsWith("Nothing from Microphone (Realtek(R) Audio) yet", onboarding.NoticeText);

        await onboarding.GetStartedCommand.ExecuteAsync(null);
        Assert.True(finished);
        Assert.True(app.Settings.Current.OnboardingCompleted);
    }

    [Fact]
    public async Task Onboarding_stopped_while_its_playground_opens_is_not_opened_again()
    {
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        await using var app = new AppHarness(_service);
        var held = new TaskCompletionSource();
        HeldPlayground? run = null;
        using var onboarding = app.Onboarding(time, playground => run = new HeldPlayground(playground, held.Task));
        await onboarding.OpenAsync();
        _service.SetAccount(app.Call.Credentials.Token!, account => account.SecondsRemaining = 600);
        await app.Account.RefreshAsync();

        var starting = onboarding.ToggleAsync();
        await AppHarness.Until(() => run?.Started == true);
        await onboarding.ToggleAsync();
        held.SetResult();
        await starting;

        Assert.False(onboarding.IsPreparing);
        Assert.Equal(TranslatorState.Idle, onboarding.State);
    }

    [Fact]
    public async Task A_call_shows_captions_records_goes_direct_when_minutes_run_out_and_resumes_after_a_top_up()
    {
        var token = await _service.TrialTokenAsync();
        _service.SetAccount(token, account => account.SecondsRemaining = 5);
        await using var app = new AppHarness(_service, token: token);
        app.Settings.Update(s => s with { Captions = true, Microphone = Headset, RecordCalls = true });
        await app.Main.InitializeAsync();

        await app.Call.ToggleCommand.ExecuteAsync(null);
        await AppHarness.Until(() => app.Call.State == TranslatorState.Live);
        await AppHarness.Until(() => app.Call.IsRecording);
        await AppHarness.Until(() => app.Call.Captions.Lines.Any(line => line.Said.Length > 0));
        Assert.True(app.Main.ShowCaptions);

        await AppHarness.Until(() => app.Call.State == TranslatorState.Passthrough);
        Assert.Equal("Translation paused — your audio is going through to the call.", app.Call.StatusText);
        _service.SetAccount(token, account => account.SecondsRemaining = 600);
        await app.Account.RefreshAsync();
        await AppHarness.Until(() => app.Call.State == TranslatorState.Live);
        app.Main.Options.VoiceOverLevel = -12;

        await app.Call.ToggleCommand.ExecuteAsync(null);
        Assert.Equal(TranslatorState.Idle, app.Call.State);
        Assert.Equal(Recordings.DirectoryPath, Path.GetDirectoryName(app.Call.LastSaved!.Path));
        Assert.True(File.Exists(app.Call.LastSaved.Path));
        File.Delete(app.Call.LastSaved.Path);
    }

    [Fact]
    public async Task A_call_that_cannot_open_its_devices_says_why_and_one_without_minutes_opens_the_plans()
    {
        var token = await _service.TrialTokenAsync();
        _service.SetAccount(token, account => account.SecondsRemaining = 600);
        await using var app = new AppHarness(_service, token: token);
        app.Settings.Update(s => s with { Microphone = "Bluetooth Headset" });
        await app.Main.InitializeAsync();

        await app.Call.StartAsync();
        Assert.Equal(TranslatorState.Idle, app.Call.State);
        Assert.Equal(Failure.CallText(FailureReason.DeviceNotFound), app.Call.ErrorText);

        _service.SetAccount(token, account => account.SecondsRemaining = 0);
        await app.Account.RefreshAsync();
        await app.Call.StartAsync();
        Assert.Equal(TranslatorState.Idle, app.Call.State);
        Assert.True(app.Main.ShowingPricing);
        Assert.Equal(PaywallTrigger.OutOfMinutes, app.Main.Paywall.Trigger);
    }

    /// <summary>The app's playground with its start held until the test lets it go.</summary>
    private sealed class HeldPlayground(IPlayground playground, Task held) : IPlayground
    {
        public bool Started { get; private set; }

        public event EventHandler<TranslatorEvent>? EventRaised
        {
            add => playground.EventRaised += value;
            remove => playground.EventRaised -= value;
        }

        public bool EchoCancellationActive => playground.EchoCancellationActive;

        public SpeechTotals Speech => playground.Speech;

        public string MicrophoneName => playground.MicrophoneName;

        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            Started = true;
            await held;
            await playground.StartAsync(cancellationToken);
        }

        public ValueTask DisposeAsync() => playground.DisposeAsync();
    }
}
