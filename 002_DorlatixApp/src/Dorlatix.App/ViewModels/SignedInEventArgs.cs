using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Dorlatix.App.ViewModels;

/// <summary>Fired when a browser sign-in tab completes.</summary>
public sealed class SignedInEventArgs(bool byLink) : EventArgs
{
    /// <summary>
    /// This is set once from the constructor parameter and is read-only after that.
    /// </summary>
    public bool ByLink { get; } = byLink;
}

/// <summary>Serialization for sign-out reasons.</summary>
public static class SignOutReasons
{
    /// <summary>The server's label for this reason — <c>"user"</c> and so on.</summary>
    public static string Token(this SignOutReason reason) => reason switch
    {
        SignOutReason.User => "user",
        SignOutReason.TokenRejected => "token_rejected",
        SignOutReason.RelayRejected => "relay_rejected",
        _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, null),
    };
}
