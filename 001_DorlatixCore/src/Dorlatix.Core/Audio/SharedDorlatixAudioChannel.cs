namespace Dorlatix.Core.Audio;

/// <summary>
/// Shares one audio channel between capture and render wrappers, which hold leases on it. The
/// channel is opened on the first lease and disposed when the last lease is released.
/// </summary>
internal sealed class SharedDorlatixAudioChannel(Func<IDorlatixAudioChannel> open) : IDisposable
{
    private readonly Func<IDorlatixAudioChannel> _open = open ?? throw new ArgumentNullException(nameof(open));
    private readonly Lock _lock = new();
    private IDorlatixAudioChannel? _channel;
    private int _leases;

    /// <summary>Acquires the renderer/capture lease, recycling a faulted channel first.</summary>
    public Lease Acquire()
    {
        using (_lock.EnterScope())
        {
            var channel = _channel;
            // When a lost channel is recycled, the lease count resets. Leases still holding the
            // old channel are then ignored by Release.
            if (channel is not null && Faulted(channel))
            {
                channel.Dispose();
                _channel = null;
                _leases = 0;
            }
            // A channel is opened only when none is held.
            _channel ??= _open();
            _leases++;
            return new Lease(this, _channel);
        }
    }

    /// <summary>The current channel's status, or null when none is open or it is lost. Does not take a lease.</summary>
    public DorlatixAudioStatus? TryGetStatus()
    {
        using (_lock.EnterScope())
        {
            var channel = _channel;
            if (channel is null)
            {
                return null;
            }
            try
            {
                // Only a lost-channel exception becomes null. Any other exception propagates.
                return channel.GetStatus();
            }
            catch (Exception ex) when (DorlatixDriverPacer.IsLost(ex))
            {
                return null;
            }
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        using (_lock.EnterScope())
        {
            // This closes the channel whatever leases remain. Their later Release finds no match
            // and does nothing.
            _channel?.Dispose();
            _channel = null;
            _leases = 0;
        }
    }

    // Whether the channel's status query reports it lost.
    private static bool Faulted(IDorlatixAudioChannel channel)
    {
        try
        {
            channel.GetStatus();
            return false;
        }
        catch (Exception ex) when (DorlatixDriverPacer.IsLost(ex))
        {
            return true;
        }
    }

    private void Release(IDorlatixAudioChannel channel)
    {
        using (_lock.EnterScope())
        {
            // The reference check keeps a release on a replaced channel from decrementing the
            // current channel's count.
            if (ReferenceEquals(channel, _channel) && --_leases <= 0)
            {
                _channel.Dispose();
                _channel = null;
            }
        }
    }

    /// <summary>One renderer or capture holder. The first release wins; a second from the same wrapper is ignored.</summary>
    internal sealed class Lease(SharedDorlatixAudioChannel owner, IDorlatixAudioChannel channel) : IDisposable
    {
        private SharedDorlatixAudioChannel _owner = owner;
        private int _released;

        /// <summary>The shared channel this holds a reference on.</summary>
        public IDorlatixAudioChannel Channel { get; } = channel;

        /// <inheritdoc />
        public void Dispose()
        {
            // The exchange lets only the first Dispose release, even when two threads race.
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                _owner.Release(Channel);
            }
        }
    }
}
