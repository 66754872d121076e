using System.Globalization;

namespace Dorlatix.Core.Dsp;

/// <summary>
/// Holds back silence: delays closing the gate, but never opening it (attack is immediate). The gate
/// closes once every level reading has been at or below <see cref="ThresholdDb"/> for
/// <see cref="HoldSeconds"/>, and opens again on the first reading above it.
/// </summary>
public sealed class SilenceGate(TimeProvider? timeProvider = null, float thresholdDb = -50f, double holdSeconds = 30)
{
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;
    private double _completedClosedSeconds;
    private DateTimeOffset? _lastLoudAt;
    private DateTimeOffset? _closedAt;

    /// <summary>Level in dBFS; a reading above it counts as sound.</summary>
    public float ThresholdDb { get; set; } = thresholdDb;
    /// <summary>How long it must have been silent before the gate closes.</summary>
    public double HoldSeconds { get; set; } = holdSeconds;
    public bool IsClosed { get; private set; }
    /// <summary>How many times it has closed — the count behind <see cref="Summary"/>.</summary>
    public int Closures { get; private set; }

    /// <summary>Seconds the gate has been closed in total, including the current closed spell up to
    /// now.</summary>
    public double ClosedSeconds
    {
        get
        {
            DateTimeOffset now = _time.GetUtcNow();
            return _completedClosedSeconds + (_closedAt is { } since ? (now - since).TotalSeconds : 0);
        }
    }

    /// <summary>"silence gate held back 12.0s of audio (1 closure)". <c>""</c> until the gate has
    /// closed at least once.</summary>
    public string Summary => Closures <= 0
        ? ""
        : string.Create(CultureInfo.InvariantCulture,
            $"silence gate held back {ClosedSeconds:F1}s of audio ({Closures} closure{(Closures == 1 ? "" : "s")})");

    /// <summary>What a level reading changed, if anything — for the caller's log file.</summary>
    public Transition Update(float levelDb)
    {
        DateTimeOffset now = _time.GetUtcNow();

        // A reading exactly at the threshold counts as silence.
        if (levelDb > ThresholdDb)
        {
            // This is stamped on every loud reading, open or closed, so each one restarts the
            // hold.
            _lastLoudAt = now;
            if (!IsClosed)
            {
                return Transition.None;
            }

            IsClosed = false;
            if (_closedAt is { } since)
            {
                // Add this closed spell to the total.
                _completedClosedSeconds += (now - since).TotalSeconds;
            }
            // Cleared so ClosedSeconds stops adding a live spell that is now in the total.
            _closedAt = null;
            return Transition.Opened;
        }
        else
        {
            // With no loud reading yet, the hold counts from the first quiet reading, so even a
            // silent start waits HoldSeconds.
            _lastLoudAt ??= now;
            // Once closed, further quiet readings change nothing. While open, the gate closes when
            // HoldSeconds have passed since the last loud reading. With a hold of 30, loud at 0s,
            // a quiet reading at 29.9s leaves it open and one at 30s closes it.
            if (IsClosed || (now - _lastLoudAt.Value).TotalSeconds < HoldSeconds)
            {
                return Transition.None;
            }

            IsClosed = true;
            _closedAt = now;
            Closures++;
            return Transition.Closed;
        }
    }

    /// <summary>The gate's state changes, for the caller's log file.</summary>
    public enum Transition { None, Closed, Opened }
}
