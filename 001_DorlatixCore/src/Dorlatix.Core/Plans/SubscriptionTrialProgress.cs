using Dorlatix.Core.Api;

namespace Dorlatix.Core.Plans;

/// <summary>
/// How much of the subscription trial has been spent, in the unit the UI
/// speaks, computed once so every surface that shows it agrees.
/// </summary>
public sealed record SubscriptionTrialProgress
{
    /// <summary>
    /// The allotment assumed when the account has not yet echoed its own.
    /// </summary>
    public const int DefaultSecondsGranted = 1800;

    /// <summary>
    /// An account granted no more than this has not yet learnt its own
    /// allotment, and the unit must not collapse to nothing in the meantime.
    /// </summary>
    const int MinimumSecondsGranted = 60;

    public SubscriptionTrialProgress(AccountSnapshot account, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(time);

        var now = time.GetUtcNow();
        // A missing grant means 1800 s, and any grant is raised to at least 60 s. This also keeps
        // Fraction from dividing by zero.
        var granted = Math.Max(
            MinimumSecondsGranted,
            account.SubscriptionTrialSecondsGranted ?? DefaultSecondsGranted);
        // Clamped to 0..granted; without a trial-specific figure the general SecondsRemaining is
        // used.
        var left = Math.Min(
            granted,
            Math.Max(0, account.SubscriptionTrialSecondsRemaining ?? account.SecondsRemaining));

        Plan = PlanChoices.For(account);
        // Integer division floors: a 90 s grant gives 1 minute.
        MinutesGranted = granted / 60;
        // Rounds up (61 s gives 2), but never past MinutesGranted: 90 s left of a 90 s grant shows
        // 1, not 2.
        MinutesLeft = (int)Math.Min(MinutesGranted, (left + 59) / 60);
        Fraction = (double)left / granted;
        Charge = SubscriptionTrialDates.At(account, now).Charge;
        Cancelled = account.CancelAtPeriodEnd;
        // A cancelled trial never counts as its last day. A charge already past also falls within
        // the lead.
        LastDay = !Cancelled && Charge - now <= SubscriptionTrialDates.ReminderLead;
        // Compares calendar dates in the provider's local zone, not UTC.
        EndsToday =
            SubscriptionTrialDates.Day(Charge, time.LocalTimeZone) ==
            SubscriptionTrialDates.Day(now, time.LocalTimeZone);
    }

    /// <summary>Which plan the trial belongs to.</summary>
    public PlanChoice Plan { get; init; }

    /// <summary>Whole minutes left, rounded up.</summary>
    public int MinutesLeft { get; init; }

    /// <summary>The whole allotment, in minutes.</summary>
    public int MinutesGranted { get; init; }

    /// <summary>
    /// What is left of the budget as a share of the whole — the gauge's fill.
    /// </summary>
    public double Fraction { get; init; }

    /// <summary>When the trial ends and the plan is charged.</summary>
    public DateTimeOffset Charge { get; init; }

    /// <summary>
    /// The plan asks to stop at the end of the trial. This outranks
    /// <see cref="LastDay"/>.
    /// </summary>
    public bool Cancelled { get; init; }

    /// <summary>
    /// The trial ends within the reminder lead.
    /// </summary>
    public bool LastDay { get; init; }

    /// <summary>The charge falls on today's local date.</summary>
    public bool EndsToday { get; init; }
}
