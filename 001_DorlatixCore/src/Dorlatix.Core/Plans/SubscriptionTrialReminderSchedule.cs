using Dorlatix.Core.Api;

namespace Dorlatix.Core.Plans;

/// <summary>
/// The one moment at which to ask the operating system for a notification.
/// </summary>
public static class SubscriptionTrialReminderSchedule
{
    /// <summary>
    /// A stable identity, so re-asking for the same one replaces it rather
    /// than stacking.
    /// </summary>
    public const string Identifier = "dorlatix.trial-reminder";

    /// <summary>
    /// A reminder due sooner than this is not worth scheduling.
    /// </summary>
    const int MinimumNoticeSeconds = 60;

    /// <summary>
    /// When the reminder is worth asking for.
    /// </summary>
    /// <returns>
    /// The time to request, or <c>null</c> when there is nothing worth
    /// asking for: no live trial, a cancelled one, or a reminder time less
    /// than a minute away.
    /// </returns>
    public static DateTimeOffset? FireDate(AccountSnapshot account, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);
        // A null account is caught by the pattern and yields null rather than throwing.
        if (account is not { InSubscriptionTrial: true } ||
            account.CancelAtPeriodEnd ||
            account.SubscriptionTrialEndDate is not { } end)
        {
            return null;
        }

        var wanted = end - SubscriptionTrialDates.ReminderLead;
        // Strictly more than a minute ahead; a reminder time already past or closer than that
        // yields null, never a past date.
        return wanted - time.GetUtcNow() > TimeSpan.FromSeconds(MinimumNoticeSeconds)
            ? wanted
            : null;
    }
}
