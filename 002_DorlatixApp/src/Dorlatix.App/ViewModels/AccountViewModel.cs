using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dorlatix.App.Services;
using Dorlatix.Core;
using Dorlatix.Core.Api;
using Dorlatix.Core.Plans;
using Dorlatix.Core.Referrals;
using Dorlatix.Core.Translation;

namespace Dorlatix.App.ViewModels;

/// <summary>
/// The account as the UI shows it: the balance, the plan, and the ways to start one (a trial if
/// there is no account yet, otherwise a website checkout).
/// </summary>
public sealed partial class AccountViewModel : ObservableObject, IDisposable
{
    /// <summary>How often the balance is re-read while the window is up.</summary>
    public static readonly System.TimeSpan RefreshInterval = System.TimeSpan.FromSeconds(60);

    /// <summary>How often the account is asked again while a payment waits for the bank's approval.</summary>
    public static readonly System.TimeSpan PlanStartWatchInterval = System.TimeSpan.FromSeconds(3);

    /// <summary>How long that watch goes on before it gives up.</summary>
    public static readonly System.TimeSpan PlanStartWatchLifetime = System.TimeSpan.FromMinutes(15);

    /// <summary>How often the account is re-read while it is in a subscription trial.</summary>
    public static readonly System.TimeSpan SubscriptionTrialRefreshInterval = System.TimeSpan.FromHours(1);

    /// <summary>The shortest time between two refreshes the window's activation triggers.</summary>
    public static readonly System.TimeSpan ActivationRefreshMinimum = System.TimeSpan.FromSeconds(30);

    /// <summary>How far ahead of a trial reminder's instant the account is re-read.</summary>
    private static readonly System.TimeSpan ReminderRefreshLead = System.TimeSpan.FromHours(1);

    /// <summary>
    /// The shortest delay a reminder may set for the next refresh; anything shorter leaves
    /// <see cref="SubscriptionTrialRefreshInterval"/> in place.
    /// </summary>
    private static readonly System.TimeSpan MinimumRefreshLead = System.TimeSpan.FromSeconds(60);

    /// <summary>How long after each change the balance is looked at again.</summary>
    public static readonly IReadOnlyList<System.TimeSpan> SettleDelays =
    [
        System.TimeSpan.FromSeconds(1.5),
        System.TimeSpan.FromSeconds(3),
        System.TimeSpan.FromSeconds(5),
        System.TimeSpan.FromSeconds(8),
    ];

    /// <summary>The length every account code is.</summary>
    public const int AccountCodeLength = 20;

    private static readonly string[] DerivedProperties =
    [
        nameof(Account), nameof(HasAccount), nameof(IsPaid), nameof(IsLicensed), nameof(HasOpenAiKey),
        nameof(NeedsOpenAiKey), nameof(ByokAllowed), nameof(MustUseOwnKey), nameof(PreferOwnKey),
        nameof(CredentialChoiceIndex), nameof(CanChooseCredential), nameof(KeyExplanation), nameof(KeyPlaceholder),
        nameof(MinutesChoiceText), nameof(CredentialHint), nameof(CanTopUp), nameof(LowOnMinutes),
    ];

    private readonly DorlatixApi _api;
    private readonly CallViewModel _call;
    private readonly ISecretStore _secrets;
    private readonly AccountCache _cache;
    private readonly SettingsStore _settings;
    private readonly IShell _shell;
    private readonly OpenAiKeyProbe _probeKey;
    private readonly InstallIdentity _install;
    private readonly System.TimeProvider _time;
    private readonly ITelemetry _telemetry;
    private System.Threading.CancellationTokenSource? _polling;
    private (string Plan, int Seconds)? _logged;

    /// <summary>The source a plan start from the balance card is counted under.</summary>
    public const string CapCardSource = "cap_card";

    // The source a plan start from the account page is counted under.
    public const string AccountCardSource = "account_card";

    private System.Threading.CancellationTokenSource? _planStartWatch;
    private System.DateTimeOffset? _lastActivationRefresh;
    private System.Threading.CancellationTokenSource? _subscriptionTrialRefresh;

    /// <summary>Whether a trial of the relay is being taken (shows the spinner on its button).</summary>
    [ObservableProperty]
    public partial bool TrialBusy { get; private set; }

    /// <summary>Whether a purchase is being checked out (shows the spinner on its button).</summary>
    [ObservableProperty]
    public partial bool CheckoutBusy { get; private set; }

    /// <summary>Whether an account code is being checked or sent (shows the spinner on its button).</summary>
    [ObservableProperty]
    public partial bool RestoreBusy { get; private set; }

    /// <summary>The code box's own link says "didn't get it" once the first email is gone.</summary>
    [ObservableProperty]
    public partial bool RestoreSent { get; private set; }

    public bool CanTopUp => Account?.CanTopUp ?? false;

    public bool LowOnMinutes => Account?.LowOnMinutes ?? false;

    /// <summary>
    /// Starts a trial of the relay on this PC's hardware ID. On success the token is kept and the
    /// plan refreshed, exactly like <see cref="RestoreAsync"/> for a returning buyer.
    /// </summary>
    /// <returns><c>true</c> if a trial is under way (or the account is already paid); <c>false</c> otherwise.</returns>
    public async Task<bool> StartTrialAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        if (TrialBusy)
        {
            return false;
        }

        // Paid server-side already: asking again could only be refused.
        if (IsPaid)
        {
            return true;
        }

        var hardwareId = _install.Hardware;
        if (hardwareId is null || hardwareId.Length < 8)
        {
            ErrorText = L10n.Get("Could not read this PC’s hardware ID, so a trial cannot start.");
            return false;
        }

        TrialBusy = true;
        ErrorText = null;
        try
        {
            var response = await _api.StartTrialAsync(hardwareId, InstallId(), _install.DownloadId, cancellationToken);
            if (IsPaid)
            {
                return true; // the account became paid while the request was away
            }
            Log.Info($"trial: {response.Account.SecondsRemaining} s left");
            if (!ApplyToken(response.Token, response.Account))
            {
                return false;
            }
            SignedIn?.Invoke(this, new SignedInEventArgs(byLink: false));
            return true;
        }
        catch (DorlatixApiException error)
        {
            ErrorText = ApiErrorText("trial", error, status => status == 429
                ? FailureReason.TrialUnavailable
                : null);
            return false;
        }
        finally
        {
            TrialBusy = false;
        }
    }

    /// <summary>The account as last read from the server, or <c>null</c>.</summary>
    public Dorlatix.Core.Api.AccountSnapshot? Account => _call.Account;

    /// <summary>The call this account pays for.</summary>
    public CallViewModel Call => _call;

    /// <summary>True once this install holds an account token.</summary>
    public bool HasAccount => _call.Credentials.HasToken;

    /// <summary>True once the account is known and past its trial.</summary>
    public bool IsPaid => HasAccount && Account is { Trial: false };

    /// <summary>True when the account was bought as a one-off: it works on the buyer's own OpenAI key.</summary>
    public bool IsLicensed => Account?.Byok ?? false;

    /// <summary>Whether an OpenAI key is saved on this install.</summary>
    public bool HasOpenAiKey => _call.Credentials.OpenAiKey is not null;

    /// <summary>True when the plan is licence-only and no OpenAI key is saved yet: a call has nothing to translate with.</summary>
    public bool NeedsOpenAiKey
        => HasAccount && Account is { Subscription: false, Byok: true, LicenseOnly: true } && !HasOpenAiKey;

    /// <summary>The last error from asking the account, or null when the last ask worked.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? ErrorText { get; private set; }

    /// <summary>Whether <see cref="ErrorText"/> holds an error.</summary>
    public bool HasError => ErrorText is not null;

    /// <summary>
    /// Whether the user may choose the credential they use: an OpenAI key is saved and the plan
    /// does not leave the key as the only way to go on.
    /// </summary>
    public bool CanChooseCredential => HasOpenAiKey && !MustUseOwnKey;

    /// <summary>Whether the shown plan lets this install use its own OpenAI key at all.</summary>
    public bool ByokAllowed => Account is { ByokAllowed: true } or { Byok: true };

    /// <summary>True when the shown plan's minutes are spent and its saved key is the way it can still be used.</summary>
    public bool MustUseOwnKey => _call.MustUseOwnKey;

    /// <inheritdoc cref="CallViewModel.PreferOwnKey"/>
    public bool PreferOwnKey
    {
        get => _call.PreferOwnKey;
        set
        {
            if (MustUseOwnKey || value == PreferOwnKey)
            {
                return;
            }

            _settings.Update(settings => settings with { PreferOwnKey = value });
        }
    }

    /// <summary>
    /// Which row the credential picker shows — 0 for the key, 1 for the
    /// minutes — bound two-way to a <c>ListView</c> rather than a pair of booleans, because
    /// the list is what makes Left and Right move within it without any key handling of our own.
    /// </summary>
    public int CredentialChoiceIndex
    {
        get => PreferOwnKey ? 0 : 1;
        set
        {
            if (value is 0 or 1)
            {
                PreferOwnKey = value == 0;
            }
        }
    }

    /// <summary>The label of the option that spends the included minutes, with how many are left.</summary>
    public string MinutesChoiceText => L10n.Format("Use my Dorlatix minutes (%lld left)", Account?.MinutesRemaining ?? 0);

    /// <summary>Why the plan offers a key field at all, and where the key is kept.</summary>
    public string KeyExplanation => Account?.Subscription ?? false
        ? L10n.Get("Your subscription lets you use your own OpenAI key instead. It is kept in Windows Credential Manager and only ever sent to OpenAI.")
        : L10n.Get("Your Dorlatix license lets you use your own OpenAI key. It is kept in Windows Credential Manager and only ever sent to OpenAI.");

    /// <summary>The key box's placeholder: a key's shape, or a hint that one is already saved.</summary>
    public string KeyPlaceholder => HasOpenAiKey
        ? L10n.Get("Replace the saved key")
        : L10n.Get("sk-…");

    /// <summary>The note under the credential picker for the option chosen.</summary>
    public string CredentialHint => PreferOwnKey
        ? L10n.Get("Nothing is metered while your key is in use. Your included minutes wait as a fallback.")
        : L10n.Get("Your key stays saved. Switch back any time.");

    /// <summary>True while the OpenAI key is being checked against OpenAI.</summary>
    [ObservableProperty]
    public partial bool KeyBusy { get; private set; }

    /// <summary>
    /// Whether the draft can be submitted as-is: a draft on the wrong track — a ChatGPT
    /// subscription pasted where an API key belongs — disables the button up front rather than
    /// become a call to OpenAI that could only be refused. <paramref name="draft"/> is the box's
    /// own text, passed in because that is where the user is looking; reading
    /// <see cref="CallViewModel.Credentials"/> would check the last key saved instead,
    /// which a change is not until it has passed the check this disables.
    /// </summary>
    public bool CanSaveKey(string? draft) => OpenAiAuth.LooksLikeKey(draft) && !KeyBusy;

    /// <summary>
    /// The note beside the key box while what is typed there is not a key at all. Not validation:
    /// what is typed is still checked against OpenAI before it is kept. It says why the submit
    /// button is disabled.
    /// </summary>
    /// <param name="draft">What the box holds right now.</param>
    public static string? KeyShapeWarning(string? draft)
        => string.IsNullOrWhiteSpace(draft) || OpenAiAuth.LooksLikeKey(draft)
            ? null
            : L10n.Get("An OpenAI API key starts with sk-. A ChatGPT subscription is not one — use Get a key below.");

    /// <summary>
    /// Checks <paramref name="key"/> against OpenAI and keeps it. OpenAI is the test: the shape of
    /// the string says nothing about whether the key still works.
    /// </summary>
    /// <returns><c>null</c> when the key was kept; the message to show otherwise.</returns>
    public async Task<string?> SaveOpenAiKeyAsync(string key, System.Threading.CancellationToken cancellationToken = default)
    {
        var trimmed = key?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            return L10n.Get("Paste your OpenAI API key.");
        }
        if (!OpenAiAuth.LooksLikeKey(trimmed))
        {
            return L10n.Get("An OpenAI API key starts with sk-. A ChatGPT subscription is not one.");
        }

        KeyBusy = true;
        try
        {
            var verdict = await _probeKey(trimmed, cancellationToken);
            // Valid or not, the user keyed something in.
            var valid = verdict.Status == OpenAiKeyStatus.Valid;
            var probeDetail = Telemetry.Scrub(verdict.Detail);
            var keyEvent = new Dictionary<string, object> { ["valid"] = valid };
            if (!valid && probeDetail.Length > 0)
            {
                keyEvent["reason"] = probeDetail;
            }
            _telemetry.Track("API Key Entered", keyEvent);
            if (!valid)
            {
                Log.Warn($"OpenAI key check: {verdict.Status} {probeDetail}");
                return Failure.AccountText(verdict.Status switch
                {
                    OpenAiKeyStatus.Rejected => FailureReason.KeyRejected,
                    _ => FailureReason.Offline,
                });
            }

            _secrets.Write("OpenAI API key", trimmed);
            _call.Credentials = _call.Credentials with { OpenAiKey = trimmed };
            ErrorText = null;

            // A call running on the relay switches to the saved key at once.
            if (!StoreCredentialChoice(null)
                && _call.State == TranslatorState.Passthrough && _call.UsingByok)
            {
                _call.RestartAsync();
            }
            return null;
        }
        catch (SecretStoreException error)
        {
            return L10n.Format("Could not save the key: %@", error.InnerException?.Message ?? string.Empty);
        }
        finally
        {
            KeyBusy = false;
        }
    }

    /// <summary>Deletes this install's saved key. The account token is untouched.</summary>
    public string? RemoveOpenAiKey()
    {
        try
        {
            _secrets.Delete("OpenAI API key");
        }
        catch (SecretStoreException error)
        {
            Log.Warn($"could not remove the OpenAI key: {error.InnerException?.Message}");
            ErrorText = L10n.Format("Could not remove the key: %@", error.InnerException?.Message ?? string.Empty);
            return ErrorText;
        }

        _call.Credentials = _call.Credentials with { OpenAiKey = null };
        ErrorText = null;
        Log.Info("OpenAI key removed");

        // Any call running is restarted without the key.
        if (!StoreCredentialChoice(null) && _call.IsRunning)
        {
            _call.RestartAsync();
        }
        return null;
    }

    /// <summary>
    /// Saves <paramref name="preferOwnKey"/> as the credential choice unless it already is the
    /// saved one. Returns whether anything was saved.
    /// </summary>
    private bool StoreCredentialChoice(bool? preferOwnKey)
    {
        if (_settings.Current.PreferOwnKey == preferOwnKey)
        {
            return false;
        }

        _settings.Update(settings => settings with { PreferOwnKey = preferOwnKey });
        return true;
    }

    /// <summary>A choice saved elsewhere changes what the buttons on screen say.</summary>
    private void OnSettingsChanged(object? sender, SettingsChangedEventArgs e)
    {
        if (e.Old.PreferOwnKey != e.New.PreferOwnKey)
        {
            _call.NotifyCredentialChoiceChanged();
            NotifyDerived();
        }
    }

    /// <summary>Opens checkout for <paramref name="product"/> paid by card.</summary>
    [RelayCommand]
    public Task BuyAsync(string? product)
        => OpenCheckoutAsync(
            product,
            new Dictionary<string, object?> { ["product"] = product, ["payment"] = CheckoutPayments.Token(CheckoutPayment.Card) },
            CheckoutPayment.Card);

    /// <summary>
    /// Opens a Stripe checkout for <paramref name="product"/>, falling back to the pricing page
    /// when the server cannot open one, and counts it as <c>Checkout Opened</c> either way.
    /// Concurrent calls are refused rather than open two tabs.
    /// </summary>
    /// <param name="product">The plan to buy.</param>
    /// <param name="tracked">What the telemetry event is counted with.</param>
    /// <returns>
    /// <c>true</c> once a checkout or the pricing page was opened; <c>false</c> when nothing was
    /// asked: an unknown product, or another checkout or plan start already running.
    /// </returns>
    public async Task<bool> OpenCheckoutAsync(
        string? product,
        IReadOnlyDictionary<string, object?> tracked,
        CheckoutPayment payment = CheckoutPayment.Card)
    {
        if (!DorlatixApi.Products.Contains(product) || CheckoutBusy || PlanStartBusy)
        {
            return false;
        }

        CheckoutBusy = true;
        ErrorText = null;
        try
        {
            var result = await _api.CreateCheckoutAsync(
                product, Account?.StripeCustomerId, _call.Credentials.Token, InstallId(), _install.DownloadId,
                false, LocalPrices.Shown(Account).Currency, payment, ReferralCodeFor(product));

            var url = (result as CheckoutResult.Opened)?.Url
                ?? throw new DorlatixApiException(409, "trial_unavailable");
            if (url.Scheme != Uri.UriSchemeHttps && !url.IsLoopback)
            {
                throw new DorlatixApiException(502, "Checkout returned an address that is not https.");
            }
            _shell.Open(url.AbsoluteUri);
        }
        catch (Exception error) when (error is DorlatixApiException or SignedOutException)
        {
            ErrorText = L10n.Format("Could not open checkout: %@", ApiErrorText("checkout", error));
            OpenPricingPage(product);
        }
        finally
        {
            CheckoutBusy = false;
        }

        _telemetry.Track("Checkout Opened", tracked);
        return true;
    }

    /// <summary>Opens Stripe's billing portal for the account, or the pricing page when it cannot be opened.</summary>
    [RelayCommand]
    public async Task OpenBillingPortalAsync()
    {
        if (_call.Credentials.Token is not { } token || CheckoutBusy || PlanStartBusy)
        {
            return;
        }

        CheckoutBusy = true;
        ErrorText = null;
        try
        {
            var portal = await _api.BillingPortalAsync(token);
            if (portal.Scheme != Uri.UriSchemeHttps && !portal.IsLoopback)
            {
                throw new DorlatixApiException(502, "The billing portal returned an address that is not https.");
            }
            _shell.Open(portal.AbsoluteUri);
        }
        catch (Exception error) when (error is DorlatixApiException or SignedOutException)
        {
            ErrorText = ApiErrorText("billing portal", error);
            OpenPricingPage(null);
        }
        finally
        {
            CheckoutBusy = false;
        }
    }

    /// <summary>
    /// Opens a checkout for <paramref name="product"/> that may start a subscription trial, and
    /// says what was opened: the checkout, the pricing page, or nothing.
    /// </summary>
    public async Task<PlanCheckout> OpenPlanCheckoutAsync(
        string product,
        bool subscriptionTrial,
        CheckoutPayment payment,
        IReadOnlyDictionary<string, object?> tracked)
    {
        System.ArgumentNullException.ThrowIfNull(tracked);

        // The same guards a Buy button leaves closed: a known product, and no two checkouts in
        // flight at once.
        if (!DorlatixApi.Products.Contains(product) || CheckoutBusy || PlanStartBusy)
        {
            return new PlanCheckout.NothingOpened();
        }

        CheckoutBusy = true;
        ErrorText = null;
        try
        {
            var result = await _api.CreateCheckoutAsync(
                product, Account?.StripeCustomerId, _call.Credentials.Token, InstallId(), _install.DownloadId,
                subscriptionTrial, LocalPrices.Shown(Account).Currency, payment, ReferralCodeFor(product));

            if (result is CheckoutResult.Opened opened && (opened.SubscriptionTrial || !subscriptionTrial))
            {
                _shell.Open(opened.Url.AbsoluteUri);
                _telemetry.Track("Checkout Opened", tracked);
                return new PlanCheckout.Opened(opened.Url, opened.SubscriptionTrial);
            }

            // The server would not start the trial asked for; take the account it answered with,
            // or read it again, so the next screen does not ask the same way.
            Log.Info("checkout: the server will not start a subscription trial here");
            await TakeRefusedAccountAsync((result as CheckoutResult.SubscriptionTrialUnavailable)?.Account);
            return new PlanCheckout.SubscriptionTrialRefused();
        }
        catch (Exception error) when (error is DorlatixApiException or SignedOutException)
        {
            ErrorText = L10n.Format("Could not open checkout: %@", ApiErrorText("checkout", error));
            if (subscriptionTrial)
            {
                // The pricing page sells no trials, so it is no fallback for one.
                return new PlanCheckout.NothingOpened();
            }
            OpenPricingPage(product);
            _telemetry.Track("Checkout Opened", tracked);
            return new PlanCheckout.PricingPageOpened();
        }
        finally
        {
            CheckoutBusy = false;
        }
    }

    /// <summary>Opens a checkout the server has already created once more.</summary>
    internal void OpenCheckoutAgain(Uri url) => _shell.Open(url.AbsoluteUri);

    internal void ShowError(string text) => ErrorText = text;

    /// <summary>
    /// Applies an account the server returned with a refusal. When it is not the account on
    /// screen, or none came with the refusal, the account is read again instead, so a stale answer
    /// never replaces a fresher one.
    /// </summary>
    private async Task TakeRefusedAccountAsync(AccountSnapshot? snapshot)
    {
        if (snapshot is not null && snapshot.Id == Account?.Id)
        {
            Apply(snapshot);
        }
        else
        {
            await RefreshAsync();
        }
    }

    public AccountViewModel(
        DorlatixApi api,
        CallViewModel call,
        ISecretStore secrets,
        AccountCache cache,
        SettingsStore settings,
        IShell shell,
        OpenAiKeyProbe probeKey,
        InstallIdentity install,
        TimeProvider time,
        ITelemetry telemetry)
    {
        _api = api ?? throw new System.ArgumentNullException(nameof(api));
        _call = call ?? throw new System.ArgumentNullException(nameof(call));
        _secrets = secrets ?? throw new System.ArgumentNullException(nameof(secrets));
        _cache = cache ?? throw new System.ArgumentNullException(nameof(cache));
        _settings = settings ?? throw new System.ArgumentNullException(nameof(settings));
        _shell = shell ?? throw new System.ArgumentNullException(nameof(shell));
        _probeKey = probeKey ?? throw new System.ArgumentNullException(nameof(probeKey));
        _install = install ?? throw new System.ArgumentNullException(nameof(install));
        _time = time ?? throw new System.ArgumentNullException(nameof(time));
        _telemetry = telemetry ?? throw new System.ArgumentNullException(nameof(telemetry));

        call.SigningOut += OnSigningOut;
        call.PropertyChanged += OnCallChanged;

        // A credential choice saved elsewhere changes what the buttons on screen say.
        settings.Changed += OnSettingsChanged;
    }

    public event System.EventHandler<SignedInEventArgs>? SignedIn;

    public void StartPolling()
    {
        if (_polling is not null)
        {
            return;
        }

        _polling = new System.Threading.CancellationTokenSource();
        _ = PollAsync(_polling.Token);
    }

    public void StopPolling()
    {
        _polling?.Cancel();
        _polling?.Dispose();
        _polling = null;
    }

    /// <summary>Re-reads the balance every <see cref="RefreshInterval"/> until cancelled.</summary>
    private async System.Threading.Tasks.Task PollAsync(System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await System.Threading.Tasks.Task.Delay(RefreshInterval, _time, cancellationToken);
                await RefreshAsync(cancellationToken);
            }
        }
        catch (System.OperationCanceledException)
        {
        }
    }

    /// <summary>Shows the cached balance, if there is one, then reads the account from the server.</summary>
    public async System.Threading.Tasks.Task InitializeAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        if (HasAccount && Account is null)
        {
            _call.Account = _cache.Load();
        }
        await RefreshAsync(cancellationToken);
    }

    /// <summary>Reads the balance once from the server, into <see cref="Account"/>.</summary>
    public async System.Threading.Tasks.Task RefreshAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        var token = _call.Credentials.Token;
        if (token is null)
        {
            return; // signed out: there is no account to read
        }

        try
        {
            var account = await _api.GetAccountAsync(token, cancellationToken);
            if (_call.Credentials.Token != token)
            {
                return;
            }
            Apply(account);
            if (_logged != (account.Plan, account.SecondsRemaining))
            {
                _logged = (account.Plan, account.SecondsRemaining);
                Log.Info($"account: plan {account.Plan}, {account.SecondsRemaining} s left");
            }

            AfterRefresh(token, account);
        }
        catch (SignedOutException)
        {
            // The API rejected the token. Forget it so the window stops pretending it has paid access.
            if (_call.Credentials.Token == token)
            {
                Log.Warn("the API rejected the token");
                _call.SignOut(SignOutReason.TokenRejected);
            }
        }
        catch (DorlatixApiException error)
        {
            // Keep whatever was shown last: a flaky connection shouldn't blank the balance.
            Log.Warn("could not read the account: " + error.Message);
        }
    }

    /// <summary>
    /// Takes the account token a deep link carried, reads the account, and keeps reading it while
    /// the balance settles.
    /// </summary>
    public async System.Threading.Tasks.Task HandleDeepLinkAsync(string token, System.Threading.CancellationToken cancellationToken = default)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(token);
        token = token.Trim();

        if (_call.Credentials.Token != token)
        {
            // A different account than the one on screen - don't keep showing the old balance.
            _call.Account = null;
            _cache.Clear();
            ErrorText = null;
        }

        if (!ApplyToken(token, account: null))
        {
            return;
        }

        await RefreshAsync(cancellationToken);

        if (_call.Credentials.Token == token)
        {
            SignedIn?.Invoke(this, new SignedInEventArgs(byLink: true));
        }

        // The purchase may not have reached the account yet: keep asking for a while.
        await SettleBalanceAsync(cancellationToken);
    }

    public void Dispose()
    {
        StopPolling();
        StopSubscriptionTrialRefresh();
        StopPlanStartWatch();
        _call.SigningOut -= OnSigningOut;
        _call.PropertyChanged -= OnCallChanged;
        _settings.Changed -= OnSettingsChanged;
    }

    /// <summary>
    /// Lets a running call follow the account just read: a call on another account's token is
    /// restarted, a relay call that can run on the saved key switches to it, and a pass-through
    /// call resumes translating once the account allows it.
    /// </summary>
    private void AfterRefresh(string token, AccountSnapshot account)
    {
        if (_call.IsRunning && _call.RunningToken is { } running && running != token)
        {
            Log.Info("the account changed during a call: restarting with the new token");
            _call.RestartAsync();
            return;
        }

        if (_call.State == TranslatorState.Passthrough && _call.RunningToken is not null && _call.UsingByok)
        {
            Log.Info("a wire on the relay can translate on the saved key now: restarting with it");
            _call.RestartAsync();
            return;
        }

        if (_call.State == TranslatorState.Passthrough && _call.RunningToken is not null && !account.ShouldStartPassthrough)
        {
            _call.ResumeTranslation();
        }
    }

    /// <summary>Shows <paramref name="account"/> and keeps it in the cache.</summary>
    private void Apply(AccountSnapshot account)
    {
        _call.Account = account;
        ForgetPlanStartFailureFor(account);
        _cache.Save(account);
        if (account.SecondsRemaining > 0)
        {
            ErrorText = null;
        }
    }

    /// <summary>
    /// Saves <paramref name="token"/> as this install's account token and shows
    /// <paramref name="account"/>, if one came with it. A different account than before forgets
    /// the old one's cached balance and plan start.
    /// </summary>
    /// <returns><c>false</c>, with <see cref="ErrorText"/> set, when the token could not be saved.</returns>
    private bool ApplyToken(string token, AccountSnapshot? account)
    {
        var previous = _call.Credentials.Token;
        try
        {
            _secrets.Write(CredentialStore.DorlatixTokenItem(_api.Origin), token);
        }
        catch (SecretStoreException error)
        {
            Log.Error("could not save the token: " + error.InnerException?.Message);
            ErrorText = L10n.Format("Could not save the account: %@", error.InnerException?.Message ?? string.Empty);
            return false;
        }

        if (previous is not null && previous != token)
        {
            _cache.Clear();
            ForgetPlanStart();
        }

        _call.Credentials = _call.Credentials with { Token = token, TokenStored = true };
        if (account is not null)
        {
            Apply(account);
        }
        return true;
    }

    /// <summary>Emails the account code to <paramref name="email"/>.</summary>
    public async System.Threading.Tasks.Task EmailAccountCodeAsync(string email, System.Threading.CancellationToken cancellationToken = default)
    {
        var normalized = email?.Trim() ?? string.Empty;
        if (!normalized.Contains('@') || normalized.Length <= 3)
        {
            ErrorText = L10n.Get("That email doesn’t look right.");
            return;
        }

        RestoreBusy = true;
        ErrorText = null;
        try
        {
            await _api.EmailAccountCodeAsync(normalized, cancellationToken);
            RestoreSent = true;
            _telemetry.Track("Restore Requested", null);
        }
        catch (DorlatixApiException error)
        {
            ErrorText = ApiErrorText("restore email", error);
        }
        finally
        {
            RestoreBusy = false;
        }
    }

    /// <summary>
    /// Uses <paramref name="code"/> to take over an existing account on this install, rejecting
    /// one that is not <see cref="AccountCodeLength"/> characters long.
    /// </summary>
    /// <returns><c>true</c> if the account opened; <c>false</c>, with <see cref="ErrorText"/> set, otherwise.</returns>
    public async System.Threading.Tasks.Task<bool> RestoreAsync(string code, System.Threading.CancellationToken cancellationToken = default)
    {
        var normalized = NormalizeCode(code);
        if (normalized.Length != AccountCodeLength)
        {
            ErrorText = L10n.Get("That code should be 20 characters. Check the email we sent you.");
            return false;
        }

        RestoreBusy = true;
        ErrorText = null;
        try
        {
            var response = await _api.RestoreAsync(normalized, cancellationToken);
            if (!ApplyToken(response.Token, response.Account))
            {
                return false;
            }
            Log.Info("purchase restored");
            _telemetry.Track("Purchase Restored", null);
            SignedIn?.Invoke(this, new SignedInEventArgs(byLink: false));
            return true;
        }
        catch (DorlatixApiException error)
        {
            ErrorText = ApiErrorText("restore", error, status => status is 400 or 404
                ? FailureReason.CodeNotRecognized
                : null);
            return false;
        }
        finally
        {
            RestoreBusy = false;
        }
    }

    /// <summary>
    /// Forgets the account and the OpenAI key on this machine - stops a call in progress first.
    /// </summary>
    [RelayCommand]
    public async Task SignOutAsync()
    {
        await _call.StopAsync();
        _call.SignOut(SignOutReason.User);
        ErrorText = null;
    }

    /// <summary>
    /// The call signed out and gave up its credentials; drop the plan start and what this
    /// install stored for them.
    /// </summary>
    private void OnSigningOut(object? sender, AppCredentials dropped)
    {
        ForgetPlanStart();
        Forget(dropped);
    }

    /// <summary>Removes the token item if this process wrote one, plus the balance cache.</summary>
    private void Forget(AppCredentials credentials)
    {
        if (credentials.TokenStored)
        {
            try { _secrets.Delete(CredentialStore.DorlatixTokenItem(_api.Origin)); }
            catch (SecretStoreException error)
            {
                Log.Warn("could not remove the token: " + error.InnerException?.Message);
            }
        }
        _cache.Clear();
    }

    /// <summary>Uppercases and drops everything that is not a letter or digit (people add dashes and spaces).</summary>
    public static string NormalizeCode(string? code)
        => new string((code ?? string.Empty).Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private string InstallId() => _settings.EnsureInstallId(out _);

    /// <summary>Opens the pricing page for <paramref name="product"/>.</summary>
    private void OpenPricingPage(string? product) => _shell.Open(
        ApiOrigin.PricingUri(_api.Origin, product).AbsoluteUri);

    /// <summary>
    /// The message a failed account request shows: what the person can do about it, the same text
    /// every place in the app gives for the same failure instead of repeating the server's bare
    /// detail. <paramref name="byStatus"/> decides the cases that genuinely differ by request
    /// rather than by what went wrong.
    /// </summary>
    private static string ApiErrorText(string request, System.Exception error, System.Func<int, FailureReason?>? byStatus = null)
    {
        Log.Warn(request + " failed: " + error.Message);
        var reason = error is DorlatixApiException api
            ? byStatus?.Invoke(api.Status)
            : null;
        return Failure.AccountText(reason ?? Failure.Classify(error));
    }

    /// <summary>Opens checkout for <paramref name="product"/> paid with Pix.</summary>
    [RelayCommand]
    public Task BuyWithPixAsync(string? product)
        => OpenCheckoutAsync(
            product,
            new Dictionary<string, object?> { ["product"] = product, ["payment"] = CheckoutPayments.Token(CheckoutPayment.Pix) },
            CheckoutPayment.Pix);

    /// <inheritdoc cref="PlanStartStatus.IsBusy"/>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StartPlanLabel))]
    public partial bool PlanStartBusy { get; private set; }

    /// <inheritdoc cref="PlanStartStatus.Failure"/>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlanStartMessage))]
    [NotifyPropertyChangedFor(nameof(PlanStartMessageIsCritical))]
    [NotifyPropertyChangedFor(nameof(ShowPlanStartMessage))]
    public partial PlanStartOutcome? PlanStartFailure { get; private set; }

    /// <inheritdoc cref="PlanStartStatus.Label"/>
    public string StartPlanLabel => PlanStartBusy
        ? L10n.Get("Starting your plan…")
        : L10n.Get("Start my plan now");

    /// <inheritdoc cref="PlanStartStatus.Message"/>
    public string PlanStartMessage => PlanStartFailure switch
    {
        null => string.Empty,
        // Not a failure: the plan starts at the verdict, and the next refresh sees it.
        PlanStartOutcome.NeedsBankApproval => L10n.Get("Your bank needs to approve this payment. Finish in your browser; your trial goes on until then."),
        PlanStartOutcome.PaymentFailed => L10n.Get("The payment didn’t go through, so your trial goes on. Check your card in Manage billing."),
        _ => L10n.Get("Couldn’t start your plan. Try again in a moment."),
    };

    /// <inheritdoc cref="PlanStartStatus.FailureIsCritical"/>
    public bool PlanStartMessageIsCritical
        => PlanStartFailure is not (null or PlanStartOutcome.NeedsBankApproval);

    /// <summary>Whether a plan start left a message to show.</summary>
    public bool ShowPlanStartMessage => PlanStartFailure is not null;

    /// <summary>Whether a payment awaiting approval is being watched for.</summary>
    internal bool WatchingForPlanStart => _planStartWatch is not null;

    /// <summary>
    /// The "Start my plan now" of the balance card and of Account: asks the server to collect and
    /// start, then follows whatever the answer leaves to a checkout. The remembered failure lives
    /// here so both buttons show the same one.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    public async Task StartPlanNowAsync(string? source)
    {
        if (source is not (CapCardSource or AccountCardSource)
            || _call.Credentials.Token is not { } token || PlanStartBusy || CheckoutBusy)
        {
            return;
        }

        var secondsBefore = Account?.SecondsRemaining;
        PlanStartBusy = true;
        PlanStartOutcome outcome;
        try
        {
            outcome = await StartPlanAsync(source, token);
            await RefreshAsync();
        }
        finally
        {
            PlanStartBusy = false;
        }

        // Only a plan that started has a balance worth waiting for.
        if (outcome == PlanStartOutcome.Started)
        {
            await SettleBalanceAsync(secondsBefore, System.Threading.CancellationToken.None);
        }
    }

    /// <summary>Runs the request and the checkout that follows; the caller clears the busy flag.</summary>
    private async Task<PlanStartOutcome> StartPlanAsync(string source, string token)
    {
        PlanStartFailure = null;
        StopPlanStartWatch();

        PlanStartResult? result = null;
        PlanStartOutcome outcome;
        try
        {
            result = await _api.StartPlanNowAsync(token);
            outcome = PlanStartOutcomes.From(result);
            if (result is PlanStartResult.Started { Account: { } account } && _call.Credentials.Token == token)
            {
                Apply(account);
            }
            else if (result is PlanStartResult.PaymentFailed failed)
            {
                Log.Warn($"plan start: the payment failed ({failed.Code ?? "no code"})");
            }
        }
        catch (Exception error) when (error is DorlatixApiException or SignedOutException)
        {
            Log.Warn("plan start failed: " + error.Message);
            outcome = PlanStartOutcomes.From(error);
        }

        Log.Info($"plan start: {outcome}");
        _telemetry.Track("Plan Start Requested", PlanStartOutcomes.Properties(outcome, source));

        // An account that changed under the request is not where the failure belongs.
        var accountUnchanged = _call.Credentials.Token == token;
        PlanStartFailure = outcome == PlanStartOutcome.Started || !accountUnchanged
            ? null
            : outcome;

        if (result is PlanStartResult.NeedsApproval approval)
        {
            _shell.Open(approval.Url.AbsoluteUri);
            if (accountUnchanged)
            {
                WatchForPlanStart();
            }
        }
        return outcome;
    }

    /// <summary>
    /// Asks again now and again while the account is still a trial, for as long as the approval
    /// page just opened may take: the account that comes out then is the one to show, without
    /// waiting for whatever happens to refresh it next.
    /// </summary>
    private void WatchForPlanStart()
    {
        StopPlanStartWatch();
        _planStartWatch = new System.Threading.CancellationTokenSource();
        _ = WatchForPlanStartAsync(_planStartWatch);
    }

    private void StopPlanStartWatch()
    {
        _planStartWatch?.Cancel();
        _planStartWatch?.Dispose();
        _planStartWatch = null;
    }

    /// <summary>
    /// A failure to start the plan only matters while the account is a subscription trial that
    /// will go on; any other account forgets it.
    /// </summary>
    private void ForgetPlanStartFailureFor(AccountSnapshot? account)
    {
        if (account is null || !account.InSubscriptionTrial || account.CancelAtPeriodEnd)
        {
            PlanStartFailure = null;
        }
    }

    private void ForgetPlanStart()
    {
        StopPlanStartWatch();
        PlanStartFailure = null;
    }

    private async System.Threading.Tasks.Task WatchForPlanStartAsync(System.Threading.CancellationTokenSource source)
    {
        var cancellationToken = source.Token;
        var deadline = _time.GetUtcNow() + PlanStartWatchLifetime;
        var secondsBefore = Account?.SecondsRemaining;
        try
        {
            while (_time.GetUtcNow() < deadline)
            {
                await System.Threading.Tasks.Task.Delay(PlanStartWatchInterval, _time, cancellationToken);
                await RefreshAsync(cancellationToken);
                if (Account?.InSubscriptionTrial != true)
                {
                    // The trial is over, so the remembered failure no longer applies.
                    PlanStartFailure = null;
                    await SettleBalanceAsync(secondsBefore, cancellationToken);
                    break;
                }
            }
        }
        catch (System.OperationCanceledException)
        {
        }
        if (ReferenceEquals(_planStartWatch, source))
        {
            _planStartWatch = null;
            source.Dispose();
        }
    }

    /// <summary>Re-reads the balance while it is settling, starting from the balance shown now.</summary>
    private Task SettleBalanceAsync(CancellationToken cancellationToken)
        => SettleBalanceAsync(Account?.SecondsRemaining, cancellationToken);

    /// <summary>
    /// Re-reads the balance after each of <see cref="SettleDelays"/> while a paid account still
    /// shows <paramref name="before"/> or nothing left: the purchase may reach the account a
    /// little after the payment.
    /// </summary>
    private async Task SettleBalanceAsync(int? before, CancellationToken cancellationToken)
    {
        foreach (var delay in SettleDelays)
        {
            if (Account is not { Trial: false } account
                || (account.SecondsRemaining != before && account.SecondsRemaining > 0))
            {
                return;
            }

            await System.Threading.Tasks.Task.Delay(delay, _time, cancellationToken);
            await RefreshAsync(cancellationToken);
        }
    }

    /// <summary>Checks a referral code typed on the plan card with the server.</summary>
    public Task<ReferralCheck> CheckReferralAsync(string typed, System.Threading.CancellationToken cancellationToken = default)
        => _api.CheckReferralAsync(typed, _call.Credentials.Token, InstallId(), cancellationToken);

    /// <summary>The referral code a checkout for <paramref name="product"/> is opened with, if any.</summary>
    private string? ReferralCodeFor(string? product)
        => Referral.CodeForCheckout(product, _settings.Current.ReferralCodeApplied);

    /// <summary>Whether the foldout for restoring an existing account is open.</summary>
    [ObservableProperty]
    private bool _restoreExpanded;

    /// <summary>Whether the account's email is being typed instead of its code.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNoCodeLink))]
    private bool _askingForEmail;

    /// <summary>The code typed for <see cref="RestoreAsync"/>.</summary>
    [ObservableProperty] private string _restoreCode = string.Empty;

    /// <summary>The address <see cref="EmailAccountCodeAsync"/> writes the code to.</summary>
    [ObservableProperty] private string _restoreEmail = string.Empty;

    /// <summary>Whether the foldout still shows its "no code" link.</summary>
    public bool ShowNoCodeLink => !AskingForEmail && !RestoreSent;

    /// <summary>Opens the foldout showing the code box.</summary>
    [RelayCommand]
    private void ExpandRestore() => RestoreExpanded = true;

    /// <summary>Swaps the foldout's link for the address box.</summary>
    [RelayCommand]
    private void AskForEmail() => AskingForEmail = true;

    /// <summary>Signs in with <see cref="RestoreCode"/>, closing the foldout once it is accepted.</summary>
    [RelayCommand]
    private async Task SubmitRestoreAsync()
    {
        if (await RestoreAsync(RestoreCode, CancellationToken.None))
        {
            RestoreCode = string.Empty;
            RestoreExpanded = false;
        }
    }

    /// <summary>Sends the code to <see cref="RestoreEmail"/> — <see cref="RestoreSent"/> swaps the panel for the confirmation.</summary>
    [RelayCommand]
    private Task SendCodeAsync() => EmailAccountCodeAsync(RestoreEmail, CancellationToken.None);

    /// <summary>
    /// The window was activated: reads the account again, at most once every
    /// <see cref="ActivationRefreshMinimum"/>.
    /// </summary>
    public void RefreshOnActivation()
    {
        var now = _time.GetUtcNow();
        if (HasAccount && _lastActivationRefresh is { } last && now - last < ActivationRefreshMinimum)
        {
            return;
        }

        _lastActivationRefresh = now;
        _ = RefreshAsync();
    }

    /// <summary>
    /// How long until the shown subscription trial warrants its next refresh, or <c>null</c> while
    /// the shown account is not in a subscription trial: <see cref="SubscriptionTrialRefreshInterval"/>,
    /// shortened so a refresh lands <see cref="ReminderRefreshLead"/> ahead of the next trial
    /// reminder when that is sooner and not closer than <see cref="MinimumRefreshLead"/>.
    /// Internal rather than private so the schedule is tested exactly.
    /// </summary>
    internal System.TimeSpan? SubscriptionTrialRefreshDelay()
    {
        if (!HasAccount || Account is not { InSubscriptionTrial: true } account)
        {
            return null;
        }

        var interval = SubscriptionTrialRefreshInterval;
        if (Dorlatix.Core.Plans.SubscriptionTrialReminderSchedule.FireDate(account, _time) is { } at)
        {
            var remaining = at - _time.GetUtcNow() - ReminderRefreshLead;
            if (remaining > MinimumRefreshLead && remaining < interval)
            {
                interval = remaining;
            }
        }
        return interval;
    }

    /// <summary>Whether the subscription trial watch is running.</summary>
    internal bool RefreshingSubscriptionTrial => _subscriptionTrialRefresh is not null;

    /// <summary>
    /// Starts or retires the trial watch as the shown account moves in and out of a subscription
    /// trial, and reports the trial's minutes used once they are due.
    /// </summary>
    private void SubscriptionTrialAccountChanged()
    {
        if (SubscriptionTrialRefreshDelay() is null)
        {
            StopSubscriptionTrialRefresh();
        }
        else if (_subscriptionTrialRefresh is null)
        {
            _subscriptionTrialRefresh = new System.Threading.CancellationTokenSource();
            _ = RefreshSubscriptionTrialAsync(_subscriptionTrialRefresh);
        }
        ReportSubscriptionTrialMinutesUsed();
    }

    private void StopSubscriptionTrialRefresh()
    {
        _subscriptionTrialRefresh?.Cancel();
        _subscriptionTrialRefresh?.Dispose();
        _subscriptionTrialRefresh = null;
    }

    /// <summary>
    /// Re-reads the account after each <see cref="SubscriptionTrialRefreshDelay"/> for as long as
    /// the shown account stays a subscription trial.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshSubscriptionTrialAsync(System.Threading.CancellationTokenSource source)
    {
        var cancellationToken = source.Token;
        try
        {
            while (SubscriptionTrialRefreshDelay() is { } delay)
            {
                await System.Threading.Tasks.Task.Delay(delay, _time, cancellationToken);
                await RefreshAsync(cancellationToken);
            }
        }
        catch (System.OperationCanceledException)
        {
        }
        if (ReferenceEquals(_subscriptionTrialRefresh, source))
        {
            _subscriptionTrialRefresh = null;
            source.Dispose();
        }
    }

    /// <summary>Reports the minutes a subscription trial used, once per trial.</summary>
    private void ReportSubscriptionTrialMinutesUsed()
    {
        if (Account is not { } account
            || !SubscriptionTrialMinutesUsed.ShouldReport(account, _settings.Current.SubscriptionTrialMinutesUsedReported))
        {
            return;
        }

        var key = SubscriptionTrialMinutesUsed.SubscriptionTrialKey(account);
        _settings.Update(settings => settings with { SubscriptionTrialMinutesUsedReported = key });
        _telemetry.Track("Subscription Trial Minutes Used", SubscriptionTrialMinutesUsed.Properties(account, _time));
    }

    private void OnCallChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CallViewModel.Account) or nameof(CallViewModel.Credentials))
        {
            NotifyDerived();
            SubscriptionTrialAccountChanged();
        }
    }

    private void NotifyDerived()
    {
        foreach (var name in DerivedProperties)
        {
            OnPropertyChanged(name);
        }
    }

    partial void OnRestoreSentChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowNoCodeLink));
    }
}
