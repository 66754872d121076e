using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.Activation;

namespace Dorlatix.App.Services;

/// <summary>Reading the arguments that launched this instance.</summary>
public static class Activation
{
    /// <summary>
    /// The command line a second launch arrived with — a protocol launch's URI,
    /// or a plain launch's arguments.
    /// </summary>
    public static string? CommandLine(this AppActivationArguments? arguments) => arguments?.Data switch
    {
        IProtocolActivatedEventArgs protocol => protocol.Uri?.AbsoluteUri,
        // A plain launch carries its arguments here instead.
        ILaunchActivatedEventArgs launch => launch.Arguments,
        _ => null,
    };
}
