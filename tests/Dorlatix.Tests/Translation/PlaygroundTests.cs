using Dorlatix.Core.Audio;
using Dorlatix.Core.Dsp;
using Dorlatix.Core.Translation;

namespace Dorlatix.Tests.Translation;

public sealed class PlaygroundTests(ServiceFixture service) : IClassFixture<ServiceFixture>, IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("dorlatix-playground-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task Out_of_minutes_the_playground_stops_instead_of_passing_the_microphone_through()
    {
        var token = await service.TrialTokenAsync();
        service.SetAccount(token, account => account.SecondsRemaining = 1);
        var tone = Enumerable.Range(0, 48_000 * 4).Select(i => 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / 48_000)).ToArray();
        using var microphone = new FileInputEndpoint(new WavAudio(tone, 48_000), "microphone.wav");
        using var speaker = new FileOutputEndpoint(Path.Combine(_folder, "speaker.wav"), 48_000);
        var config = new TranslatorConfig(new TranslationCredential.DorlatixToken(token), "en", "es")
        {
            MicrophoneEndpoint = microphone,
            SpeakerEndpoint = speaker,
        };
        var connect = TranslationSessionTests.To(service.Origin);
        await using var playground = new Playground(config, null, (credential, options, label, time) =>
            new TranslationSession(credential, options, label, time, connect, (_, _) => throw new InvalidOperationException()));
        var events = new EventLog<TranslatorEvent>();
        playground.EventRaised += events.Add;

        await playground.StartAsync();
        await events.WaitFor<TranslatorEvent.StateChanged>(match: change => change.State == TranslatorState.Idle);

        var states = events.Seen.OfType<TranslatorEvent.StateChanged>().Select(change => change.State);
        Assert.Equal([TranslatorState.Starting, TranslatorState.Connecting, TranslatorState.Live, TranslatorState.OutOfMinutes,
            TranslatorState.Stopping, TranslatorState.Idle], states);
        Assert.Equal(0, events.Seen.OfType<TranslatorEvent.Balance>().Last().SecondsRemaining);
        Assert.InRange(playground.Speech.Mine, 1, 4);
    }
}
