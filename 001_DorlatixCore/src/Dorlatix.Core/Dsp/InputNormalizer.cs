namespace Dorlatix.Core.Dsp;

/// <summary>
/// The first stage of the capture path: it brings quiet speech up toward a target level, within a
/// maximum gain, and leaves blocks under the noise floor out of the level estimate.
/// </summary>
public sealed class InputNormalizer
{
    /// <summary>
    /// The gain comes down with this time constant whichever Response is chosen.
    /// </summary>
    private const double GainDownSeconds = 0.05;

    private readonly double _blockSeconds;
    private readonly double _envelopeSeconds;
    private readonly double _riseSeconds;
    private float _envelope;

    public float CurrentGain { get; private set; } = 1;

    public InputNormalizer(
        float targetDbfs = -20,
        float maxGainDb = 18,
        float noiseFloorDbfs = -55,
        double blockSeconds = 0.02,
        Response response = Response.Call)
    {
        TargetDbfs = targetDbfs;
        MaxGainDb = maxGainDb;
        NoiseFloorDbfs = noiseFloorDbfs;
        _blockSeconds = blockSeconds;
        if (response == Response.Room)
            _riseSeconds = _envelopeSeconds = 0.1;
        else
            (_envelopeSeconds, _riseSeconds) = (0.3, 0.5);
    }

    public float TargetDbfs { get; }

    public float MaxGainDb { get; }

    public float NoiseFloorDbfs { get; }

    public float[] Process(ReadOnlySpan<float> samples)
    {
        if (samples.IsEmpty)
            return [];
        var level = Pcm16.Rms(samples);
        // Blocks at or under the floor leave the envelope and gain alone but still get the current
        // gain. The 1e-9 guard keeps the log finite on silence.
        if (20 * MathF.Log10(MathF.Max(level, 1e-9f)) > NoiseFloorDbfs)
        {
            // The smoothing assumes every call carries blockSeconds of audio. With 20 ms blocks
            // and 0.3 s this is about 0.064 per block.
            var filter = (float)(1 - Math.Exp(-_blockSeconds / _envelopeSeconds));
            // The first block above the floor seeds the envelope directly.
            _envelope = _envelope == 0 ? level : _envelope + (level - _envelope) * filter;
            // Between unity and the maximum: the gain never attenuates, and 18 dB caps it near
            // 7.94. A target of 0.1 with an envelope of 0.025 asks for 4.
            var target = Math.Min(Math.Max(MathF.Pow(10, TargetDbfs / 20) / MathF.Max(_envelope, 1e-6f), 1), MathF.Pow(10, MaxGainDb / 20));
            var rate = (float)(1 - Math.Exp(-_blockSeconds / (target < CurrentGain ? GainDownSeconds : _riseSeconds)));
            CurrentGain += (target - CurrentGain) * rate;
        }
        // Always a new array; the input is never modified.
        var applied = samples.ToArray();
        // Within 0.001 of unity the samples pass unscaled and unclamped.
        if (MathF.Abs(CurrentGain - 1) <= 0.001f)
            return applied;
        for (var i = 0; i < applied.Length; i++)
            applied[i] = Math.Clamp(applied[i] * CurrentGain, -1f, 1f);
        return applied;
    }
    /// <summary>How quickly the gain follows the level.</summary>
    public enum Response
    {
        /// <summary>Up close: one voice at the microphone.</summary>
        Call,
        /// <summary>In the room: faster level tracking and gain rise.</summary>
        Room,
    }
}
