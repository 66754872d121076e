namespace Dorlatix.Tests.Translation;

/// <summary>The events a source raised, in order, with a wait for the ones a test expects.</summary>
internal sealed class EventLog<TEvent>
{
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    readonly List<TEvent> _seen = [];
    readonly Lock _lock = new();

    public void Add(object? sender, TEvent raised)
    {
        lock (_lock)
            _seen.Add(raised);
    }

    public TEvent[] Seen
    {
        get
        {
            lock (_lock)
                return [.. _seen];
        }
    }

    /// <summary>The events of a type once at least <paramref name="count"/> of them (that match) have been raised.</summary>
    public async Task<T[]> WaitFor<T>(int count = 1, Func<T, bool>? match = null)
        where T : TEvent
    {
        var deadline = DateTime.UtcNow + Wait;
        while (true)
        {
            var found = Seen.OfType<T>().Where(match ?? (_ => true)).ToArray();
            if (found.Length >= count)
                return found;
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"waited for {typeof(T).Name}; saw {string.Join(", ", Seen)}");
            await Task.Delay(20);
        }
    }
}
