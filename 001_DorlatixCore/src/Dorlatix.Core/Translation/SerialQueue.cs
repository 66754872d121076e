using System.Collections.Concurrent;

namespace Dorlatix.Core.Translation;

/// <summary>
/// Runs work one item at a time, first in first out, on a named background thread of its own, so
/// that state touched only from the queue needs no lock. Work posted after <see cref="Complete"/>
/// is dropped.
/// </summary>
internal sealed class SerialQueue
{
    private readonly ConcurrentQueue<Action> _work = new();
    private readonly SemaphoreSlim _signal = new(0);
    private readonly string _name;
    private volatile bool _completed;

    public SerialQueue(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        _name = name;
        new Thread(Run) { Name = "dorlatix." + name, IsBackground = true }.Start();
    }

    /// <summary>Queues an action; a throw is logged, and the queue goes on.</summary>
    public void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (_completed)
        {
            return;
        }
        _work.Enqueue(action);
        _signal.Release();
    }

    /// <summary>Queues an action and completes with it, or with what it threw.</summary>
    public Task InvokeAsync(Action action, CancellationToken cancellationToken = default) =>
        InvokeAsync(() =>
        {
            action();
            return true;
        }, cancellationToken);

    /// <summary>Queues a function and completes with its result, or with what it threw; the token gives up the wait, not the work.</summary>
    public Task<T> InvokeAsync<T>(Func<T> function, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(function);
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (_completed)
        {
            done.SetException(new ObjectDisposedException(_name));
            return done.Task;
        }
        Post(() =>
        {
            try
            {
                done.TrySetResult(function());
            }
            catch (Exception e)
            {
                done.TrySetException(e);
            }
        });
        return done.Task.WaitAsync(cancellationToken);
    }

    /// <summary>Completes once everything posted before it has run.</summary>
    public Task WhenIdleAsync() => _completed ? Task.CompletedTask : InvokeAsync(() => { });

    /// <summary>Runs what is already queued, then ends the thread.</summary>
    public void Complete()
    {
        _completed = true;
        _signal.Release();
    }

    private void Run()
    {
        // Each post releases once and each Complete once more: an empty queue on a release means
        // Complete, and everything before it has run.
        while (true)
        {
            _signal.Wait();
            if (!_work.TryDequeue(out var action))
            {
                return;
            }
            try
            {
                action();
            }
            catch (Exception e)
            {
                Log.Error($"[{_name}] queued work threw: {e}");
            }
        }
    }
}
