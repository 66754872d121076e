/*
 * Carries how long a call was live, and a non-null account of who ended it, to call-ended
 * handlers.
 */
namespace Dorlatix.App.ViewModels;

public sealed class CallEndedEventArgs : System.EventArgs {
    public CallEndedEventArgs(System.TimeSpan live, string endedBy) {
        Live = live;
        EndedBy = endedBy ?? throw new System.ArgumentNullException(nameof(endedBy));
    }

    public System.TimeSpan Live { get; }

    public string EndedBy { get; }
}
