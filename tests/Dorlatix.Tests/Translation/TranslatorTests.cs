using Dorlatix.Core.Audio;
using Dorlatix.Core.Dsp;
using Dorlatix.Core.Translation;

namespace Dorlatix.Tests.Translation;

[Collection("Audio devices")]
public sealed class TranslatorTests(ServiceFixture service) : IClassFixture<ServiceFixture>, IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("dorlatix-translator-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    static float Peak(IEnumerable<float> samples) => samples.DefaultIfEmpty().Max(Math.Abs);

    [Fact]
    public async Task A_call_carries_audio_both_ways_through_the_cables_and_records_it()
    {
        var token = await service.TrialTokenAsync();
        service.SetAccount(token, account => account.SecondsRemaining = 600);
        var tone = Enumerable.Range(0, 48_000 * 4).Select(i => 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / 48_000)).ToArray();
        using var microphone = new FileInputEndpoint(new WavAudio(tone, 48_000), "microphone.wav");
        var speakerPath = Path.Combine(_folder, "speaker.wav");
        using var speaker = new FileOutputEndpoint(speakerPath, 48_000);
        // The call app: it records from the other end of CABLE Input and plays into Hi-Fi Cable Input.
        using var callMicrophone = new WasapiCaptureEndpoint(AudioDevices.Find("CABLE Output", AudioDeviceKind.Recording));
        using var callSpeaker = new WasapiRenderEndpoint(AudioDevices.Find("Hi-Fi Cable Input", AudioDeviceKind.Playback));
        var sent = new List<float>();
        callMicrophone.FramesAvailable = frames =>
        {
            lock (sent)
                sent.AddRange(frames.ToArray());
        };
        var played = 0;
        callSpeaker.Render = buffer =>
        {
            foreach (ref var sample in buffer)
                sample = 0.5f * MathF.Sin(2 * MathF.PI * 300 * played++ / 48_000f);
        };
        var config = new TranslatorConfig(new TranslationCredential.DorlatixToken(token), "en", "es")
        {
            MicrophoneEndpoint = microphone,
            SpeakerEndpoint = speaker,
            UseDriver = false,
        };
        var connect = TranslationSessionTests.To(service.Origin);
        var events = new EventLog<TranslatorEvent>();
        await using var translator = new Translator(config, null, (credential, options, label, time) =>
            new TranslationSession(credential, options, label, time, connect, (_, _) => throw new InvalidOperationException()), TimeProvider.System);
        translator.EventRaised += events.Add;
        callMicrophone.Start();
        callSpeaker.Start();

        await translator.StartAsync();
        await events.WaitFor<TranslatorEvent.StateChanged>(match: change => change.State == TranslatorState.Live);
        await translator.StartRecordingAsync(Path.Combine(_folder, "call.wav"));
        await events.WaitFor<TranslatorEvent.Balance>(match: balance => balance.SecondsRemaining <= 598);
        var recording = await translator.StopRecordingAsync();
        await translator.StopAsync();
        callSpeaker.Stop();
        callMicrophone.Stop();

        lock (sent)
            Assert.True(Peak(sent) > 0.3f);
        Assert.True(Peak(WavFile.Read(speakerPath).Samples) > 0.3f);
        Assert.True(recording!.Duration > TimeSpan.FromSeconds(0.5));
        Assert.True(File.Exists(recording.Path));
        Assert.Equal(0, translator.Drops(Direction.Outgoing).Capture);
    }
}
