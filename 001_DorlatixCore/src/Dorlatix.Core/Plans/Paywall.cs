using System.Globalization;
using Dorlatix.Core.Api;

namespace Dorlatix.Core.Plans;

/// The gate policy: when the plan screen comes up, and what a returning visit counts as.
public static class Paywall
{
	/// The screen comes up once an account has loaded without access, or when no account
	/// has loaded at all.
	public static bool ShowsAfterOnboarding(AccountSnapshot? account)
		=> account?.Entitled != true;

	/// Whether a trial checkout opened in the browser ended with the trial running.
	public static bool SubscriptionTrialStartedInBrowser(AccountSnapshot? account, bool subscriptionTrialCheckoutOpened)
	{
		// The checkout flag is required, so a trial that started without this checkout never
		// counts. A running trial counts only when the account also reports the trial used or no
		// longer eligible.
		return subscriptionTrialCheckoutOpened
			&& account is not null
			&& account.Trial
			&& (account.SubscriptionTrialUsed || !account.SubscriptionTrialEligible);
	}

	/// Recognise which plan a returning visit arrived on, comparing against what the app recorded
	/// when the screen opened.
	///
	/// An entitled account differing from the baseline's counts as a start only when the
	/// baseline had no access either.
	public static PaywallLanding Landing(AccountSnapshot? baseline, AccountSnapshot? account)
	{
		if (account is null)
		{
			// The office is down or we have not reached it yet, so the plan cannot be
			// read either way.
			return PaywallLanding.None;
		}
		if (account.InSubscriptionTrial)
		{
			// A trial that was already running at the baseline is not a new start.
			return baseline?.InSubscriptionTrial == true
				? PaywallLanding.None
				: PaywallLanding.SubscriptionTrialStarted;
		}

		// A null baseline counts as not having the plan. The Id check means an entitled account
		// that replaced an already entitled one is not a start. For example, an unentitled
		// baseline A and an entitled account B give PlanStarted, while an entitled baseline A
		// gives None. The same Id becoming entitled without a subscription, Byok or a trial gives
		// None.
		bool started = (account.Subscription && baseline?.Subscription != true)
			|| (account.Byok && baseline?.Byok != true)
			|| (account.Entitled && baseline is not null && baseline.Id != account.Id && !baseline.Entitled)
			|| (account.Entitled && baseline is null);
		return started ? PaywallLanding.PlanStarted : PaywallLanding.None;
	}
}

/// Whether the plan screen offers Pix rather than a card, and the top-up it prices in reais.
public static class PixPaywall
{
	/// The region this machine is set to.
	public static string PcRegion => RegionInfo.CurrentRegion.TwoLetterISORegionName;

	/// Pix is available when the account's prices sell plans through it and the customer is in Brazil.
	public static bool Available(AccountSnapshot? account, string? region)
		=> account?.Pix is { SellsPlans: true } && IsBrazil(account, region);

	/// Whether the Pix option is shown: available and not declined.
	public static bool Shows(AccountSnapshot? account, string? region, bool declined)
		=> !declined && Available(account, region);

	/// The payment the picker offers.
	public static CheckoutPayment Payment(AccountSnapshot? account, string? region, bool declined)
		=> Shows(account, region, declined) ? CheckoutPayment.Pix : CheckoutPayment.Card;

	/// The Pix top-up price, for an account that can top up in Brazil.
	public static long? TopUpCents(AccountSnapshot? account, string? region)
		=> account is { CanTopUp: true, Pix.TopUpCents: long cents } && IsBrazil(account, region)
			? cents
			: null;

	/// <summary>
	/// Case is ignored, so "br" matches from either source. A null country or region only fails its
	/// own half.
	/// </summary>
	internal static bool IsBrazil(AccountSnapshot? account, string? region)
	{
		// Either the account's own country or the machine's region counts.
		return string.Equals(account?.Country, "BR", StringComparison.OrdinalIgnoreCase)
			|| string.Equals(region, "BR", StringComparison.OrdinalIgnoreCase);
	}

}
