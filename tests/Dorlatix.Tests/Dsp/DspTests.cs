using Dorlatix.Core.Dsp;
using Microsoft.Extensions.Time.Testing;

namespace Dorlatix.Tests.Dsp;

public sealed class DspTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("dorlatix-dsp-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    static float[] Tone(double hz, double rate, int count, float amplitude = 0.5f)
        => [.. Enumerable.Range(0, count).Select(i => amplitude * (float)Math.Sin(2 * Math.PI * hz * i / rate))];

    static float[] Ramp(int count) => [.. Enumerable.Range(0, count).Select(i => i / 1000f)];

    static int RisingCrossings(ReadOnlySpan<float> samples)
    {
        int count = 0;
        for (int i = 1; i < samples.Length; i++)
            if (samples[i - 1] < 0 && samples[i] >= 0) count++;
        return count;
    }

    [Fact]
    public void A_written_wav_reads_back_with_its_samples_rate_and_header()
    {
        var path = Path.Combine(_folder, "tone.wav");
        var tone = Tone(440, 16000, 1600);
        WavFile.WritePcm16(tone, 16000, path);

        var audio = WavFile.Read(path);
        Assert.Equal(16000, audio.SampleRate);
        Assert.Equal(0.1, audio.Duration, 6);
        Assert.All(tone.Zip(audio.Samples), pair => Assert.Equal(pair.First, pair.Second, 1e-4f));
        Assert.Equal(new WavInfo(16000, 1, 16, 1600), WavFile.ReadInfo(path));
    }

    [Fact]
    public void A_stereo_file_reads_as_the_mean_of_its_channels()
    {
        var file = new byte[WavFile.HeaderSize + 8];
        WavFile.WriteHeader(file, channels: 2, 8000, dataBytes: 8);
        Pcm16.Encode([0.5f, 0f, -0.25f, 0.25f], file.AsSpan(WavFile.HeaderSize));

        Assert.Equal([0.25f, 0f], WavFile.Parse(file).Samples, (a, b) => Math.Abs(a - b) < 1e-4f);
    }

    [Fact]
    public void A_data_size_of_zero_means_the_rest_of_a_growing_recording()
    {
        var path = Path.Combine(_folder, "growing.wav");
        var file = new byte[WavFile.HeaderSize + 200];
        WavFile.WriteHeader(file, channels: 1, 16000, dataBytes: 0);
        File.WriteAllBytes(path, file);

        Assert.Equal(100, WavFile.ReadInfo(path)!.Frames);
    }

    [Fact]
    public void A_file_that_is_not_a_wav_throws_on_read_and_has_no_info()
    {
        var path = Path.Combine(_folder, "notes.wav");
        File.WriteAllText(path, "not audio at all, only words");

        Assert.Throws<WavFormatException>(() => WavFile.Read(path));
        Assert.Null(WavFile.ReadInfo(path));
        Assert.Null(WavFile.ReadInfo(Path.Combine(_folder, "missing.wav")));
    }

    [Fact]
    public void A_resampled_tone_keeps_its_frequency_and_the_rate_ratio_of_its_length()
    {
        var resampler = new SincResampler(48000, 16000);
        var input = Tone(1000, 48000, 48000);
        var output = new float[resampler.MaxOutput(input.Length) + 1024];

        int count = resampler.Process(input, output);
        count += resampler.Drain(output.AsSpan(count));

        Assert.InRange(count, 15900, 16100);
        Assert.InRange(RisingCrossings(output.AsSpan(4000, 8000)), 499, 501);
    }

    [Fact]
    public void At_equal_rates_the_resampler_copies()
    {
        var resampler = new SincResampler(16000, 16000);
        var input = Ramp(100);
        var output = new float[100];

        Assert.Equal(100, resampler.Process(input, output));
        Assert.Equal(input, output);
        Assert.Throws<ArgumentException>(() => resampler.Process(input, new float[99]));
    }

    [Fact]
    public void The_gate_closes_only_after_the_hold_of_silence_and_a_sound_restarts_the_hold()
    {
        var time = new FakeTimeProvider();
        var gate = new SilenceGate(time, -50f, holdSeconds: 30);

        Assert.Equal(SilenceGate.Transition.None, gate.Update(-60));
        time.Advance(TimeSpan.FromSeconds(20));
        Assert.Equal(SilenceGate.Transition.None, gate.Update(-40));
        time.Advance(TimeSpan.FromSeconds(29));
        Assert.Equal(SilenceGate.Transition.None, gate.Update(-60));
        time.Advance(TimeSpan.FromSeconds(1));
        Assert.Equal(SilenceGate.Transition.Closed, gate.Update(-60));
        Assert.True(gate.IsClosed);
    }

    [Fact]
    public void The_gate_opens_on_the_first_sound_and_totals_the_time_it_held_back()
    {
        var time = new FakeTimeProvider();
        var gate = new SilenceGate(time, -50f, holdSeconds: 10);
        Assert.Equal("", gate.Summary);
        gate.Update(-60);
        time.Advance(TimeSpan.FromSeconds(10));
        gate.Update(-60);
        time.Advance(TimeSpan.FromSeconds(12));

        Assert.Equal(SilenceGate.Transition.Opened, gate.Update(-30));
        time.Advance(TimeSpan.FromSeconds(5));
        Assert.Equal("silence gate held back 12.0s of audio (1 closure)", gate.Summary);
    }

    [Fact]
    public void The_jitter_buffer_stays_silent_until_prefilled()
    {
        var buffer = new JitterBuffer(1000, prefill: 100, maxDepth: 300);
        var destination = new float[10];
        buffer.Write(Ramp(50));
        Assert.Equal(0, buffer.Read(destination));
        Assert.All(destination, sample => Assert.Equal(0f, sample));

        buffer.Write(Ramp(50));
        Assert.Equal(10, buffer.Read(destination));
    }

    [Fact]
    public void A_backlog_past_the_maximum_depth_is_dropped_down_to_the_prefill()
    {
        var buffer = new JitterBuffer(1000, prefill: 100, maxDepth: 300);
        buffer.Write(Ramp(400));
        var destination = new float[10];

        buffer.Read(destination);
        Assert.Equal(0.3f, destination[0]);
        Assert.Equal(300, buffer.DroppedFrames);
        Assert.Equal(90, buffer.Available);
    }

    static (JitterBuffer Buffer, float[] Destination) PlayedDry(bool endPhrase = false)
    {
        var buffer = new JitterBuffer(1000, prefill: 0, maxDepth: 500, hold: 30, resumeWithin: 20);
        var destination = new float[10];
        buffer.Write(Ramp(10));
        if (endPhrase)
            buffer.EndPhrase();
        while (buffer.Read(destination) == 0) { }
        Assert.Equal(0, buffer.Read(destination));
        return (buffer, destination);
    }

    [Fact]
    public void A_dry_inside_a_phrase_resumes_at_once_when_the_ring_refills()
    {
        var (buffer, destination) = PlayedDry();
        buffer.Write(Ramp(10));
        Assert.Equal(10, buffer.Read(destination));
    }

    [Fact]
    public void A_dry_past_the_grace_or_after_a_phrase_end_waits_for_the_hold_again()
    {
        var (late, destination) = PlayedDry();
        late.Read(destination);
        late.Read(destination);
        late.Write(Ramp(10));
        Assert.Equal(0, late.Read(destination));

        var ended = PlayedDry(endPhrase: true).Buffer;
        ended.Write(Ramp(10));
        Assert.Equal(0, ended.Read(destination));
    }

    [Fact]
    public void Quiet_speech_is_raised_toward_the_target_but_never_past_the_maximum_gain()
    {
        var normalizer = new InputNormalizer(targetDbfs: -20, maxGainDb: 18);
        var quiet = Tone(200, 16000, 320, amplitude: 0.01f * MathF.Sqrt(2));
        for (int i = 0; i < 500; i++)
            normalizer.Process(quiet);

        Assert.InRange(normalizer.CurrentGain, 7.8f, MathF.Pow(10, 18 / 20f));
        Assert.Equal(quiet[10] * normalizer.CurrentGain, normalizer.Process(quiet)[10], 1e-5f);
    }

    [Fact]
    public void Blocks_under_the_noise_floor_leave_the_gain_and_samples_alone()
    {
        var normalizer = new InputNormalizer(noiseFloorDbfs: -55);
        var hiss = Tone(200, 16000, 320, amplitude: 0.001f);
        for (int i = 0; i < 100; i++)
            Assert.Equal(hiss, normalizer.Process(hiss));
        Assert.Equal(1f, normalizer.CurrentGain);
    }

    [Fact]
    public void The_room_response_raises_the_gain_faster_than_the_call_response()
    {
        var call = new InputNormalizer();
        var room = new InputNormalizer(response: InputNormalizer.Response.Room);
        var quiet = Tone(200, 16000, 320, amplitude: 0.02f);
        for (int i = 0; i < 10; i++)
        {
            call.Process(quiet);
            room.Process(quiet);
        }
        Assert.True(room.CurrentGain > call.CurrentGain);
    }

    [Fact]
    public void The_original_ducks_under_a_translation_and_the_mix_clamps_to_full_scale()
    {
        var ducker = new Ducker(idleDb: 0, duckDb: -20, sampleRate: 1000);
        var output = new float[200];
        ducker.Mix(Enumerable.Repeat(1f, 200).ToArray(), output, translationActive: true);

        Assert.Equal(0.1f, ducker.CurrentGain, 1e-3f);
        var loud = new[] { 0.95f };
        ducker.Mix([1f], loud, translationActive: false);
        Assert.Equal(1f, loud[0]);
    }

    [Fact]
    public void After_a_translation_the_duck_holds_then_releases_to_the_idle_level()
    {
        var ducker = new Ducker(idleDb: 0, duckDb: -20, sampleRate: 1000, holdSeconds: 0.25);
        ducker.Mix(new float[200], new float[200], translationActive: true);
        ducker.Mix(new float[40], new float[40], translationActive: false);
        Assert.Equal(0.1f, ducker.CurrentGain, 1e-3f);

        ducker.Mix(new float[3000], new float[3000], translationActive: false);
        Assert.Equal(1f, ducker.CurrentGain, 1e-3f);
    }

    [Fact]
    public void Without_a_duck_level_the_original_stays_at_the_idle_level()
    {
        var ducker = new Ducker(idleDb: -6, duckDb: null, sampleRate: 1000);
        Assert.Equal(ducker.IdleGain, ducker.DuckGain);
    }

    [Fact]
    public void Recordings_are_named_by_local_time_and_languages_and_listed_with_them()
    {
        var at = new DateTimeOffset(2026, 5, 10, 3, 14, 15, TimeZoneInfo.Local.GetUtcOffset(new DateTime(2026, 5, 10, 3, 14, 15)));
        var path = Recordings.NewFilePath(_folder, "ja", "en", at);
        Assert.Equal(Path.Combine(_folder, "Dorlatix 2026-05-10 03.14.15 ja→en.wav"), path);
        WavFile.WritePcm16(new float[8000], 16000, path);
        File.WriteAllText(Path.Combine(_folder, "other.wav"), "x");

        var listed = Recordings.List(_folder).OrderBy(file => file.Path, StringComparer.Ordinal).ToList();
        Assert.Equal(("ja→en", TimeSpan.FromSeconds(0.5)), (listed[0].Languages, listed[0].Duration));
        Assert.Equal((null, TimeSpan.Zero), (listed[1].Languages, listed[1].Duration));
        Assert.Empty(Recordings.List(Path.Combine(_folder, "absent")));
    }
}
