using Dorlatix.Core.Api;

namespace Dorlatix.Core.Plans;

/// What the screen opened with, kept so its view, checkout and dismissal can be measured.
public sealed record PaywallSession
{
	public PaywallSession(
		PaywallTrigger trigger,
		AccountSnapshot? account,
		TimeProvider time,
		CheckoutPayment offer = CheckoutPayment.Card)
	{
		ArgumentNullException.ThrowIfNull(time);
		Trigger = trigger;
		// This is fixed from the account at opening, so later account changes don't alter what
		// views and dismissals report.
		SubscriptionTrialOffered = PaywallOffer.For(account).OffersSubscriptionTrial;
		OpenedAt = time.GetUtcNow();
		Baseline = account;
		// Both start equal, and only Offer can change later through init. Views report the opening
		// payment and dismissals report the current one.
		OpenedAs = offer;
		Offer = offer;
	}

	public PaywallTrigger Trigger { get; }
	/// Whether the offer included the trial when the screen opened, fixed at opening.
	public bool SubscriptionTrialOffered { get; init; }
	public DateTimeOffset OpenedAt { get; }
	public AccountSnapshot? Baseline { get; }
	public bool CheckoutOpened { get; init; }
	/// What the picker offered when the customer opened this paywall.
	public CheckoutPayment OpenedAs { get; }
	/// What the picker currently offers. A dismissal reads this rather than `OpenedAs`.
	public CheckoutPayment Offer { get; init; }

	/// Presented now, with what it offered when it opened.
	public IReadOnlyDictionary<string, object> ViewedProperties
		=> new Dictionary<string, object>
		{
			["trigger"] = Trigger.Token(),
			["trial_offered"] = SubscriptionTrialOffered,
			["offer"] = OpenedAs.Token(),
		};

	/// What was selected and how it was paid for. A trial checkout is always reported as a card payment.
	public IReadOnlyDictionary<string, object> CheckoutProperties(PlanChoice plan, bool subscriptionTrial, CheckoutPayment payment = CheckoutPayment.Card)
		=> new Dictionary<string, object>
		{
			["product"] = PlanChoices.Product(plan),
			["trial"] = subscriptionTrial,
			["trigger"] = Trigger.Token(),
			["payment"] = (subscriptionTrial ? CheckoutPayment.Card : payment).Token(),
		};

	/// The dismissal, with how long the screen was open and the offer it had at the time.
	public IReadOnlyDictionary<string, object> DismissedProperties(PaywallDismissal via, TimeProvider time)
	{
		ArgumentNullException.ThrowIfNull(time);
		// A wall clock stepping backward is normal on an offline laptop. Against an
		// OpenedAt read from the corrected clock it would read as negative time open.
		double open = Math.Max(0, (time.GetUtcNow() - OpenedAt).TotalSeconds);
		// The seconds are rounded to one decimal, halves away from zero. For example, 12.25 s
		// reports 12.3, and a clock stepped backward reports 0.
		return new Dictionary<string, object>
		{
			["trigger"] = Trigger.Token(),
			["via"] = via.Token(),
			["trial_offered"] = SubscriptionTrialOffered,
			["seconds"] = Math.Round(open, 1, MidpointRounding.AwayFromZero),
			["checkout_opened"] = CheckoutOpened,
			["offer"] = Offer.Token()
		};
	}
}
