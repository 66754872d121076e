using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;

namespace Dorlatix.App;

public static class Program
{
    /// <summary>One instance per user; a second launch redirects to the first.</summary>
    public const string InstanceKey = "dorlatix";

    /// <summary>
    /// Followed by a process id: the new copy waits for that process to exit before it
    /// starts, for a limited time.
    /// </summary>
    public const string WaitForSwitch = "--wait-for";

    /// <summary>
    /// After this limit the launch goes on, even if the previous process is still running.
    /// </summary>
    private static readonly TimeSpan WaitForLimit = TimeSpan.FromSeconds(30);

    [STAThread]
    public static int Main()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();

        // This runs before FindOrRegisterForKey, so a relaunched copy claims the key only once the
        // previous process has exited.
        WaitForPreviousInstance(Environment.GetCommandLineArgs());

        var instance = AppInstance.FindOrRegisterForKey(InstanceKey);
        if (!instance.IsCurrent)
        {
            var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
            // Main is synchronous, so the redirect runs on the thread pool and is waited for
            // before this copy exits.
            System.Threading.Tasks.Task.Run(() => instance.RedirectActivationToAsync(activation).AsTask()).Wait();
            return 0;
        }

        Application.Start(p =>
        {
            // With this context, awaits in App resume on the UI thread.
            System.Threading.SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App(instance);
        });
        return 0;
    }

    private static void WaitForPreviousInstance(string[] args)
    {
        var i = Array.FindIndex(args, a => string.Equals(a, WaitForSwitch, StringComparison.OrdinalIgnoreCase));
        // NumberStyles.None accepts digits only, with no sign or whitespace. A missing or
        // malformed pid means no wait.
        if (i < 0 || i + 1 >= args.Length ||
            !int.TryParse(args[i + 1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var pid))
        {
            return;
        }

        try
        {
            using var previous = System.Diagnostics.Process.GetProcessById(pid);
            previous.WaitForExit(WaitForLimit);
        }
        catch (ArgumentException)
        {
            // It is already gone.
        }
    }
}
