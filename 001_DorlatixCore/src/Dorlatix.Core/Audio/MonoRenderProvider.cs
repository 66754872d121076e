using NAudio.Wave;
using Dorlatix.Core.Dsp;

namespace Dorlatix.Core.Audio;

/// <summary>
/// Adapts mono frame generation to interleaved native PCM or 32-bit float audio.
/// </summary>
/// <remarks>
/// The render callback is fetched from the source once per read, on the player's thread, and
/// used for every chunk of that read; a null result renders silence.
/// </remarks>
internal sealed class MonoRenderProvider : IWaveProvider
{
    private readonly DeviceFormat _format;
    private readonly Func<AudioRenderCallback?> _source;
    private readonly float[] _mono;

    public MonoRenderProvider(WaveFormat waveFormat, Func<AudioRenderCallback?> source, int chunkFrames)
    {
        ArgumentNullException.ThrowIfNull(waveFormat);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(chunkFrames);
        WaveFormat = waveFormat;
        _format = DeviceFormat.From(waveFormat);
        _source = source;
        _mono = new float[chunkFrames];
    }

    /// <inheritdoc />
    public WaveFormat WaveFormat { get; }

    /// <summary>The interleaved layout the provider converts into.</summary>
    public DeviceFormat Format => _format;

    /// <inheritdoc />
    public int Read(Span<byte> buffer)
    {
        var blockAlign = _format.BlockAlign;
        // Trailing bytes short of a whole block are left untouched, and the return value excludes
        // them.
        var frames = buffer.Length / blockAlign;
        // Fetched once, so a callback swapped mid-read takes effect on the next read.
        var render = _source();
        var done = 0;
        while (done < frames)
        {
            // For example, 1024 frames with a 480-frame chunk run as 480, 480, then 64.
            var chunk = _mono.AsSpan(0, Math.Min(frames - done, _mono.Length));
            // Cleared so a null callback converts silence.
            chunk.Clear();
            render?.Invoke(chunk);
            _format.FromMono(chunk, buffer.Slice(done * blockAlign));
            done += chunk.Length;
        }
        return frames * blockAlign;
    }
}
