using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dorlatix.App.Services;
using Dorlatix.Core.Api;
using Dorlatix.Core.Plans;
using CheckoutOpened = Dorlatix.App.ViewModels.PlanCheckout.Opened;
using SubscriptionTrialRefused = Dorlatix.App.ViewModels.PlanCheckout.SubscriptionTrialRefused;
using PricingPageOpened = Dorlatix.App.ViewModels.PlanCheckout.PricingPageOpened;

namespace Dorlatix.App.ViewModels;

/// <summary>
/// The single pricing page: the plans, the prices the Account provider served, the seven-day trial,
/// and the wait from opening Checkout until their plan arrives.
/// </summary>
public sealed partial class PaywallViewModel : ObservableObject, IDisposable
{
    public static readonly TimeSpan CheckoutPollInterval = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan CheckoutPollLifetime = TimeSpan.FromMinutes(15);

    /// <summary>How long "Open Checkout again" keeps the last Checkout — past it the page opens a new one.</summary>
    public static readonly TimeSpan ReopenWindow = TimeSpan.FromMinutes(14);

    CancellationTokenSource? _poll;
    readonly AccountViewModel _account;
    readonly LanguagesViewModel _languages;
    readonly TimeProvider _time;
    readonly ITelemetry _telemetry;
    readonly Func<string> _pcRegion;

    /// <summary>The trigger for the window being open (default: the user, from the tray menu).</summary>
    public PaywallTrigger Trigger { get; private set; } = PaywallTrigger.Upgrade;

    /// <summary>Which trigger the page is showing under — the one it was asked under, or onboarding's
    /// while there is no account yet.</summary>
    public PaywallTrigger ShownTrigger => !_account.HasAccount ? PaywallTrigger.Onboarding : Trigger;

    /// <summary>What one openning carried: the language pair the page showed, the account it saw, the offer.</summary>
    public PaywallSession? Session { get; private set; }

    public event EventHandler? Closed;

    /// <summary>Which body the page shows — one view, and one window, whatever it is being asked for.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPlans), nameof(ShowWaiting), nameof(ShowHandOff), nameof(ShowStarted))]
    public partial PaywallPhase Phase { get; private set; } = PaywallPhase.Plans;

    public bool ShowPlans => Phase == PaywallPhase.Plans;

    public bool ShowWaiting => Phase == PaywallPhase.Waiting;

    public bool ShowHandOff => Phase == PaywallPhase.HandOff;

    public bool ShowStarted => Phase == PaywallPhase.Started;

    /// <summary>The plan their toggle is on; the Checkout they create asks for it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMonthly), nameof(IsYearly), nameof(CheckoutLabel), nameof(Note))]
    [NotifyPropertyChangedFor(nameof(TimelineChargeText), nameof(StartedThen))]
    public partial PlanChoice Plan { get; set; } = PlanChoice.Monthly;

    /// <summary>True when the wait ran out without the plan arriving.</summary>
    [ObservableProperty]
    public partial bool PollExpired { get; private set; }

    /// <summary>"Jump back in": the Checkout the page last opened, the instant and the choice.
    /// Null only until one opens.</summary>
    internal (Uri Url, DateTimeOffset At, bool SubscriptionTrial, CheckoutPayment Payment)? LastCheckout { get; private set; }

    internal bool Polling => _poll is not null;

    public bool IsMonthly
    {
        get => Plan == PlanChoice.Monthly;
        set { if (value) Plan = PlanChoice.Monthly; }
    }

    public bool IsYearly
    {
        get => Plan == PlanChoice.Yearly;
        set { if (value) Plan = PlanChoice.Yearly; }
    }

    /// <summary>The offer for the Account — without the trial once it was refused.</summary>
    public PaywallOffer Offer => SubscriptionTrialOfferWithdrawn
        ? new PaywallOffer.NoSubscriptionTrial(_account.Account?.SubscriptionTrialUsed ?? false)
        : PaywallOffer.For(_account.Account);

    public bool ShowBack => _account.HasAccount;

    public bool ShowError => _account.HasError && !_account.RestoreExpanded;

    /// <summary>
    /// What Stripe must ask.
    /// </summary>
    public CheckoutPayment Payment => PixPaywall.Payment(_account.Account, _pcRegion(), PixDeclined);

    /// <summary>True when the plans are offered in reais to pay with Pix — the switch the view flips on.</summary>
    public bool ShowsPix => Payment == CheckoutPayment.Pix;

    /// <summary>
    /// Whether "pay with pix" is offered.
    /// </summary>
    public bool ShowPayWithPix => !ShowsPix && PixPaywall.Available(_account.Account, _pcRegion());

    /// <summary>
    /// True when this Checkout asks for a card and so begins with the seven-day trial. Never while the
    /// plans are offered in reais.
    /// </summary>
    public bool AsksSubscriptionTrial => !ShowsPix && Offer.OffersSubscriptionTrial;

    /// <summary>The honest prices for the currency the plans are shown and charged in — reais while the
    /// toggle is on Pix, dollars without an Account, the Account's own currency after.</summary>
    LocalPrices Prices => ShowsPix && _account.Account?.Pix is { } pix ? pix.PlanPrices : ShownPrices;

    /// <summary>
    /// The prices the plans are shown in.
    /// </summary>
    LocalPrices ShownPrices => LocalPrices.Shown(_account.Account);

    [RelayCommand]
    async Task CheckoutAsync()
    {
        if (SubscriptionTrialCheckoutOpened)
        {
            await _account.RefreshAsync();
            if (ShowHandOffIfSubscriptionTrialStarted()) return;
        }

        var plan = Plan;
        var payment = Payment;
        var subscriptionTrial = AsksSubscriptionTrial;
        var properties = (Session ?? new PaywallSession(ShownTrigger, _account.Account, _time, payment))
            .CheckoutProperties(plan, subscriptionTrial, payment);
        switch (await _account.OpenPlanCheckoutAsync(PlanChoices.Product(plan), subscriptionTrial, payment, properties))
        {
            case CheckoutOpened opened:
                LastCheckout = (opened.Url, _time.GetUtcNow(), opened.SubscriptionTrial, payment);
                Wait(opened.SubscriptionTrial);
                break;
            case PricingPageOpened:
                Wait(false);
                break;
            case SubscriptionTrialRefused:
                WithdrawSubscriptionTrial();
                break;
            default:
                ShowHandOffIfSubscriptionTrialStarted();
                break;
        }
    }

    /// <summary>
    /// "Open Checkout again": the last Checkout, within fourteen minutes of the one that first opened
    /// it, for the plan choice that made it; past that, or for another choice, a new one.
    /// </summary>
    [RelayCommand]
    async Task ReopenCheckoutAsync()
    {
        if (SubscriptionTrialCheckoutOpened)
        {
            await _account.RefreshAsync();
            if (ShowHandOffIfSubscriptionTrialStarted()) return;
        }

        if (LastCheckout is var (url, opened, subscriptionTrial, payment)
            && _time.GetUtcNow() - opened < ReopenWindow
            && subscriptionTrial == AsksSubscriptionTrial
            && payment == Payment)
        {
            _account.OpenCheckoutAgain(url);
            return;
        }

        await CheckoutAsync();
    }

    /// <summary>"Choose another plan": back from the wait to the same screen
    /// with the toggle on the plan they chose.</summary>
    [RelayCommand]
    void BackToPlans()
    {
        StopPoll();
        PollExpired = false;
        Phase = PaywallPhase.Plans;
    }

    /// <summary>"Check again": ask once, and keep looking while they sit on the wait.</summary>
    [RelayCommand]
    async Task CheckAgainAsync()
    {
        await _account.RefreshAsync();
        if (Phase == PaywallPhase.Waiting) StartPoll();
    }

    [RelayCommand]
    async Task NotNowAsync()
    {
        Dismiss(PaywallDismissal.NotNow);

        if (_account.HasAccount) Leave();
        else
        {
            StopPoll();
            Phase = PaywallPhase.Plans;
            await _account.StartTrialAsync();
        }
    }

    /// <summary>"Open Dorlatix.", where nothing is left undone.</summary>
    [RelayCommand]
    void OpenDorlatix() => Leave();

    void Leave()
    {
        StopPoll();
        Closed?.Invoke(this, EventArgs.Empty);
        Phase = PaywallPhase.Plans;
    }

    void Dismiss(PaywallDismissal via)
    {
        var session = Session;
        if (session is null) return; // a second dismissal (close after a command) counts nothing twice

        Session = null;
        _telemetry.Track("Pricing Dismissed", session.DismissedProperties(via, _time));
    }

    void Wait(bool subscriptionTrial)
    {
        if (Session is { } opened) Session = opened with { CheckoutOpened = true };
        SubscriptionTrialCheckoutOpened |= subscriptionTrial;
        WaitingForSubscriptionTrial = subscriptionTrial;
        Phase = PaywallPhase.Waiting;
        // The count reads the wait itself — no second timer keeping time on its behalf.
        StartPoll();
    }

    void WithdrawSubscriptionTrial()
    {
        SubscriptionTrialOfferWithdrawn = true;
        NotifyText();
        if (ShowHandOffIfSubscriptionTrialStarted()) return;
        _account.ShowError(L10n.Get("This account or PC already had a free week, so nothing was opened."));
        StopPoll();
        Phase = PaywallPhase.Plans;
    }

    /// <summary>
    /// Stripe's own answer, not the caller's memory: returning to the page cleared the memory while
    /// checkout was open, so without this the page invited them to pay for a trial Stripe had started
    /// and before checkout opened left their subscription unpaid. True when the hand-off is showing.
    /// </summary>
    bool ShowHandOffIfSubscriptionTrialStarted()
    {
        if (!Paywall.SubscriptionTrialStartedInBrowser(_account.Account, SubscriptionTrialCheckoutOpened)) return false;

        StopPoll();
        _account.RestoreExpanded = false; // never strand them behind the restore panel
        Phase = PaywallPhase.HandOff;
        return true;
    }

    void AccountArrived(PaywallSession session)
    {
        switch (Paywall.Landing(session.Baseline, _account.Account))
        {
            case PaywallLanding.SubscriptionTrialStarted:
                // "You're enabled" — on success, not on paying (the site's order). Deliberately no
                // automatic Continue: a user who just paid reads a silent close as a broken payment.
                Session = null;
                StopPoll();
                Phase = PaywallPhase.Started;
                break;
            case PaywallLanding.PlanStarted:
                // What was asked for is what they have: the page stays for someone else.
                Session = null;
                Leave();
                break;
            default:
                // Fires again per Account fetch — must never pull the page back.
                if (Phase == PaywallPhase.Waiting && ShowHandOffIfSubscriptionTrialStarted()) return;
                var offersSubscriptionTrial = Offer.OffersSubscriptionTrial;
                var payment = Payment;
                if (session.SubscriptionTrialOffered != offersSubscriptionTrial || session.Offer != payment)
                {
                    Session = session with
                    {
                        SubscriptionTrialOffered = offersSubscriptionTrial,
                        Offer = payment,
                    };
                }
                break;
        }
    }

    /// <summary>The restore-cancel escape (key, Back affordance, "Open Dorlatix.") returns them to the
    /// plans — the same as closing: the page is showing and nothing may be left behind it.</summary>
    internal void PlansClosed() { StopPoll(); Phase = PaywallPhase.Plans; }

    void ResetCheckout()
    {
        StopPoll();
        SubscriptionTrialCheckoutOpened = false;
        SubscriptionTrialOfferWithdrawn = false;
        PollExpired = false;
    }

    internal void SignedIn()
    {
        Session = null;
        PlansClosed();
    }

    internal void LanguagesChanged() => OnPropertyChanged(nameof(Headline));

    public bool PixDeclined { get; private set; }

    void OnAccountChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AccountViewModel.Account):
                NotifyText(); // the Pix switch's affordances follow the Account
                if (_account.Account is not null && Session is { } opened) AccountArrived(opened);
                break;
            case nameof(AccountViewModel.HasAccount):
                OnPropertyChanged(nameof(ShowBack));
                break;
            case nameof(AccountViewModel.HasError) or nameof(AccountViewModel.RestoreExpanded):
                OnPropertyChanged(nameof(ShowError));
                break;
        }
    }

    public PaywallViewModel(AccountViewModel account, LanguagesViewModel languages, TimeProvider time, ITelemetry telemetry, Func<string>? pcRegion = null)
    {
        _account = account ?? throw new ArgumentNullException(nameof(account));
        _languages = languages ?? throw new ArgumentNullException(nameof(languages));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        _pcRegion = pcRegion ?? (() => PixPaywall.PcRegion);

        account.PropertyChanged += OnAccountChanged;
    }

    /// <summary>Asks for the page under a trigger; a started plan stays on its page.</summary>
    public void Open(PaywallTrigger trigger)
    {
        Trigger = trigger;
        if (Phase != PaywallPhase.Started)
        {
            Session = null;
            StopPoll();
            Phase = PaywallPhase.Plans;
        }
    }

    /// <summary>The page came into view: a new session, unless this one is already counted.</summary>
    public void Appeared()
    {
        var trigger = ShownTrigger;
        if (Phase is PaywallPhase.HandOff or PaywallPhase.Started) return;
        if (trigger == PaywallTrigger.Onboarding && _account.TrialBusy) return;
        if (Session?.Trigger == trigger) return;

        ResetCheckout();
        var session = new PaywallSession(trigger, _account.Account, _time, Payment);
        Session = session;
        Plan = PlanChoice.Monthly;
        Phase = PaywallPhase.Plans;
        _account.RestoreExpanded = false;
        NotifyText();
        _telemetry.Screen("Pricing");
        _telemetry.Track("Pricing Viewed", session.ViewedProperties);
    }

    /// <summary>Quitting dismisses the page under its own reason.</summary>
    public void Quit() => Dismiss(PaywallDismissal.Quit);

    public void Dispose()
    {
        StopPoll();
        _account.PropertyChanged -= OnAccountChanged;
    }

    /// <summary>The wait reads the account each time it comes around.</summary>
    void StartPoll()
    {
        StopPoll();
        PollExpired = false;
        if (!_account.HasAccount) return;

        _poll = new CancellationTokenSource();
        _ = PollAsync(_poll);
    }

    void StopPoll()
    {
        _poll?.Cancel();
        _poll?.Dispose();
        _poll = null;
    }

    async Task PollAsync(CancellationTokenSource source)
    {
        var cancellationToken = source.Token;
        var deadline = _time.GetUtcNow() + CheckoutPollLifetime;
        try
        {
            while (true)
            {
                await Task.Delay(CheckoutPollInterval, _time, cancellationToken);
                if (Phase != PaywallPhase.Waiting) break;
                if (_time.GetUtcNow() >= deadline)
                {
                    PollExpired = true;
                    break;
                }
                await _account.RefreshAsync(cancellationToken);
            }
        }
        catch (OperationCanceledException) { }

        if (ReferenceEquals(_poll, source))
        {
            _poll = null;
            source.Dispose();
        }
    }

    public string Headline => L10n.Format("Your calls in %1$@ and %2$@", _languages.MyLanguage.InSentence, _languages.TheirLanguage.InSentence);

    public string Subtitle
    {
        get
        {
            if (ShowsPix) return L10n.Get("Pick a plan and pay in reais, with Pix or a card.");
            return Offer switch
            {
                PaywallOffer.SubscriptionTrial => L10n.Get("Try everything free for 7 days."),
                PaywallOffer.NoSubscriptionTrial { SubscriptionTrialUsed: true } => L10n.Get("Your free week is used. Pick a plan to keep translating."),
                _ => L10n.Get("Pick a plan to keep translating."),
            };
        }
    }

    public string MonthlyPrice => Prices.Format(Prices.Monthly);

    public string YearlyPrice => Prices.Format(Prices.Annual);

    public string YearlyDetail => L10n.Format("%@ a month, 120 minutes every month", Prices.Format(Prices.AnnualPerMonth));

    public bool ShowMonthsFree => Prices.MonthsFree >= 1;

    public string MonthsFreeBadge => Prices.MonthsFree switch
    {
        <= 0 => string.Empty,
        1 => L10n.Upper("1 month free"),
        var months => L10n.FormatUpper("%lld months free", months),
    };

    public string MonthlyAccessibleName => string.Join(", ", L10n.Get("Monthly"), MonthlyPrice + L10n.Get("/month"));

    public string YearlyAccessibleName => string.Join(", ", L10n.Get("Yearly"), YearlyPrice + L10n.Get("/year"));

    /// <summary>The length IS the name, unless free months print: a label exists so a screen reader
    /// says the price WITH the month it saves, not found behind expanding a card.</summary>
    public string YearlyAccessibleHelp => ShowMonthsFree
        ? string.Join(", ", MonthsFreeBadge, YearlyDetail)
        : YearlyDetail;

    public string CheckoutLabel
    {
        get
        {
            if (ShowsPix) return L10n.Get("Subscribe with Pix");
            if (AsksSubscriptionTrial) return L10n.Get("Start 7-day free trial");
            return Plan == PlanChoice.Monthly
                ? L10n.Format("Subscribe for %@ a month", MonthlyPrice)
                : L10n.Format("Subscribe for %@ a year", YearlyPrice);
        }
    }

    public string Note
    {
        get
        {
            if (AsksSubscriptionTrial)
                return Plan == PlanChoice.Monthly
                    ? L10n.Format("Continues in your browser to add a card. %1$@ today, then %2$@ a month until you cancel.", Prices.Zero, MonthlyPrice)
                    : L10n.Format("Continues in your browser to add a card. %1$@ today, then %2$@ for the year until you cancel.", Prices.Zero, YearlyPrice);
            return Plan == PlanChoice.Monthly
                ? L10n.Get("Continues in your browser. Renews monthly until you cancel.")
                : L10n.Get("Continues in your browser. Renews yearly until you cancel.");
        }
    }

    /// <summary>The trial card: the minutes to try today, the day a reminder goes out, the day the
    /// charge lands.</summary>
    public bool ShowTimeline => AsksSubscriptionTrial;

    public bool ShowPerks => !ShowTimeline;

    public string TimelineToday => L10n.Format("Full access, with 30 minutes to try it on real calls. %@ today.", Prices.Zero);

    public string TimelineReminderDate => L10n.WeekdayDate(Local(Dates.Reminder));

    public string TimelineChargeDate => L10n.WeekdayDate(Local(Dates.Charge));

    public string TimelineChargeText => Plan == PlanChoice.Monthly
        ? L10n.Format("Your plan starts at %@ a month. Cancel before then and you pay nothing.", MonthlyPrice)
        : L10n.Format("Your plan starts at %@ for the year. Cancel before then and you pay nothing.", YearlyPrice);

    /// <summary>Decides the wait-screen copy.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WaitingBody))]
    public partial bool WaitingForSubscriptionTrial { get; private set; }

    /// <summary>True once a Checkout that begins with the trial has opened.</summary>
    public bool SubscriptionTrialCheckoutOpened { get; private set; }

    /// <summary>True once the trial was refused, so the offer goes on without it.</summary>
    public bool SubscriptionTrialOfferWithdrawn { get; private set; }

    public string WaitingBody => L10n.Get(
        WaitingForSubscriptionTrial
            ? "Stripe checkout is open in your browser. Add a card to start your free week: nothing is charged today."
            : "Stripe checkout is open in your browser. Your plan starts when you pay.");

    public string StartedReminder => L10n.Format("%@, by email and in Dorlatix", TimelineReminderDate);

    public string StartedTrialEnds => TimelineChargeDate;

    public string StartedThen
    {
        get
        {
            var account = _account.Account;
            var trial = account is not null && account.InSubscriptionTrial;
            var plan = trial ? PlanChoices.For(account!) : Plan;
            var price = trial ? PlanPrices.Of(account!).Formatted : ShownPrices.Format(PlanPrices.Amount(ShownPrices, plan));
            return plan == PlanChoice.Monthly
                ? L10n.Format("%@ a month, 120 min a month", price)
                : L10n.Format("%@ for the year, 120 min a month", price);
        }
    }

    /// <summary>Whether the account carries a referral still pending.</summary>
    public bool ShowStartedReferral => _account.Account?.ReferralPending == true;

    DateTimeOffset Local(DateTimeOffset instant)
    {
        return TimeZoneInfo.ConvertTime(instant, _time.LocalTimeZone);
    }

    SubscriptionTrialDates Dates => SubscriptionTrialDates.For(_account.Account, _time);

    /// <summary>Tells the view to refresh every state-derived name.</summary>
    void NotifyText()
    {
        foreach (var name in TextProperties) OnPropertyChanged(name);
    }

    /// <summary>Every state-derived name the card shows.</summary>
    static readonly string[] TextProperties =
    [
        nameof(Payment), nameof(ShowsPix), nameof(ShowPayWithPix), nameof(AsksSubscriptionTrial),
        nameof(Offer), nameof(Subtitle),
        nameof(MonthlyPrice), nameof(YearlyPrice), nameof(YearlyDetail),
        nameof(ShowMonthsFree), nameof(MonthsFreeBadge),
        nameof(MonthlyAccessibleName), nameof(YearlyAccessibleName), nameof(YearlyAccessibleHelp), nameof(CheckoutLabel), nameof(Note),
        nameof(ShowTimeline), nameof(ShowPerks), nameof(TimelineToday),
        nameof(TimelineReminderDate), nameof(TimelineChargeDate), nameof(TimelineChargeText),
        nameof(StartedReminder), nameof(StartedTrialEnds), nameof(StartedThen), nameof(ShowStartedReferral),
    ];

    [RelayCommand]
    void OtherPaymentOptions()
    {
        PixDeclined = true;
        PaymentChanged();
    }

    [RelayCommand]
    void PayWithPix()
    {
        PixDeclined = false;
        PaymentChanged();
    }

    /// <summary>
    /// The payment just changed: the session follows the payment that will now be asked for.
    /// </summary>
    void PaymentChanged()
    {
        if (Session is { } session) Session = session with { Offer = Payment };
        NotifyText();
    }
}
