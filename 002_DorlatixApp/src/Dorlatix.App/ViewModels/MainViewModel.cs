/*
 * Main-window view model that owns the child view models, decides which one panel or banner the
 * window shows, and reports screen telemetry. Visible panels derive from three flags
 * (ShowingPricing, ShowingRecordings, EditingKey) plus call, account, paywall and referral state.
 * Child events funnel into NotifyPanels, which re-raises every derived property name and then
 * calls ReportScreen. ReportScreen sends telemetry only after SetVisible(true). The constructor
 * builds and wires Setup, Banners, Paywall and Referrals. InitializeAsync is meant to run once
 * afterwards, and Dispose releases Banners, Paywall and Referrals.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dorlatix.App.Services;
using Dorlatix.Core;
using Dorlatix.Core.Api;
using Dorlatix.Core.Plans;
using Dorlatix.Core.Referrals;

namespace Dorlatix.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly SettingsStore _settings;
    private readonly ITelemetry _telemetry;
    /// <summary>
    /// Supplies the region used to price the Pix top-up. The same delegate is handed to the
    /// paywall, so both read one region, and it is re-invoked on every read of PixTopUpCents.
    /// </summary>
    private readonly Func<string> _pcRegion;
    /// <summary>
    /// Gates ReportScreen: nothing is reported or marked as appeared while false.
    /// </summary>
    private bool _visible;
    /// <summary>
    /// Last screen name reported. Null makes the next ReportScreen send the current screen even if
    /// it has not changed.
    /// </summary>
    private string? _reportedScreen;

    public MainViewModel(
        CallViewModel call,
        DevicesViewModel devices,
        LanguagesViewModel languages,
        OptionsViewModel options,
        SettingsStore settings,
        AccountViewModel account,
        RecordingsViewModel recordings,
        UpdateViewModel update,
        IAudioDeviceInstaller installer,
        ITelemetry telemetry,
        IClipboard clipboard,
        IUiThread ui,
        TimeProvider time,
        Func<string>? pcRegion = null)
    {
        ArgumentNullException.ThrowIfNull(call);
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(languages);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(recordings);
        ArgumentNullException.ThrowIfNull(update);
        ArgumentNullException.ThrowIfNull(telemetry);
        ArgumentNullException.ThrowIfNull(time);

        Call = call;
        Devices = devices;
        Languages = languages;
        Options = options;
        _settings = settings;
        Account = account;
        Recordings = recordings;
        Update = update;
        _telemetry = telemetry;
        // These four are built here rather than injected, so this class owns them. Dispose
        // releases Banners, Paywall and Referrals.
        Setup = new AudioDeviceSetupViewModel(devices, installer, telemetry, ui);
        Banners = new PlanBannerViewModel(call, time);
        // A null pcRegion falls back to reading PixPaywall.PcRegion on each call, not a value
        // captured now.
        _pcRegion = pcRegion ?? (() => PixPaywall.PcRegion);
        Paywall = new PaywallViewModel(account, languages, time, telemetry, _pcRegion);
        Referrals = new ReferralViewModel(call, account, settings, telemetry, time, clipboard);

        // Subscriptions are made after every property is assigned, because the handlers read
        // Paywall, Referrals and Banners.
        settings.Changed += OnSettingsChanged;
        devices.PropertyChanged += OnDevicesChanged;
        // The class subscribes to its own event, so a token raised by HandleActivation reaches
        // OpenLink and any outside listeners alike.
        DeepLinkReceived += (_, token) => OpenLink(token);
        WatchPanels();
        WatchReferrals();
    }

    /// <summary>A welcome link the second instance forwarded to this, the running, instance.</summary>
    public event EventHandler<string>? DeepLinkReceived;

    public CallViewModel Call { get; }
    public DevicesViewModel Devices { get; }
    public LanguagesViewModel Languages { get; }
    public OptionsViewModel Options { get; }
    public AccountViewModel Account { get; }
    public RecordingsViewModel Recordings { get; }
    public UpdateViewModel Update { get; }
    public AudioDeviceSetupViewModel Setup { get; }
    public PlanBannerViewModel Banners { get; }

    /// <summary>
    /// Refreshes devices before copying their flags into Call, so the call starts from current
    /// device state. The account load is awaited last, with ConfigureAwait(false), and nothing
    /// after it needs the calling thread.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        Devices.Refresh();
        Call.VirtualDevicesPresent = Devices.VirtualDevicesPresent;
        Call.UsesDriver = Devices.UsesDriver;
        await Account.InitializeAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes a welcome link another window of this app was opened with, so the second instance's
    /// activation is not wasted. Says whether it carried one.
    /// </summary>
    public bool HandleActivation(string? commandLine)
    {
        // A command line without a token returns false and raises nothing.
        string? token = DeepLink.TokenFromCommandLine(commandLine);
        if (token is null)
        {
            return false;
        }
        Log.Info("deep link with a token received");
        DeepLinkReceived?.Invoke(this, token);
        return true;
    }

    public void Dispose()
    {
        Banners.Dispose();
        Paywall.Dispose();
        Referrals.Dispose();
    }

    /// <summary>
    /// Panels are re-raised for every settings change. A change that needs a restart takes
    /// precedence over voice-over tweaks, which are applied only when no restart is due.
    /// </summary>
    private void OnSettingsChanged(object? sender, SettingsChangedEventArgs e)
    {
        // Language feeds backend calls the paywall makes, and the panels' own text with it.
        NotifyPanels();
        Paywall.LanguagesChanged();
        if (e.New.NeedsRestartFrom(e.Old))
        {
            // The restart task is discarded, so this handler returns before the restart finishes.
            _ = Call.RestartAsync();
        }
        else if (e.New.VoiceOverLevel != e.Old.VoiceOverLevel
            || e.New.Ducking != e.Old.Ducking
            || e.New.DuckLevel != e.Old.DuckLevel)
        {
            Call.ApplyVoiceOverLevels();
        }
    }

    /// <summary>
    /// Keeps Call's copies of the device flags in step after InitializeAsync. Other device property
    /// changes are ignored.
    /// </summary>
    private void OnDevicesChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(DevicesViewModel.VirtualDevicesPresent) or nameof(DevicesViewModel.UsesDriver))
        {
            Call.VirtualDevicesPresent = Devices.VirtualDevicesPresent;
            Call.UsesDriver = Devices.UsesDriver;
        }
    }

    /// <summary>
    /// Names re-raised by NotifyPanels. A new derived property that reads call, account, paywall or
    /// referral state must be listed in one of these three arrays, or bindings will not refresh it.
    /// </summary>
    private static readonly string[] PanelProperties =
    {
        nameof(ShowRecordingsPanel),
        nameof(ShowReferralPanel),
        nameof(ShowPaywall),
        nameof(ShowPaywallPanel),
        nameof(ShowSubscriberPlans),
        nameof(ShowPricingPanel),
        nameof(ShowApiKeyPanel),
        nameof(ShowControls),
        nameof(ShowPlanBanners),
        nameof(ShowOutOfMinutesBanner),
        nameof(ShowCaptions),
        nameof(CaptionsSubtitle),
        nameof(ShowAccountCard),
        nameof(ShowMinutesLabel),
        nameof(ShowUseMyKey),
        nameof(ShowApiKeyFooter),
    };

    private static readonly string[] PurchaseProperties =
    {
        nameof(OutOfMinutesText),
        nameof(OutOfMinutesBuyLabel),
        nameof(TopUpTitle),
        nameof(OfferTopUp),
        nameof(ShowPlansButton),
        nameof(PlansLabel),
        nameof(AccountActionsEnabled),
        nameof(UseMyKeyEnabled),
        nameof(StatusErrorText),
        nameof(ShowStatusError),
        nameof(ShowStatusHint),
        nameof(PlanTitleClickable),
        nameof(MinutesLabelClickable),
        nameof(ShowPricingTopUp),
        nameof(ShowPixTopUp),
        nameof(PixTopUpTitle),
        nameof(ShowAccountStartPlan),
        nameof(ShowAccountPlanStartMessage),
    };

    /// <summary>
    /// Also raised on their own by NotifyReferrals when only the plan banner changed.
    /// </summary>
    private static readonly string[] ReferralProperties =
    {
        nameof(ShowReferralInvite),
        nameof(ShowReferralWelcome),
        nameof(ShowReferralReward),
        nameof(ShowReferralCodeEntry),
    };

    /// <summary>
    /// Source-generated ShowingPricing, ShowingRecordings and EditingKey. Their OnXChanged hooks at
    /// the end close the referral panel and re-notify.
    /// </summary>
    [ObservableProperty] private bool _showingPricing;
    [ObservableProperty] private bool _showingRecordings;
    [ObservableProperty] private bool _editingKey;

    public bool ShowRecordingsPanel => ShowingRecordings;

    /// <summary>The in-app paywall: a guest not on a call, or a started purchase.</summary>
    public bool ShowPaywall => !Account.HasAccount
        ? !Call.IsRunning
        : ShowingPricing && (Paywall.Phase == PaywallPhase.Started || Call.Account?.Subscription != true);

    public bool ShowPaywallPanel => !ShowingRecordings && ShowPaywall;

    /// <summary>A subscriber changing plans.</summary>
    public bool ShowSubscriberPlans => !ShowingRecordings && ShowingPricing && Account.HasAccount && !ShowPaywall;

    public bool ShowPricingPanel => ShowPaywallPanel || ShowSubscriberPlans;

    /// <summary>
    /// Panels rank recordings, referral, pricing, then API key. ShowControls is what remains when
    /// none of those is up.
    /// </summary>
    public bool ShowApiKeyPanel => !ShowingRecordings && !ShowReferralPanel && !ShowPricingPanel
        && !Call.IsRunning && (Account.NeedsOpenAiKey || EditingKey);

    public bool ShowControls => !ShowingRecordings && !ShowReferralPanel && !ShowPricingPanel && !ShowApiKeyPanel;

    public bool ShowPlanBanners => !ShowPaywall;

    public bool ShowOutOfMinutesBanner => Call.MinutesExhausted && !Call.InSubscriptionTrial;

    /// <summary>The transcript panel.</summary>
    public bool ShowCaptions => _settings.Current.Captions
        && (Call.IsRunning || Call.Captions.Lines.Count > 0);

    public string CaptionsSubtitle => Call.UsingByok
        ? L10n.Get("Live transcript of both sides (billed by OpenAI)")
        : L10n.Get("Live transcript of both sides (included)");

    public bool ShowAccountCard => Account.HasAccount;

    /// <summary>
    /// Comparing with true treats a missing account as not on trial, so the label shows.
    /// </summary>
    public bool ShowMinutesLabel => Call.Account?.Trial != true && !Call.UsingByok;

    public bool ShowUseMyKey => Account.ByokAllowed && !Account.HasOpenAiKey;

    public bool ShowApiKeyFooter => Call.UsingByok && !EditingKey;

    /// <summary>
    /// For example, zero recordings gives "Recordings" and three give "Recordings (3)".
    /// </summary>
    public string RecordingsLabel => Recordings.Count == 0
        ? L10n.Get("Recordings")
        : L10n.Format("Recordings (%lld)", Recordings.Count);

    public static string Version => AppVersion.Display;

    /// <summary>What the window is showing, which names the screen events.</summary>
    public string ScreenName => ShowRecordingsPanel ? "Recordings"
        : ShowReferralPanel ? "Referral"
        : ShowPricingPanel ? "Pricing"
        : ShowApiKeyPanel ? "API Key" : "Main";

    /// <summary>
    /// Whether the window is on screen, which is what makes a panel it shows count as seen. The main
    /// window never closes, so without this it reports against a window the user has not opened.
    /// </summary>
    public void SetVisible(bool visible)
    {
        // Repeated calls with the same value are no-ops. A real change clears _reportedScreen, so
        // showing the window again re-reports the current screen even if it is the same one.
        if (_visible == visible)
        {
            return;
        }
        _visible = visible;
        _reportedScreen = null;
        ReportScreen();
    }

    [RelayCommand] private void ClosePricing() => ShowingPricing = false;
    /// <summary>
    /// Refreshes the list before raising the flag, so the panel opens on current entries.
    /// </summary>
    [RelayCommand] private void ShowRecordings() { Recordings.Refresh(); ShowingRecordings = true; }
    [RelayCommand] private void HideRecordings() => ShowingRecordings = false;
    [RelayCommand] private void EditKey() => EditingKey = true;
    [RelayCommand] private void CancelKeyEdit() => EditingKey = false;
    [RelayCommand] private void RevealSaved() => Recordings.RevealPath(Call.LastSaved?.Path);

    private void WatchPanels()
    {
        // A call running out of minutes opens plans tagged OutOfMinutes.
        Call.PricingRequested += (_, _) => OpenPlans(PaywallTrigger.OutOfMinutes);
        Paywall.Closed += (_, _) => ShowingPricing = false;
        // Only Phase changes matter. A Started purchase forces pricing open, and panels are
        // re-notified for every phase change, since ShowPaywall depends on the phase.
        Paywall.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(Paywall.Phase))
            {
                return;
            }
            if (Paywall.Phase == PaywallPhase.Started)
            {
                ShowingPricing = true;
            }
            NotifyPanels();
        };
        // Signing in ends key editing. A sign-in by link while the paywall is up leaves pricing
        // open; any other sign-in closes it and tells the paywall.
        Account.SignedIn += (_, e) =>
        {
            EditingKey = false;
            // A guest's link from the paywall leaves the paywall up.
            if (e.ByLink && ShowPaywall)
            {
                return;
            }
            ShowingPricing = false;
            Paywall.SignedIn();
        };
        Call.PropertyChanged += (_, e) =>
        {
            // A newly saved recording updates the count, which in turn refreshes RecordingsLabel
            // through the Recordings handler below. Every call property change re-notifies all
            // panels.
            if (e.PropertyName == nameof(CallViewModel.LastSaved))
            {
                Recordings.RefreshCount();
            }
            NotifyPanels();
        };
        Account.PropertyChanged += (_, e) =>
        {
            // Signing out closes pricing so an account-only panel does not linger.
            if (e.PropertyName == nameof(AccountViewModel.HasAccount) && !Account.HasAccount)
            {
                ShowingPricing = false;
            }
            NotifyPanels();
        };
        Recordings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(RecordingsViewModel.Count))
            {
                OnPropertyChanged(nameof(RecordingsLabel));
            }
        };
        Call.Captions.Lines.CollectionChanged += (_, _) => OnPropertyChanged(nameof(ShowCaptions));
        // Loads the count once at startup so RecordingsLabel is right before any save.
        Recordings.RefreshCount();
    }

    private void NotifyPanels()
    {
        // Raises every name in the three arrays, then reports the screen that results.
        foreach (var name in PanelProperties
            .Concat(PurchaseProperties)
            .Concat(ReferralProperties))
        {
            OnPropertyChanged(name);
        }
        ReportScreen();
    }

    /// <summary>Reports what the window is on while it is visible.</summary>
    private void ReportScreen()
    {
        if (!_visible)
        {
            return;
        }
        // Appeared runs before the name check, so the paywall hears every notification pass while
        // it is up. Only this class's own telemetry is de-duplicated by screen name.
        if (ShowPaywallPanel)
        {
            Paywall.Appeared();
        }
        var screen = ScreenName;
        if (screen == _reportedScreen)
        {
            return;
        }
        // The name is recorded even for the paywall. Moving from the paywall to subscriber plans
        // keeps "Pricing", so no Pricing Viewed event follows.
        _reportedScreen = screen;
        // The paywall reports its own appearances, with what they were for; this one is every
        // other panel, and counting the paywall here too would double them.
        if (ShowPaywallPanel)
        {
            return;
        }
        _telemetry.Screen(screen);
        // Only the subscriber plan view tracks Pricing Viewed here, tagged with the paywall's
        // trigger and no trial offer.
        if (ShowSubscriberPlans)
        {
            _telemetry.Track("Pricing Viewed", new Dictionary<string, object?>
            {
                ["trigger"] = PaywallTriggers.Token(Paywall.Trigger),
                ["trial_offered"] = false,
            });
        }
    }

    // --- Plans and purchases ---

    public PaywallViewModel Paywall { get; }

    /// <summary>Shows plans for whatever tripped, unless a paywall purchase is already under way.</summary>
    public void OpenPlans(PaywallTrigger trigger)
    {
        // While a paywall purchase session is open, a new trigger is ignored so the session is not
        // replaced.
        if (ShowingPricing && ShowPaywall && Paywall.Session is not null)
        {
            return;
        }
        Paywall.Open(trigger);
        ShowingPricing = true;
        // Setting ShowingPricing reports only when it changes. This explicit call covers reopening
        // while pricing is already shown.
        ReportScreen();
    }

    /// <summary>The app is closing while the paywall is up.</summary>
    public void Quitting()
    {
        if (ShowPaywall)
        {
            Paywall.Quit();
        }
    }

    [RelayCommand] private void ShowPlans() => OpenPlans(PaywallTrigger.Upgrade);
    [RelayCommand] private void ShowPlansFromBanner() => OpenPlans(Banners.FreeMinutesTrigger);
    /// <summary>
    /// The trigger follows the minutes: exhausted gives OutOfMinutes, otherwise Upgrade.
    /// </summary>
    [RelayCommand] private void ShowPlansFromMinutes() => OpenPlans(
        Call.MinutesExhausted ? PaywallTrigger.OutOfMinutes : PaywallTrigger.Upgrade);

    private void OpenLink(string token)
    {
        // Pricing stays open only when a paywall session is in progress. The link itself is
        // handled asynchronously and its task is discarded.
        if (Paywall.Session is null)
        {
            ShowingPricing = false;
        }
        _ = Account.HandleDeepLinkAsync(token);
    }

    public string TopUpTitle
    {
        get
        {
            // The price shown comes from the call's account, so the label follows the account's
            // local prices.
            var shown = LocalPrices.Shown(Call.Account);
            return L10n.Format("Add 60 minutes — %@", shown.Format(shown.TopUp));
        }
    }

    public string OutOfMinutesText
    {
        get
        {
            if (Call.IsRunning)
            {
                return L10n.Get("Translation is paused. Your voice is still going through to the call.");
            }
            // A running call gets the paused message first. The renewal date is offered only when
            // a top-up is possible and a date is known.
            return Account.CanTopUp && Call.RenewalDate is { } renews
                ? L10n.Format("Your included minutes come back on %@. Add 60 now to keep going.",
                    L10n.MediumDate(renews))
                : L10n.Get("Add minutes to start translating again.");
        }
    }

    public string OutOfMinutesBuyLabel => Account.CanTopUp ? TopUpTitle : L10n.Get("See plans");

    /// <summary>
    /// Offered only to accounts that can top up, when low or out of minutes, and never during a
    /// subscription trial.
    /// </summary>
    public bool OfferTopUp => Account.CanTopUp
        && (Account.LowOnMinutes || Call.MinutesExhausted)
        && !Call.InSubscriptionTrial;

    // "Add 60 minutes" above already sells topping up; a second button under it answered nothing.
    public bool ShowPlansButton => !OfferTopUp && !Call.InSubscriptionTrial;

    public bool ShowAccountStartPlan => Call.InSubscriptionTrial
        && !Call.SubscriptionTrialCapped
        && Call.Account?.CancelAtPeriodEnd != true;

    /// <summary>
    /// When the button is hidden, nothing runs and a completed task is returned.
    /// </summary>
    public Task StartPlanFromAccountCardAsync() => ShowAccountStartPlan
        ? Account.StartPlanNowCommand.ExecuteAsync(AccountViewModel.AccountCardSource)
        : Task.CompletedTask;

    public bool ShowAccountPlanStartMessage => Call.InSubscriptionTrial
        && !Call.SubscriptionTrialCapped
        && Account.ShowPlanStartMessage;

    /// <summary>The plan title is a way in to plans; a trial is unlimited, so there is nothing to add.</summary>
    public bool PlanTitleClickable => !Call.InSubscriptionTrial;

    public bool MinutesLabelClickable => !Call.InSubscriptionTrial;

    public string PlansLabel => Call.Account?.Subscription == true
        ? L10n.Get("Change plan")
        : L10n.Get("Plans");

    /// <summary>
    /// Checkout or plan start in progress disables account actions.
    /// </summary>
    public bool AccountActionsEnabled => !(Account.CheckoutBusy || Account.PlanStartBusy);

    // Changing the key or signing out would cut a running call off; ending the call re-enables both.
    public bool UseMyKeyEnabled => AccountActionsEnabled && !Call.IsRunning;

    public bool ShowPricingTopUp => Account.CanTopUp;

    /// <summary>Whether the top-up is also offered with Pix: an account that can top up, in Brazil.</summary>
    public bool ShowPixTopUp => PixTopUpCents is not null;

    /// <summary>Brazil's own price for the same minutes, the Pix button's price.</summary>
    public string PixTopUpTitle => PixTopUpCents is { } cents
        ? L10n.Format("Add 60 minutes with Pix — %@", PriceFormat.Format(cents, "BRL"))
        : string.Empty;

    /// <summary>
    /// A failed card hides both the error and the hint. A call error wins over an account error.
    /// </summary>
    public string? StatusErrorText => !Call.CardFailed ? Call.ErrorText ?? Account.ErrorText : null;

    public bool ShowStatusError => StatusErrorText is not null;

    public bool ShowStatusHint => !Call.CardFailed && !ShowStatusError;

    /// <summary>
    /// Null means no Pix price applies for this account and region, which hides the Pix button and
    /// blanks its title.
    /// </summary>
    private long? PixTopUpCents => PixPaywall.TopUpCents(Call.Account, _pcRegion());

    [RelayCommand]
    private void UseOwnKey()
    {
        ShowingPricing = false;
        EditingKey = true;
    }

    /// <summary>
    /// Accounts that can top up buy directly; others are sent to plans tagged OutOfMinutes.
    /// </summary>
    [RelayCommand]
    private Task BuyOutOfMinutesAsync()
    {
        if (Account.CanTopUp)
        {
            return Account.BuyAsync("topup");
        }
        OpenPlans(PaywallTrigger.OutOfMinutes);
        return Task.CompletedTask;
    }

    // --- Invites ---

    public ReferralViewModel Referrals { get; }

    /// <summary>
    /// The panel needs a code to share; recordings outrank it.
    /// </summary>
    public bool ShowReferralPanel => !ShowingRecordings && Referrals.Showing && Referrals.HasCode;

    /// <summary>Only where no other banner or panel takes the space.</summary>
    private bool ReferralSlotFree => ShowPlanBanners
        && Banners.Banner is PlanBanner.None
        && !ShowOutOfMinutesBanner
        && !ShowReferralPanel;

    public bool ShowReferralInvite => ReferralSlotFree && Referrals.IsInvite;
    public bool ShowReferralWelcome => ReferralSlotFree && Referrals.IsWelcome;
    public bool ShowReferralReward => ReferralSlotFree && Referrals.IsReward;

    /// <summary>
    /// The decision is made by Referral.ShowsCodeEntry from the account, the paywall's trial offer
    /// and any applied code. It is re-raised when the paywall's Offer changes.
    /// </summary>
    public bool ShowReferralCodeEntry => Referral.ShowsCodeEntry(
        Account.HasAccount, Paywall.Offer.OffersSubscriptionTrial, Referrals.AppliedCode);

    /// <summary>From the account menu.</summary>
    public void OpenReferralFromMenu() => Referrals.Open(ReferralShareSource.Menu);

    private void WatchReferrals()
    {
        // Opening a referral clears the other panel flags. Their change hooks pass false to
        // CloseReferral, which leaves the referral showing.
        Referrals.Opening += (_, _) =>
        {
            ShowingRecordings = false;
            ShowingPricing = false;
        };
        Referrals.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(Referrals.Showing) or nameof(Referrals.Banner)
                or nameof(Referrals.HasCode) or nameof(Referrals.AppliedCode))
            {
                NotifyPanels();
            }
        };
        // A plan banner change affects only whether the referral slot is free, so only the
        // referral names are raised.
        Banners.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PlanBannerViewModel.Banner))
            {
                NotifyReferrals();
            }
        };
        Paywall.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PaywallViewModel.Offer))
            {
                OnPropertyChanged(nameof(ShowReferralCodeEntry));
            }
        };
    }

    /// <summary>
    /// Opening another panel closes the referral; closing one leaves it alone.
    /// </summary>
    private void CloseReferral(bool opened)
    {
        if (opened)
        {
            Referrals.Showing = false;
        }
    }

    private void NotifyReferrals()
    {
        foreach (var name in ReferralProperties)
        {
            OnPropertyChanged(name);
        }
    }

    partial void OnShowingPricingChanged(bool value)
    {
        Log.Info(value ? "pricing shown" : "pricing closed");
        CloseReferral(value);
        // The paywall hears of the closing here, whichever path closed it.
        if (!value)
        {
            // Every path that clears ShowingPricing passes through here, so PlansClosed runs once
            // per real close.
            Paywall.PlansClosed();
        }
        NotifyPanels();
    }

    partial void OnShowingRecordingsChanged(bool value)
    {
        CloseReferral(value);
        NotifyPanels();
    }

    partial void OnEditingKeyChanged(bool value)
    {
        CloseReferral(value);
        NotifyPanels();
    }
}
