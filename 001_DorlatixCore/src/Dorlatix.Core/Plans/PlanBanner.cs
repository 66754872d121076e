using Dorlatix.Core.Api;

namespace Dorlatix.Core.Plans;

/// The note, if any, the plan-actions banner should display. It is a pure function of the account
/// snapshot and a clock — no IO, no environment — so it can be exercised exhaustively in tests.
public abstract record PlanBanner
{
    /// <summary>
    /// The private constructor keeps the set of banners closed to the four nested records, so a
    /// switch over a banner only has these arms to cover.
    /// </summary>
    private PlanBanner()
    {
    }

    public sealed record None : PlanBanner;

    /// The free-minutes balance. <paramref name="Used"/> is true once the balance is exhausted;
    /// <paramref name="OfferSubscriptionTrial"/> is true when the account is still eligible for
    /// the introductory trial.
    public sealed record FreeMinutes(int MinutesLeft, bool Used, bool OfferSubscriptionTrial) : PlanBanner;

    public sealed record SubscriptionTrial(SubscriptionTrialProgress Progress) : PlanBanner;

    public sealed record SubscriptionTrialCapped(SubscriptionTrialProgress Progress) : PlanBanner;

    /// Derives the banner from the account snapshot, or <see cref="None"/> when the account is not
    /// loaded. <paramref name="time"/> supplies the clock the trial countdown measures against.
    public static PlanBanner For(AccountSnapshot account, TimeProvider time)
    {
        // The clock is checked before the null-account return, so a missing clock throws even when
        // no banner would be shown.
        ArgumentNullException.ThrowIfNull(time);

        if (account is null)
        {
            return new None();
        }

        // Free-minutes accounts are tested first, so they show free minutes whatever their
        // subscription-trial flags say.
        if (account.Trial)
        {
            return new FreeMinutes(
                account.MinutesRemaining,
                account.SecondsRemaining <= 0,
                account.SubscriptionTrialEligible);
        }

        if (!account.InSubscriptionTrial)
        {
            return new None();
        }

        var progress = new SubscriptionTrialProgress(account, time);
        // A capped trial and an uncapped one carry the same progress and differ only in which
        // record wraps it.
        return account.SubscriptionTrialCapped
            ? new SubscriptionTrialCapped(progress)
            : new SubscriptionTrial(progress);
    }
}
