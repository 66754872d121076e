using Dorlatix.Core.Api;

namespace Dorlatix.Core.Plans;

/// The single vocabulary a buy flow reports: the cloud's reply, or the failure it couldn't be
/// given, crossed into one outcome the bought-sheet flow hangs off — the review sheet's state,
/// the start callback, and the plan-action analytics all read the same answer.
public static class PlanStartOutcomes
{
    /// The cloud's authoritative reply. <paramref name="result"/> must be a reply arm, not the
    /// checkout handoff — that crossing belongs to the buy flow, which drains it before it
    /// reports an outcome here.
    public static PlanStartOutcome From(PlanStartResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Any other arm, including the checkout handoff, throws instead of being mapped to an
        // outcome.
        return result switch
        {
            PlanStartResult.Started => PlanStartOutcome.Started,
            PlanStartResult.NeedsApproval => PlanStartOutcome.NeedsBankApproval,
            PlanStartResult.PaymentFailed => PlanStartOutcome.PaymentFailed,
            _ => throw new ArgumentOutOfRangeException(nameof(result), result, null),
        };
    }

    /// A start that never got a reply: the cloud's own "there is no payment method" answer is
    /// the same thing the customer can act on, so it joins the payment-failed family; every
    /// other throw — sign-in lapsed, connection lost — stays a plain failure.
    public static PlanStartOutcome From(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);

        // Only a DorlatixApiException with status 402 counts as payment failed; other statuses and
        // other exception types become Failed.
        return error is DorlatixApiException { Status: 402 }
            ? PlanStartOutcome.PaymentFailed
            : PlanStartOutcome.Failed;
    }

    /// The analytics arms every start event carries: the source that initiated it, whether the
    /// sale recorded, and why it didn't.
    public static IReadOnlyDictionary<string, object> Properties(this PlanStartOutcome outcome, string source)
    {
        ArgumentException.ThrowIfNullOrEmpty(source);

        var properties = new Dictionary<string, object>
        {
            ["source"] = source,
            ["ok"] = outcome == PlanStartOutcome.Started,
        };

        // NeedsBankApproval reports the same reason as PaymentFailed, so analytics can't tell them
        // apart. An outcome not listed here throws until it is mapped.
        var reason = outcome switch
        {
            PlanStartOutcome.Started => null,
            PlanStartOutcome.PaymentFailed or PlanStartOutcome.NeedsBankApproval => "payment_failed",
            PlanStartOutcome.Failed => "error",
            _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, null),
        };

        // Started gets no "reason" key at all rather than a null value. For example, Failed from
        // source "paywall" gives { source: "paywall", ok: false, reason: "error" }.
        if (reason is not null)
        {
            properties["reason"] = reason;
        }

        return properties;
    }
}
