using NAudio.Dsp;

namespace Dorlatix.Core.Dsp;

/// <summary>Sinc resampler for a single channel of float audio. At equal rates it is a copy.</summary>
public sealed class SincResampler
{
    /// <summary>Length of the sinc filter.</summary>
    private const int SincSize = 64;
    private const int SincInterpolation = 32;
    private readonly WdlResampler? _resampler;

    public SincResampler(double inputRate, double outputRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inputRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outputRate);
        InputRate = inputRate;
        OutputRate = outputRate;
        // This is an exact comparison. Only identical rates skip the resampler.
        if (inputRate != outputRate)
        {
            _resampler = new WdlResampler();
            _resampler.SetMode(true, 0, true, SincSize, SincInterpolation);
            // In feed mode ResamplePrepare takes an input frame count, which the loop in Process
            // relies on.
            _resampler.SetFeedMode(true);
            _resampler.SetRates(inputRate, outputRate);
            _resampler.Reset(0);
        }
    }

    public double InputRate { get; }
    public double OutputRate { get; }

    /// <summary>True when the two rates were equal and input is copied straight through.</summary>
    public bool IsIdentity => _resampler == null;

    /// <summary>The most output frames a call with <paramref name="count"/> input frames can produce;
    /// the +2 accommodates rounding up.</summary>
    public int MaxOutput(int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        // The extra SincSize covers frames the filter still holds from earlier calls. For 48000 to
        // 44100 with 1024 frames, 1088 × 0.91875 = 999.6, rounded up to 1000, plus 2 gives 1002.
        return (IsIdentity ? count : (int)Math.Ceiling((count + SincSize) * OutputRate / InputRate) + 2);
    }

    /// <remarks>
    /// Feeds the input in the pieces the resampler asks for, until all of it has been consumed.
    /// </remarks>
    public int Process(ReadOnlySpan<float> input, Span<float> output)
    {
        // This is checked before the identity copy, so equal rates also need room for the whole
        // input.
        if (output.Length < MaxOutput(input.Length))
        {
            throw new ArgumentException("Output is shorter than MaxOutput(input.Length).", nameof(output));
        }

        if (_resampler == null)
        {
            input.CopyTo(output);
            return input.Length;
        }

        int outCount = 0, consumed = 0;
        while (consumed < input.Length)
        {
            int inAvailable = input.Length - consumed;
            // Clamped because the resampler may ask for more than is left, and only these frames
            // are copied and reported.
            int want = Math.Min(_resampler.ResamplePrepare(inAvailable, 1, out Span<float> region), inAvailable);
            input.Slice(consumed, want).CopyTo(region);
            outCount += _resampler.ResampleOut(output[outCount..], want, output.Length - outCount, 1);
            consumed += want;
        }
        return outCount;
    }

    public int Drain(Span<float> output)
    {
        if (_resampler == null)
        {
            return 0;   // Nothing was delayed, nothing to flush.
        }
        // Flushes output still held in the filter after the last Process call.
        _resampler.ResamplePrepare(SincSize, 1, out _);
        return _resampler.ResampleOut(output, 0, output.Length, 1);
    }

    /// <summary>For muting a lane.</summary>
    public void Reset() => _resampler?.Reset(0);
}
