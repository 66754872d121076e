using Dorlatix.Core.Api;

namespace Dorlatix.Core.Plans;

/// The introductory trial's two calendar markers, computed from the account.
/// <para>
/// Both markers derive from the account's trial end. The charge marker is that instant, and the
/// reminder marker is <see cref="ReminderLead"/> before it. Only the calendar day is computed,
/// and only in a zone the caller passes in.
/// </para>
public sealed record SubscriptionTrialDates
{
    public SubscriptionTrialDates(DateTimeOffset charge)
    {
        Charge = charge;
        // For example, a charge at 09:00 on day 8 puts the reminder at 09:00 on day 7.
        Reminder = charge - ReminderLead;
    }

    public DateTimeOffset Reminder { get; }

    public DateTimeOffset Charge { get; }

    /// The subscription-trial length assumed when the account reports no trial end.
    public static TimeSpan Length { get; } = TimeSpan.FromDays(7);

    /// The lead the charge notice gives, relative to the charge.
    public static TimeSpan ReminderLead { get; } = TimeSpan.FromDays(1);

    public static SubscriptionTrialDates For(AccountSnapshot? account, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);

        return At(account, time.GetUtcNow());
    }

    /// The reminder's calendar day in <paramref name="zone"/> — the day the notice is scheduled
    /// for and the day the banner first offers to turn it off.
    public DateOnly ReminderDay(TimeZoneInfo zone) => Day(Reminder, zone);

    /// The trial's last calendar day in <paramref name="zone"/>.
    public DateOnly ChargeDay(TimeZoneInfo zone) => Day(Charge, zone);

    internal static SubscriptionTrialDates At(AccountSnapshot? account, DateTimeOffset now)
    {
        // With no trial end reported, the charge is seven days from now, so it moves with each
        // call.
        var charge = account?.SubscriptionTrialEndDate ?? now + Length;
        return new SubscriptionTrialDates(charge);
    }

    /// The calendar day <paramref name="instant"/> falls on for a player in <paramref name="zone"/>.
    internal static DateOnly Day(DateTimeOffset instant, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);

        // The conversion must happen before the date is taken. An instant at 23:30 UTC is 01:30
        // the next day in a zone two hours ahead, so the two give different days.
        var local = TimeZoneInfo.ConvertTime(instant, zone);
        return DateOnly.FromDateTime(local.DateTime);
    }
}
