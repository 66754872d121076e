namespace Dorlatix.Core.Dsp;

/// <summary>
/// Mixes the original voice under the output, lowering it while a
/// translation is playing and bringing it back once a hold has passed.
/// </summary>
public sealed class Ducker
{
    readonly float _attackCoefficient;
    readonly float _releaseCoefficient;
    readonly int _holdFrames;
    float _idleGain;
    float _duckGain;
    float _gain;
    int _holdRemaining;

    /// <param name="idleDb">The original's level while no translation plays.</param>
    /// <param name="duckDb">The original's level under a translation; null keeps the idle level.</param>
    public Ducker(
        double idleDb,
        double? duckDb,
        double sampleRate,
        double attackSeconds = 0.02,
        double holdSeconds = 0.25,
        double releaseSeconds = 0.3)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);

        SetLevels(idleDb, duckDb);
        // A one-pole smoother: 0.02 s at 48 kHz spans 960 samples, a coefficient of about 0.00104.
        // It covers about 63% of the gap in that time.
        _attackCoefficient = (float)(1 - Math.Exp(-1 / (attackSeconds * sampleRate)));
        _releaseCoefficient = (float)(1 - Math.Exp(-1 / (releaseSeconds * sampleRate)));
        // 0.25 s at 48 kHz is 12,000 frames.
        _holdFrames = (int)(holdSeconds * sampleRate);
        _gain = _idleGain;
    }

    public float IdleGain => Volatile.Read(ref _idleGain);

    public float DuckGain => Volatile.Read(ref _duckGain);

    /// <summary>The gain applied to the last frame mixed.</summary>
    public float CurrentGain => _gain;

    /// <summary>Changes both levels; safe to call from another thread.</summary>
    public void SetLevels(double idleDb, double? duckDb)
    {
        // Decibels to linear gain: -6 dB gives about 0.501.
        var idle = (float)Math.Pow(10, idleDb / 20);
        var duck = duckDb is { } db ? (float)Math.Pow(10, db / 20) : idle;
        Volatile.Write(ref _idleGain, idle);
        Volatile.Write(ref _duckGain, duck);
    }

    /// <summary>
    /// Adds <paramref name="original"/> into <paramref name="output"/> at the
    /// current gain, clamped to full scale.
    /// </summary>
    public void Mix(ReadOnlySpan<float> original, Span<float> output, bool translationActive)
    {
        // The original must hold at least output.Length samples, or the slice throws.
        original = original[..output.Length];
        // Both levels are read once, so a SetLevels during the block cannot split it between old
        // and new values.
        var idle = IdleGain;
        var duck = DuckGain;
        if (translationActive)
        {
            // Each active block restarts the hold; the countdown carries over between blocks.
            _holdRemaining = _holdFrames;
        }

        for (var i = 0; i < output.Length; i++)
        {
            float target;
            if (_holdRemaining > 0)
            {
                _holdRemaining--;
                target = duck;
            }
            else
            {
                target = idle;
            }

            // Falling gain moves at the attack rate and rising gain at the release rate.
            _gain += (target - _gain) * (target < _gain ? _attackCoefficient : _releaseCoefficient);
            output[i] = Math.Clamp(output[i] + original[i] * _gain, -1f, 1f);
        }
    }
}
