using System.Buffers.Binary;
using Dorlatix.Core.Audio;
using Dorlatix.Core.Dsp;
using Microsoft.Extensions.Time.Testing;
using NAudio.Wave;

namespace Dorlatix.Tests.Audio;

public sealed class AudioEndpointTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("dorlatix-audio-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Theory]
    [InlineData(16, false)]
    [InlineData(24, false)]
    [InlineData(32, false)]
    [InlineData(32, true)]
    public void DeviceFormat_carries_mono_through_each_layout(int bits, bool isFloat)
    {
        var format = DeviceFormat.From(isFloat ? WaveFormat.CreateIeeeFloatWaveFormat(48000, 2) : new WaveFormat(48000, bits, 2));
        float[] mono = [0f, 0.5f, -0.5f, 0.999f];
        var bytes = new byte[mono.Length * format.BlockAlign];

        format.FromMono(mono, bytes);
        var back = new float[mono.Length];

        Assert.Equal(bits / 4, format.BlockAlign);
        Assert.Equal(mono.Length, format.ToMono(bytes, back));
        for (var i = 0; i < mono.Length; i++)
            Assert.Equal(mono[i], back[i], 1e-4);
    }

    [Fact]
    public void DeviceFormat_averages_the_channels_reads_extensible_formats_and_refuses_others()
    {
        var pcm = DeviceFormat.From(new WaveFormat(44100, 16, 2));
        var frame = new byte[4];
        BinaryPrimitives.WriteInt16LittleEndian(frame, 16384);
        BinaryPrimitives.WriteInt16LittleEndian(frame.AsSpan(2), -8192);
        var mono = new float[1];
        pcm.ToMono(frame, mono);

        Assert.Equal(0.125f, mono[0], 1e-6);
        Assert.Equal("48000 Hz, 32-bit float, 2 channels", DeviceFormat.From(new WaveFormatExtensible(48000, 32, 2, true, 32, 3)).ToString());
        Assert.Throws<UnsupportedFormatException>(() => DeviceFormat.From(new WaveFormat(48000, 8, 1)));
    }

    [Fact]
    public void FileInputEndpoint_delivers_20_ms_frames_on_its_clock_and_then_the_end()
    {
        var path = Path.Combine(_folder, "in.wav");
        WavFile.WritePcm16(Enumerable.Repeat(0.25f, 1600).ToArray(), 16000, path);
        var time = new FakeTimeProvider();
        using var input = new FileInputEndpoint(path, timeProvider: time);
        var frames = new List<int>();
        var ended = 0;
        input.FramesAvailable = samples => frames.Add(samples.Length);
        input.EndOfFile += (_, _) => ended++;

        input.Start();
        time.Advance(TimeSpan.FromMilliseconds(40));
        Assert.Equal([320, 320], frames);

        time.Advance(TimeSpan.FromMilliseconds(100));
        Assert.Equal(5, frames.Count);
        Assert.Equal(1, ended);
    }

    [Fact]
    public void FileOutputEndpoint_pulls_on_its_clock_and_writes_the_wav_when_stopped()
    {
        var path = Path.Combine(_folder, "out", "speaker.wav");
        var time = new FakeTimeProvider();
        using var output = new FileOutputEndpoint(path, 16000, time);
        output.Render = buffer => buffer.Fill(0.25f);

        output.Start();
        time.Advance(TimeSpan.FromMilliseconds(100));
        output.Stop();

        var wav = WavFile.Read(path);
        Assert.Equal(1600, wav.Samples.Length);
        Assert.Equal(16000d, wav.SampleRate);
        Assert.All(wav.Samples, sample => Assert.Equal(0.25f, sample, 1e-3));
    }
}
