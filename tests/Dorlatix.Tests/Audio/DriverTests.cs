using System.Runtime.CompilerServices;
using Dorlatix.AudioDriver;
using Dorlatix.Core.Audio;
using Dorlatix.Core.Dsp;
using Dorlatix.Core.Translation;
using Dorlatix.Tests.Translation;
using Microsoft.Extensions.Time.Testing;

namespace Dorlatix.Tests.Audio;

/// <summary>
/// Off Windows a pipe is a socket in the temp folder, fixed by the first pipe the process touches.
/// Before any test runs, the run takes a temp folder of its own, so that its driver stand-ins (and
/// the driver endpoints the Windows-audio stand-in lists) stay apart from other runs and from a
/// driver stand-in left serving.
/// </summary>
internal static class RunTempFolder
{
    [ModuleInitializer]
    internal static void Use()
    {
        var folder = Directory.CreateTempSubdirectory("dorlatix-tests-").FullName;
        Environment.SetEnvironmentVariable("TMPDIR", folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(folder, recursive: true);
    }
}

/// <summary>The driver's pipe is one per machine, so these run apart from every other test.</summary>
[CollectionDefinition(nameof(DriverTests), DisableParallelization = true)]
[Collection(nameof(DriverTests))]
public sealed class DriverTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("dorlatix-driver-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Open_without_the_driver_is_not_installed()
    {
        var error = Record.Exception(() => DorlatixAudioDriver.Open());

        Assert.True(DorlatixAudioDriver.IsNotInstalled(error!));
    }

    [Fact]
    public void A_second_open_finds_the_channel_in_use()
    {
        using var driver = DriverStandIn.Start();
        using var channel = DorlatixAudioDriver.Open();

        Assert.Throws<UnauthorizedAccessException>(() => DorlatixAudioDriver.Open());
    }

    [Fact]
    public async Task A_driver_that_stops_mid_stream_loses_the_channel()
    {
        var driver = DriverStandIn.Start();
        using var channel = DorlatixAudioDriver.Open();
        using var output = new DorlatixDriverOutputEndpoint(channel);
        var stopped = new TaskCompletionSource<EndpointStoppedEventArgs>();
        output.Stopped += (_, args) => stopped.TrySetResult(args);
        output.Start();
        await Task.Delay(100);

        driver.Dispose();

        Assert.True((await stopped.Task.WaitAsync(TimeSpan.FromSeconds(5))).DeviceLost);
        Assert.True(DorlatixDriverPacer.IsLost(Record.Exception(() => channel.GetStatus())!));
    }

    [Fact]
    public async Task A_tone_crosses_both_cables_and_the_counters_see_the_streams()
    {
        using var driver = DriverStandIn.Start();
        var (capture, render) = CallApp(await DriverEndpointsAsync());
        using var channel = DorlatixAudioDriver.Open();
        using var driverOutput = new DorlatixDriverOutputEndpoint(channel);
        using var driverInput = new DorlatixDriverInputEndpoint(channel);
        driverOutput.Render = Tone(driverOutput.SampleRate);
        render.Render = Tone(render.SampleRate);
        var microphone = new FloatRingBuffer(96_000);
        var speaker = new FloatRingBuffer(96_000);
        capture.FramesAvailable = frames => microphone.Write(frames);
        driverInput.FramesAvailable = frames => speaker.Write(frames);

        driverOutput.Start();
        render.Start();
        capture.Start();
        driverInput.Start();
        await Task.Delay(1000);
        var status = channel.GetStatus();
        capture.Dispose();
        render.Dispose();
        driverInput.Stop();

        Assert.True(ToneDetector.Measure(microphone.Drain()[^24_000..], 1000, capture.SampleRate).SnrDb > 30);
        Assert.True(ToneDetector.Measure(speaker.Drain()[^24_000..], 1000, driverInput.SampleRate).SnrDb > 30);
        Assert.Equal((1u, 1u), (status.Microphone.StreamsRunning, status.Speaker.StreamsRunning));
        Assert.True(status.Microphone.BytesRead > 0 && status.Speaker.BytesRead > 0);
    }

    [Fact]
    public async Task A_translator_on_the_driver_carries_the_call_through_both_cables()
    {
        using var driver = DriverStandIn.Start();
        var (callMicrophone, callSpeaker) = CallApp(await DriverEndpointsAsync());
        var tone = new float[48_000 * 4];
        Tone(48_000)(tone);
        using var microphone = new FileInputEndpoint(new WavAudio(tone, 48_000), "microphone.wav");
        var speakerPath = Path.Combine(_folder, "speaker.wav");
        using var speaker = new FileOutputEndpoint(speakerPath, 48_000);
        var heard = new FloatRingBuffer(96_000);
        callMicrophone.FramesAvailable = frames => heard.Write(frames);
        callSpeaker.Render = Tone(callSpeaker.SampleRate);
        await using var translator = new Translator(OnDriver(microphone, speaker));
        callMicrophone.Start();
        callSpeaker.Start();

        await translator.StartAsync(passthrough: true);
        await Task.Delay(1000);
        await translator.StopAsync();
        speaker.Stop();
        callMicrophone.Dispose();
        callSpeaker.Dispose();

        Assert.True(translator.UsesDriver);
        Assert.True(heard.Drain().Max(Math.Abs) > 0.1f);
        Assert.True(WavFile.Read(speakerPath).Samples.Max(Math.Abs) > 0.1f);
    }

    [Fact]
    public async Task A_translator_on_the_driver_sees_the_call_app_stop_playing()
    {
        using var driver = DriverStandIn.Start();
        var (callMicrophone, callSpeaker) = CallApp(await DriverEndpointsAsync());
        using var microphone = new FileInputEndpoint(new WavAudio(new float[48_000], 48_000), "microphone.wav");
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        await using var translator = new Translator(OnDriver(microphone, new FileOutputEndpoint(Path.Combine(_folder, "speaker.wav"), 48_000)), time);
        var events = new EventLog<TranslatorEvent>();
        translator.EventRaised += events.Add;
        callMicrophone.Start();
        callSpeaker.Start();
        await translator.StartAsync(passthrough: true);

        callSpeaker.Dispose();
        await Task.Delay(100);
        for (var second = 0; second < 20; second++)
        {
            time.Advance(TimeSpan.FromSeconds(1));
            await translator.WhenIdleAsync();
        }
        callMicrophone.Dispose();

        Assert.Equal(new TranslatorEvent.VirtualDevicesUnused(false, true), events.Seen.OfType<TranslatorEvent.VirtualDevicesUnused>().Single());
    }

    private static TranslatorConfig OnDriver(IAudioInputEndpoint microphone, IAudioOutputEndpoint speaker) =>
        new(new TranslationCredential.DorlatixToken("token"), "en", "es")
        {
            MicrophoneEndpoint = microphone,
            SpeakerEndpoint = speaker,
            UseDriver = true,
        };

    // The call app's streams: it records "Dorlatix Microphone" and plays into "Dorlatix Speaker".
    private static (WasapiCaptureEndpoint, WasapiRenderEndpoint) CallApp(IReadOnlyList<AudioDevice> devices) =>
        (new WasapiCaptureEndpoint(AudioDevices.FindVirtual(devices, "Dorlatix Microphone")),
            new WasapiRenderEndpoint(AudioDevices.FindVirtual(devices, "Dorlatix Speaker")));

    // The Windows-audio stand-in lists the driver's endpoints once it sees the driver serving.
    private static async Task<IReadOnlyList<AudioDevice>> DriverEndpointsAsync()
    {
        for (var tries = 0; ; tries++)
        {
            var devices = AudioDevices.List();
            if (devices.Count(device => device.Name.StartsWith("Dorlatix", StringComparison.Ordinal)) == 2 || tries == 50)
            {
                return devices;
            }
            await Task.Delay(100);
        }
    }

    private static AudioRenderCallback Tone(double sampleRate)
    {
        var phase = 0.0;
        return buffer =>
        {
            for (var i = 0; i < buffer.Length; i++)
            {
                buffer[i] = 0.5f * (float)Math.Sin(phase);
                phase += 2 * Math.PI * 1000 / sampleRate;
            }
        };
    }
}
