namespace Dorlatix.Core.Plans;

/// Why the app asked for a plan.
public enum PaywallTrigger
{
	Onboarding,
	OutOfMinutes,
	FreeBanner,
	Upgrade,
	NoAccount,
}

/// The trigger's name in the measurement's vocabulary.
public static class PaywallTriggers
{
	/// <summary>
	/// Every member must map here. An unmapped value throws rather than sending an empty trigger.
	/// </summary>
	public static string Token(this PaywallTrigger trigger) => trigger switch
	{
		PaywallTrigger.Onboarding => "onboarding",
		PaywallTrigger.OutOfMinutes => "out_of_minutes",
		PaywallTrigger.FreeBanner => "free_banner",
		PaywallTrigger.Upgrade => "upgrade",
		PaywallTrigger.NoAccount => "no_account",
		_ => throw new ArgumentOutOfRangeException(nameof(trigger), trigger, null)
	};
}
