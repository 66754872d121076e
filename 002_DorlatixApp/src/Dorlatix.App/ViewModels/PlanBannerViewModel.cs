using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Dorlatix.App.Services;
using Dorlatix.Core.Plans;

namespace Dorlatix.App.ViewModels;

/// <summary>The plan banner's text and visibility for the call's account, recomputed when the
/// account changes and again at the trial's reminder and charge dates.</summary>
public sealed class PlanBannerViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Update raises change notifications only for these names, so any new property derived from
    /// Banner must be listed here or bound views will keep showing its old value.
    /// </summary>
    private static readonly string[] BannerProperties =
    [
        nameof(Banner),
        nameof(ShowFreeMinutes), nameof(FreeMinutesText), nameof(FreeMinutesWarning),
        nameof(FreeMinutesAction), nameof(FreeMinutesTrigger),
        nameof(ShowSubscriptionTrial), nameof(ShowLastDayTitle), nameof(LastDayTitle),
        nameof(TrialMinutesText), nameof(TrialMinutesGranted), nameof(TrialMinutesLeft),
        nameof(TrialLine),
        nameof(ShowCapCard), nameof(CapMessage), nameof(ShowCapStartPlan),
        nameof(StartPlanConfirmation), nameof(ShowCapFootnote), nameof(CapFootnote)
    ];

    // A single wait never lasts longer than a day; the banner rechecks at least that often.
    private static readonly TimeSpan MaximumWait = TimeSpan.FromDays(1);

    private readonly CallViewModel _call;
    private readonly TimeProvider _time;
    private CancellationTokenSource? _tick;
    private bool _disposed;

    /// <summary>A view model per call, on the given clock; it follows the call's account and
    /// recomputes whenever that account is replaced.</summary>
    public PlanBannerViewModel(CallViewModel call, TimeProvider time)
    {
        _call = call ?? throw new ArgumentNullException(nameof(call));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        // Subscribing comes after the initial banner, so the first value raises no notifications.
        Banner = PlanBanner.For(call.Account, time);
        ScheduleTick(Banner);
        call.PropertyChanged += OnCallChanged;
    }

    /// <summary>Stops following the call and cancels any pending wake-up, so nothing keeps
    /// updating the banner once the call is gone.</summary>
    public void Dispose()
    {
        // The flag is set first so an Update that arrives during or after disposal returns without
        // rescheduling.
        _disposed = true;
        _call.PropertyChanged -= OnCallChanged;
        CancelTick();
    }

    // While a trial is shown, wake at the reminder before the charge and at the start of the
    // charge day, whichever comes first and is still ahead.
    private void ScheduleTick(PlanBanner banner)
    {
        // The previous wake-up is dropped even when the new banner shows no trial, so at most one
        // tick is ever pending.
        CancelTick();
        var progress = ProgressOf(banner);
        if (progress is null)
        {
            return;
        }

        var now = _time.GetUtcNow();
        // Start of the charge day in the clock's local zone, with that day's own UTC offset. A
        // charge at 10:00 local gives a wake-up at 00:00 that same day.
        var midnight = new DateTimeOffset(Local(progress.Charge).Date, _time.LocalTimeZone.GetUtcOffset(Local(progress.Charge).Date));
        var lead = progress.Charge - SubscriptionTrialDates.ReminderLead;
        // Null entries and instants already past fail the comparison, so this yields the earliest
        // future wake-up, or null when both have passed.
        var wake = new DateTimeOffset?[] { lead, midnight }.Where(a => a > now).Order().FirstOrDefault();
        if (wake is not { } at)
        {
            return;
        }

        _tick = new CancellationTokenSource();
        // Long waits are capped at a day. For a wake-up three days ahead, the tick fires after one
        // day, and Update then plans the next wait from the new time.
        _ = TickAsync(at - now < MaximumWait ? at - now : MaximumWait, _tick.Token);
    }

    // Rescheduling happens inside Update, on the run it's waking, so this can't race itself.
    private async Task TickAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        try
        {
            // The delay runs on the injected clock, so a substituted TimeProvider controls when
            // the tick fires.
            await Task.Delay(delay, _time, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation means a newer schedule or disposal replaced this tick; it must not
            // update.
            return;
        }

        Update();
    }

    private void CancelTick()
    {
        _tick?.Cancel();
        _tick?.Dispose();
        _tick = null;
    }

    /// <summary>After a plan button: what the server says now may differ from what it said when
    /// the call began.</summary>
    public void Refresh() => Update();

    public PlanBanner Banner { get; private set; }

    public bool ShowFreeMinutes => Banner is PlanBanner.FreeMinutes;

    public string FreeMinutesText => Banner switch
    {
        PlanBanner.FreeMinutes { Used: true } => L10n.Get("Free minutes used"),
        PlanBanner.FreeMinutes { MinutesLeft: var left } => L10n.Format("Free minutes · %lld min left", left),
        _ => string.Empty
    };

    /// <summary>Once the free minutes are used, or with under two minutes of them left.</summary>
    public bool FreeMinutesWarning => Banner is PlanBanner.FreeMinutes { Used: true }
                                   || (Banner is PlanBanner.FreeMinutes && _call.Account?.SecondsRemaining < 120);

    public string FreeMinutesAction => OffersSubscriptionTrial
        ? L10n.Get("Try 7 days free")
        : L10n.Get("Upgrade");

    public PaywallTrigger FreeMinutesTrigger => PaywallTrigger.FreeBanner;

    public bool ShowSubscriptionTrial => Banner is PlanBanner.SubscriptionTrial;

    public bool ShowLastDayTitle => Banner is PlanBanner.SubscriptionTrial { Progress.LastDay: true };

    /// <summary>
    /// Without progress this reads "tomorrow"; it is shown only while ShowLastDayTitle is true.
    /// </summary>
    public string LastDayTitle => Progress?.EndsToday is true
        ? L10n.Get("Your free trial ends today")
        : L10n.Get("Your free trial ends tomorrow");

    public string TrialMinutesText => Progress is { } p
        ? L10n.Format("Free trial · %1$lld of %2$lld min left", p.MinutesLeft, p.MinutesGranted)
        : string.Empty;

    /// <summary>
    /// Without a trial the pair falls back to 30 granted and 0 left, so the maximum is never zero.
    /// </summary>
    public double TrialMinutesGranted => Progress?.MinutesGranted ?? 30;

    public double TrialMinutesLeft => Progress?.MinutesLeft ?? 0;

    /// <summary>When the chosen plan starts and at what price, or, once cancelled, that the trial
    /// ends without a charge.</summary>
    public string TrialLine => Progress switch
    {
        null => string.Empty,
        { Cancelled: false } p when p.Plan is PlanChoice.Yearly =>
            L10n.Format("Yearly plan starts %1$@ at %2$@. Cancel before then and you pay nothing.",
                        L10n.WeekdayDate(Local(p.Charge)), PlanPrice),
        { Cancelled: false } p => L10n.Format("Monthly plan starts %1$@ at %2$@. Cancel before then and you pay nothing.",
                                              L10n.WeekdayDate(Local(p.Charge)), PlanPrice),
        { Cancelled: true } p => L10n.Format("Cancelled. Your trial ends %@ and you won’t be charged.",
                                             L10n.WeekdayDate(Local(p.Charge)))
    };

    public bool ShowCapCard => Banner is PlanBanner.SubscriptionTrialCapped;

    public string CapMessage
    {
        get
        {
            if (Banner is not PlanBanner.SubscriptionTrialCapped { Progress: { } progress })
            {
                return string.Empty;
            }

            return progress.Cancelled
                ? L10n.Format("You cancelled, so nothing will be charged. Your trial ends %@.",
                              L10n.WeekdayDate(Local(progress.Charge)))
                : StartPlanText(progress.Plan, progress.Charge);
        }
    }

    /// <summary>Shown exactly when the footnote is: capped and not cancelled.</summary>
    public bool ShowCapStartPlan => ShowCapFootnote;

    /// <summary>
    /// This reads the account directly instead of Banner, so it has a value even when no trial is
    /// shown.
    /// </summary>
    public string StartPlanConfirmation =>
        StartPlanText(PlanChoices.For(_call.Account), SubscriptionTrialDates.For(_call.Account, _time).Charge);

    /// <summary>Not once cancelled: there's nothing left to start, and this account stays capped
    /// exactly as before.</summary>
    public bool ShowCapFootnote => Banner is PlanBanner.SubscriptionTrialCapped { Progress.Cancelled: false };

    /// <summary>
    /// Progress is also set for an uncapped trial; ShowCapFootnote decides whether this text is
    /// shown.
    /// </summary>
    public string CapFootnote => Progress is { } p
        ? L10n.Format("Or wait: your plan starts on %@ with 120 minutes, or not at all if you cancel.",
                      L10n.MonthDay(Local(p.Charge)))
        : string.Empty;

    private bool OffersSubscriptionTrial => Banner is PlanBanner.FreeMinutes { OfferSubscriptionTrial: true };

    private SubscriptionTrialProgress? Progress => ProgressOf(Banner);

    private static SubscriptionTrialProgress? ProgressOf(PlanBanner banner) => banner switch
    {
        PlanBanner.SubscriptionTrial { Progress: { } progress } => progress,
        PlanBanner.SubscriptionTrialCapped { Progress: { } progress } => progress,
        _ => null
    };

    private string PlanPrice => PlanPrices.Of(_call.Account).Formatted;

    // The banner follows the call's account whenever that account is replaced.
    private void OnCallChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Other property changes on the call leave the banner as it is.
        if (e.PropertyName == nameof(CallViewModel.Account))
        {
            Update();
        }
    }

    private void Update()
    {
        // A pending tick or an account change can still arrive after disposal.
        if (_disposed)
        {
            return;
        }

        var banner = PlanBanner.For(_call.Account, _time);
        // The tick is planned from the new banner passed in, not from Banner, which still holds
        // the old value here.
        ScheduleTick(banner);
        // Banner is assigned before notifying so handlers read the new values.
        Banner = banner;
        foreach (var property in BannerProperties)
        {
            OnPropertyChanged(property);
        }
    }

    private DateTimeOffset Local(DateTimeOffset instant) => TimeZoneInfo.ConvertTime(instant, _time.LocalTimeZone);

    private string StartPlanText(PlanChoice plan, DateTimeOffset charge) => plan == PlanChoice.Yearly
        ? L10n.Format("Start your plan now to get 120 minutes a month. You pay %1$@ today instead of on %2$@.",
                      PlanPrice, L10n.WeekdayDate(Local(charge)))
        : L10n.Format("Start your plan now to get this month’s 120 minutes. You pay %1$@ today instead of on %2$@.",
                      PlanPrice, L10n.WeekdayDate(Local(charge)));
}

/// <summary>Where a plan button sent the user: to buy <em>or</em> manage, and the refusal that has
/// a message rather than a tab.</summary>
public abstract record PlanCheckout
{
    /// <summary>
    /// The private constructor limits the outcomes to the nested records below.
    /// </summary>
    private PlanCheckout()
    {
    }

    public sealed record Opened(Uri Url, bool SubscriptionTrial) : PlanCheckout;

    public sealed record PricingPageOpened : PlanCheckout;

    public sealed record NothingOpened : PlanCheckout;

    /// <summary>The trial is on this account already; there's nothing to start.</summary>
    public sealed record SubscriptionTrialRefused : PlanCheckout;
}
