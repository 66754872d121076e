using System.Diagnostics;

namespace Dorlatix.Core.Audio;

/// <summary>
/// Paces a driver endpoint on its own clock: a thread wakes every <see cref="Period"/> and passes
/// the frames that came due since the start through <c>step</c>, in cleared buffers, so the stream
/// keeps the driver's rate however late a wake-up comes. A failure stops the pacer and is reported
/// once through <c>failed</c>, a lost channel as <see cref="AudioDeviceLostException"/>.
/// </summary>
internal sealed class DorlatixDriverPacer(string name, int sampleRate, AudioRenderCallback step, Action<Exception> failed)
{
    private static readonly TimeSpan Period = TimeSpan.FromMilliseconds(10);
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(2);

    private readonly float[] _buffer = new float[Math.Max(1, sampleRate / 10)];
    private readonly Lock _lock = new();
    private Thread? _thread;
    private CancellationTokenSource? _run;

    /// <summary>Whether a channel call failed because the driver's channel is gone.</summary>
    public static bool IsLost(Exception e) => e is IOException;

    public void Start()
    {
        using (_lock.EnterScope())
        {
            if (_thread is not null)
            {
                return;
            }
            var run = _run = new CancellationTokenSource();
            _thread = new Thread(() => Run(run.Token)) { IsBackground = true, Priority = ThreadPriority.Highest, Name = name };
            _thread.Start();
        }
    }

    /// <summary>Stops the pacer; once it returns, <c>step</c> is not called again (unless it is called from <c>step</c>).</summary>
    public void Stop()
    {
        Thread? thread;
        using (_lock.EnterScope())
        {
            thread = _thread;
            _thread = null;
            _run?.Cancel();
        }
        if (thread is not null && thread != Thread.CurrentThread)
        {
            thread.Join(StopTimeout);
        }
    }

    private void Run(CancellationToken stop)
    {
        var started = Stopwatch.GetTimestamp();
        long passed = 0;
        try
        {
            while (!stop.IsCancellationRequested)
            {
                Thread.Sleep(Period);
                var due = (long)(Stopwatch.GetElapsedTime(started).TotalSeconds * sampleRate) - passed;
                while (due > 0 && !stop.IsCancellationRequested)
                {
                    var frames = _buffer.AsSpan(0, (int)Math.Min(due, _buffer.Length));
                    frames.Clear();
                    step(frames);
                    passed += frames.Length;
                    due -= frames.Length;
                }
            }
        }
        catch (Exception e)
        {
            using (_lock.EnterScope())
            {
                if (_thread == Thread.CurrentThread)
                {
                    _thread = null;
                }
            }
            if (!stop.IsCancellationRequested)
            {
                failed(IsLost(e) ? new AudioDeviceLostException(name, e) : e);
            }
        }
    }
}
