using System.Text.Json;
using Dorlatix.Core.Api;

namespace Dorlatix.Core.Plans;

/// Which subscription trial a capped-trial report is for, and what the report carries. One report
/// per trial — keyed by the trial's own id — so it can never fire twice for the same trial.
public static class SubscriptionTrialMinutesUsed
{
    /// Whether the report is owed: the account's subscription trial is capped and no report for
    /// this trial has shipped before.
    public static bool ShouldReport(AccountSnapshot? account, long? reportedFor)
        => account is not null
            && account.SubscriptionTrialCapped
            && SubscriptionTrialKey(account) != reportedFor;

    /// The trial's id: the trial end the account reports, or the renewal instant when it reports
    /// none.
    public static long SubscriptionTrialKey(AccountSnapshot account)
    {
        ArgumentNullException.ThrowIfNull(account);

        // An account reporting neither value gets key 0, so all such trials share one key.
        return account.SubscriptionTrialEndsAt ?? account.RenewsAt.GetValueOrDefault();
    }

    /// The analytics fields a report would carry: days left and the product the trial converts
    /// into. Taken at report time, so a re-shipped report describes the trial as it is then.
    public static IReadOnlyDictionary<string, object> Properties(AccountSnapshot account, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(time);

        // Days left and any fallback charge are both measured from this one clock reading.
        var now = time.GetUtcNow();
        var dates = SubscriptionTrialDates.At(account, now);
        // days_left truncates to whole days and floors at zero. For example, 47 hours left gives
        // 1, and a charge already past gives 0.
        return new Dictionary<string, object>
        {
            ["days_left"] = Math.Max(0, (int)((dates.Charge - now).TotalSeconds / 86400)),
            ["product"] = PlanChoices.Product(PlanChoices.For(account)),
        };
    }
}
