namespace Dorlatix.Core.Audio;

/// <summary>
/// Runs an action once a burst of triggers has gone quiet: each <see cref="Trigger"/> restarts
/// the window, and the action runs on the timer's thread when it elapses.
/// </summary>
public sealed class Debouncer : IDisposable
{
    private readonly TimeSpan _window;
    private readonly Action _action;
    private readonly ITimer _timer;
    private readonly Lock _lock = new();
    private bool _disposed;

    public Debouncer(TimeSpan window, Action action, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(action);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _window = window;
        _action = action;
        _timer = timeProvider.CreateTimer(static state => ((Debouncer)state!).Fire(), this, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Starts the window again; ignored once disposed.</summary>
    public void Trigger()
    {
        using (_lock.EnterScope())
        {
            if (!_disposed)
            {
                _timer.Change(_window, Timeout.InfiniteTimeSpan);
            }
        }
    }

    /// <summary>Drops a pending run.</summary>
    public void Dispose()
    {
        using (_lock.EnterScope())
        {
            _disposed = true;
            _timer.Dispose();
        }
    }

    private void Fire()
    {
        using (_lock.EnterScope())
        {
            if (_disposed)
            {
                return;
            }
        }
        _action();
    }
}
