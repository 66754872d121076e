using Dorlatix.Core.Audio;
using Dorlatix.Tests.App;
using Microsoft.Extensions.Time.Testing;
using NAudio.CoreAudioApi;
using NAudio.Wasapi.StandIn;
using static Dorlatix.Core.Audio.AudioDeviceKind;

namespace Dorlatix.Tests.Audio;

/// <summary>Runs over the endpoints of the shipped device file, one test at a time.</summary>
[Collection("Audio devices")]
public sealed class AudioDeviceTests
{
    const string Speakers = "Speakers (Realtek(R) Audio)";

    [Fact]
    public void Find_takes_an_id_an_exact_name_a_unique_part_or_the_system_default()
    {
        var speakers = AudioDevices.List(Playback).Single(device => device.Name == Speakers);

        Assert.Equal(speakers, AudioDevices.Find(speakers.Id, Playback));
        Assert.Equal(speakers, AudioDevices.Find("speakers (realtek(r) audio)", Playback));
        Assert.Equal(speakers, AudioDevices.Find("Realtek", Playback));
        Assert.Equal(speakers, AudioDevices.Find("System default", Playback));
        // The name before the adapter is exact, so it wins over "Hi-Fi Cable Input" holding it as a part.
        Assert.Equal("CABLE Input (VB-Audio Virtual Cable)", AudioDevices.Find("CABLE Input", Playback).Name);
        Assert.True(AudioDevices.FindVirtual(AudioDevices.List(Recording), "Hi-Fi Cable Output").IsVirtual);
    }

    [Fact]
    public void Find_throws_when_nothing_or_several_devices_match()
    {
        var missing = Assert.Throws<AudioDeviceNotFoundException>(() => AudioDevices.Find("Bluetooth", Playback));
        Assert.Equal(3, missing.Candidates.Count);

        var ambiguous = Assert.Throws<AmbiguousAudioDeviceException>(() => AudioDevices.Find("Cable In", Playback));
        Assert.Equal(2, ambiguous.Matches.Count);
    }

    [Fact]
    public void RealDefault_takes_the_default_for_calls_then_the_default_then_the_first_real_device()
    {
        static AudioDevice Device(string name, bool isDefault = false, bool forCalls = false, bool isVirtual = false)
            => new(name, name, Playback, isDefault, forCalls, isVirtual);
        var cable = Device("cable", isDefault: true, forCalls: true, isVirtual: true);
        var first = Device("first");
        var console = Device("console", isDefault: true);
        var calls = Device("calls", forCalls: true);

        Assert.Same(calls, AudioDevices.RealDefault([cable, first, console, calls], Playback));
        Assert.Same(console, AudioDevices.RealDefault([cable, first, console], Playback));
        Assert.Same(first, AudioDevices.RealDefault([cable, first], Playback));
        Assert.Null(AudioDevices.RealDefault([cable, first], Recording));
    }

    [Fact]
    public async Task A_tone_played_into_CABLE_Input_is_recorded_from_CABLE_Output()
    {
        var input = AudioDevices.Find("CABLE Input", Playback);
        var recording = AudioDevices.List(Recording);
        var output = CablePair.FindRecordingEnd(input, recording);
        Assert.Throws<ArgumentException>(() => CablePair.FindRecordingEnd(AudioDevices.Find(Speakers, Playback), recording));

        using var render = new WasapiRenderEndpoint(input);
        using var capture = new WasapiCaptureEndpoint(output);
        var rate = (float)render.SampleRate;
        var played = 0L;
        render.Render = buffer =>
        {
            for (var i = 0; i < buffer.Length; i++)
                buffer[i] = 0.5f * MathF.Sin(2 * MathF.PI * 1000 * (played++ % 48000) / rate);
        };
        var captured = new List<float>();
        capture.FramesAvailable = frames =>
        {
            lock (captured)
                captured.AddRange(frames.ToArray());
        };

        render.Start();
        capture.Start();
        await Task.Delay(500);
        capture.Stop();
        render.Stop();

        float[] late;
        lock (captured)
            late = [.. captured.Skip(captured.Count / 2)];
        Assert.True(late.Length > 4800);
        Assert.InRange(Math.Sqrt(late.Average(sample => sample * sample)), 0.3, 0.37);
    }

    [Fact]
    public async Task A_render_endpoint_stopped_by_its_device_plays_again_when_started()
    {
        var headphones = new StandInEndpoint { Id = "{0.0.0.00000000}.{headphones}", Name = "Headphones (USB Audio)", Flow = DataFlow.Render };
        StandInDevices.Add(headphones);
        try
        {
            using var render = new WasapiRenderEndpoint(AudioDevices.Find(headphones.Name, Playback));
            var (stopped, rendered) = (0, 0);
            render.Stopped += (_, e) => stopped += e.DeviceLost ? 1 : 0;
            render.Render = _ => Interlocked.Increment(ref rendered);
            render.Start();

            StandInDevices.Add(headphones with { State = DeviceState.Unplugged });
            await AppHarness.Until(() => Volatile.Read(ref stopped) == 1);
            StandInDevices.Add(headphones);
            render.Start();
            var before = Volatile.Read(ref rendered);
            await AppHarness.Until(() => Volatile.Read(ref rendered) > before + 5);
        }
        finally
        {
            StandInDevices.Remove(headphones.Id);
        }
    }

    [Fact]
    public void The_device_observer_fires_once_for_a_burst_of_changes()
    {
        var time = new FakeTimeProvider();
        using var observer = new AudioDeviceObserver(time);
        var changes = 0;
        observer.Changed += (_, _) => changes++;
        var headphones = new StandInEndpoint { Id = "{0.0.0.00000000}.{headphones}", Name = "Headphones (USB Audio)", Flow = DataFlow.Render };

        StandInDevices.Add(headphones);
        StandInDevices.Add(headphones with { State = DeviceState.Unplugged });
        StandInDevices.Remove(headphones.Id);
        time.Advance(AudioDeviceObserver.DebounceWindow - TimeSpan.FromMilliseconds(1));
        Assert.Equal(0, changes);

        time.Advance(TimeSpan.FromSeconds(1));
        Assert.Equal(1, changes);
    }
}
