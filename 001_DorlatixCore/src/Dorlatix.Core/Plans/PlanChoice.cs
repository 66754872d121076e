namespace Dorlatix.Core.Plans;

/// Which subscription interval a plan is paid on.
public enum PlanChoice
{
	Monthly,
	Yearly,
}

/// How a request to start a plan ended.
public enum PlanStartOutcome
{
	Started,
	NeedsBankApproval,
	PaymentFailed,
	Failed,
}

/// What a returning visit to the plan screen arrived on.
public enum PaywallLanding
{
	None,
	SubscriptionTrialStarted,
	PlanStarted,
}
