using Dorlatix.Core.Audio;

namespace Dorlatix.Cli;

/// <summary>
/// Wraps an input endpoint and holds back its start until both <see cref="Start"/> and
/// <see cref="Open"/> have been called, in either order. The start is forwarded to the
/// inner endpoint at that point.
/// </summary>
internal sealed class DeferredInputEndpoint : IAudioInputEndpoint
{
    private readonly IAudioInputEndpoint _inner;
    private readonly Lock _lock = new();
    private bool _started;
    private bool _open;

    public DeferredInputEndpoint(IAudioInputEndpoint inner)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    public event EventHandler<EndpointStoppedEventArgs>? Stopped
    {
        add => _inner.Stopped += value;
        remove => _inner.Stopped -= value;
    }

    public string Name => _inner.Name;

    public double SampleRate => _inner.SampleRate;

    public AudioFramesCallback? FramesAvailable
    {
        get => _inner.FramesAvailable;
        set => _inner.FramesAvailable = value;
    }

    /// <summary>Marks the endpoint open and forwards a start that has already been requested.</summary>
    public void Open()
    {
        using (_lock.EnterScope())
        {
            if (_open)
            {
                return;
            }
            _open = true;
            if (_started)
            {
                _inner.Start();
            }
        }
    }

    public void Start()
    {
        // The lock is held until the inner Start returns. Because of that, Open and Start
        // cannot both forward a start at the same time.
        using (_lock.EnterScope())
        {
            _started = true;
            if (_open)
            {
                _inner.Start();
            }
        }
    }

    public void Stop()
    {
        using (_lock.EnterScope())
        {
            _started = false;
            _inner.Stop();
        }
    }

    public void Dispose() => _inner.Dispose();
}
