using Microsoft.UI.Dispatching;
using Dorlatix.App.ViewModels;
using Dorlatix.Core;

namespace Dorlatix.App.Services;

/// <summary>
/// Marshals work onto the WinUI dispatcher queue.
/// </summary>
public sealed class DispatcherUiThread : IUiThread
{
    private readonly DispatcherQueue _queue;

    /// <summary>Initializes a new instance of the <see cref="DispatcherUiThread"/> class.</summary>
    /// <param name="queue">The UI queue work is marshalled onto.</param>
    public DispatcherUiThread(DispatcherQueue queue)
    {
        _queue = queue ?? throw new ArgumentNullException(nameof(queue));
    }

    /// <inheritdoc/>
    public void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // TryEnqueue returns false once the queue is shutting down. The action then never runs and
        // Post does not throw.
        if (!_queue.TryEnqueue(() => action()))
            Log.Warn("UI thread is shutting down; an update was dropped");
    }
}
