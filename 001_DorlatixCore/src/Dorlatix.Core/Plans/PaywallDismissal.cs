namespace Dorlatix.Core.Plans;

/// How the paywall was dismissed.
public enum PaywallDismissal
{
	/// <summary>
	/// Each member needs a case in Token, which otherwise throws instead of reporting.
	/// </summary>
	NotNow,
	WindowClosed,
	Quit,
}

public static class PaywallDismissals
{
	/// The measurement's own name for each reason, since these strings are the
	/// vocabulary on the wire.
	public static string Token(this PaywallDismissal via) => via switch
	{
		PaywallDismissal.NotNow => "not_now",
		PaywallDismissal.WindowClosed => "window_closed",
		PaywallDismissal.Quit => "quit",
		_ => throw new ArgumentOutOfRangeException(nameof(via), via, null)
	};
}
