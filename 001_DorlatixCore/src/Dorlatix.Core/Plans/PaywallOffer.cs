using Dorlatix.Core.Api;

namespace Dorlatix.Core.Plans;

/// What the plan screen offers. `SubscriptionTrial` has no payload; `NoSubscriptionTrial` carries
/// whether the trial was already used, so the no-trial copy can tell a customer who used
/// theirs from one who was never eligible.
public abstract record PaywallOffer
{
	/// <summary>
	/// For gives this only on an explicit eligible flag. A null account gets NoSubscriptionTrial
	/// with used false.
	/// </summary>
	public sealed record SubscriptionTrial : PaywallOffer;

	/// The offer without a trial.
	public sealed record NoSubscriptionTrial(bool SubscriptionTrialUsed) : PaywallOffer;

	/// <summary>
	/// The private constructor keeps the two nested records as the only offers, so
	/// OffersSubscriptionTrial and pattern matches cover every case.
	/// </summary>
	PaywallOffer()
	{
	}

	/// Whether the offer includes the subscription trial.
	public bool OffersSubscriptionTrial => this is SubscriptionTrial;

	/// The offer a customer is shown: the trial when the account is eligible for it.
	public static PaywallOffer For(AccountSnapshot? account)
		=> account?.SubscriptionTrialEligible == true
			? new SubscriptionTrial()
			: new NoSubscriptionTrial(account?.SubscriptionTrialUsed == true);
}
