using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Dorlatix.App.Services;
using Dorlatix.Core;
using Dorlatix.Core.Api;
using Dorlatix.Core.Referrals;

namespace Dorlatix.App.ViewModels;

/// <summary>
/// The referral story of the open drawer: the news banner over its top, the share sheet that
/// comes down over it, an afterthought after the call, the code field on the plan card and the
/// account card's link to share again.
///
/// <para>The banner is <see cref="ReferralBanner.For"/> of the account and of what the person has
/// already been shown. What is remembered, in the app's own settings, is what has been shown and
/// dismissed, when the afterthought was last offered, and the code this device applied.</para>
/// </summary>
public sealed partial class ReferralViewModel : ObservableObject, IDisposable
{
    private readonly CallViewModel _call;
    private readonly AccountViewModel _account;
    private readonly SettingsStore _settings;
    private readonly ITelemetry _telemetry;
    private readonly TimeProvider _time;
    private readonly IClipboard _clipboard;
    private CancellationTokenSource? _expiry;
    private bool _disposed;
    private CancellationTokenSource? _copied;

    /// <summary>How long a copy button says that it copied.</summary>
    public static readonly TimeSpan CopiedFor = TimeSpan.FromSeconds(1.6);

    /// <summary>
    /// No delay is longer than this; a banner that lives longer is asked about again when it wakes up.
    /// </summary>
    private static readonly TimeSpan MaximumWait = TimeSpan.FromDays(1);

    private static readonly string[] BannerProperties =
    [
        nameof(Banner), nameof(IsInvite), nameof(IsWelcome), nameof(IsReward), nameof(NewsTitle), nameof(NewsLine),
    ];

    private static readonly string[] CodeProperties =
    [
        nameof(AppliedCode), nameof(HasAppliedCode), nameof(ShowCodeField), nameof(CodeLinkText), nameof(BadgeText),
    ];

    private static readonly string[] AccountProperties =
    [
        nameof(HasCode), nameof(NewsLine), nameof(DisplayLink), nameof(Code),
        nameof(ShowTallyEmpty), nameof(ShowTally), nameof(FriendsSubscribed), nameof(MinutesEarned),
    ];

    /// <summary>The news banner over the top of the drawer, or null when there is nothing to say.</summary>
    public ReferralBanner? Banner { get; private set; }

    /// <summary>Raised just before the share sheet opens, so it comes over the top of the drawer.</summary>
    public event EventHandler? Opening;

    public ReferralViewModel(
        CallViewModel call,
        AccountViewModel account,
        SettingsStore settings,
        ITelemetry telemetry,
        TimeProvider time,
        IClipboard clipboard)
    {
        _call = call ?? throw new ArgumentNullException(nameof(call));
        _account = account ?? throw new ArgumentNullException(nameof(account));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));

        Banner = ReferralBanner.For(call.Account, Seen, time);
        ScheduleExpiry(Banner);

        call.PropertyChanged += OnCallChanged;
        call.CallEnded += OnCallEnded;
        settings.Changed += OnSettingsChanged;
    }

    /// <summary>Whether the share sheet is over the drawer.</summary>
    [ObservableProperty]
    public partial bool Showing { get; internal set; }

    /// <summary>Where the open sheet came from, for what is reported when the link is copied.</summary>
    public ReferralShareSource Source { get; private set; }

    /// <summary>Whether a banner is being shown, and which kind.</summary>
    public bool IsInvite => Banner is ReferralBanner.Invite;
    public bool IsWelcome => Banner is ReferralBanner.Welcome;
    public bool IsReward => Banner is ReferralBanner.Reward;

    public string NewsTitle => Banner switch
    {
        ReferralBanner.Welcome => L10n.Get("Your 60 free minutes are here"),
        ReferralBanner.Reward => L10n.Get("A friend subscribed with your code"),
        _ => string.Empty,
    };

    public string NewsLine => Banner switch
    {
        ReferralBanner.Welcome =>
            L10n.Format("Added with your first payment, thanks to your friend’s code. You have %lld min.", MinutesLeft),
        ReferralBanner.Reward => L10n.Format("60 minutes added. You have %lld min.", MinutesLeft),
        _ => string.Empty,
    };

    /// <summary>Whether the afterthought after a call is on offer.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowAfterCall))]
    public partial bool AfterCallOffered { get; private set; }

    /// <summary>Whether the afterthought shows: offered, and no call running.</summary>
    public bool ShowAfterCall => AfterCallOffered && !_call.IsRunning;

    /// <summary>Whether this account has a code it can give.</summary>
    public bool HasCode => _call.Account?.ReferralCode is not null;

    private int MinutesLeft => _call.Account?.MinutesRemaining ?? 0;

    private ReferralSeen Seen => new(_settings.Current.ReferralWelcomeSeen, _settings.Current.ReferralRewardSeen);

    /// <summary>Opens the sheet and remembers where from; ignored when there is no code to share.</summary>
    public void Open(ReferralShareSource source)
    {
        if (!HasCode)
        {
            return;
        }

        Source = source;

        // Before Showing: over the top of the drawer, not under it in a second pass.
        Opening?.Invoke(this, EventArgs.Empty);

        Showing = true;

        if (source == ReferralShareSource.AfterCall)
        {
            AfterCallOffered = false;
        }

        Remember(Seen.Opening(source, Banner));
    }

    [RelayCommand]
    private void ShareFromBanner() => Open(ReferralShareSource.Banner);

    [RelayCommand]
    private void ShareAgain() => Open(ReferralShareSource.RewardBanner);

    [RelayCommand]
    private void ShareAfterCall() => Open(ReferralShareSource.AfterCall);

    [RelayCommand]
    private void ShareFromAccountCard() => Open(ReferralShareSource.AccountCard);

    [RelayCommand]
    private void DismissBanner() => Remember(Seen.Dismissing(Banner));

    [RelayCommand]
    private void DismissAfterCall() => AfterCallOffered = false;

    [RelayCommand]
    private void Close() => Showing = false;

    private void Remember(ReferralSeen seen)
    {
        if (seen != Seen)
        {
            _settings.Update(s => s with { ReferralWelcomeSeen = seen.WelcomeAt, ReferralRewardSeen = seen.RewardAt });
        }
    }

    private void OnCallChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(CallViewModel.Account):
                AccountChanged();
                break;
            case nameof(CallViewModel.IsRunning):
                if (_call.IsRunning)
                {
                    AfterCallOffered = false;
                }

                OnPropertyChanged(nameof(ShowAfterCall));
                break;
        }
    }

    private void AccountChanged()
    {
        ForgetSpentCode();

        if (!HasCode)
        {
            Showing = false;
        }

        foreach (var name in AccountProperties)
        {
            OnPropertyChanged(name);
        }

        UpdateBanner();
    }

    private void OnSettingsChanged(object? sender, SettingsChangedEventArgs e)
    {
        if (e.New.ReferralCodeApplied != e.Old.ReferralCodeApplied)
        {
            NotifyCode();
        }

        UpdateBanner();
    }

    private void OnCallEnded(object? sender, CallEndedEventArgs e)
    {
        // Only offered after a call the person ended themselves.
        if (!Referral.EndedByThePerson(e.EndedBy)
            || !Referral.OffersAfterCall(e.Live, HasCode, _settings.Current.ReferralAfterCallShownAt, _time))
        {
            return;
        }

        // Remembered before it is shown, so it is not offered twice.
        _settings.Update(s => s with { ReferralAfterCallShownAt = _time.GetUtcNow() });
        AfterCallOffered = true;
    }

    private void SetAppliedCode(string? code) =>
        _settings.Update(s => s with { ReferralCodeApplied = code });

    private void UpdateBanner()
    {
        if (_disposed)
        {
            return;
        }

        var banner = ReferralBanner.For(_call.Account, Seen, _time);
        ScheduleExpiry(banner);

        if (banner == Banner)
        {
            return;
        }

        Banner = banner;

        foreach (var name in BannerProperties)
        {
            OnPropertyChanged(name);
        }
    }

    private void ScheduleExpiry(ReferralBanner? banner)
    {
        CancelExpiry();

        var since = banner switch
        {
            ReferralBanner.Welcome w => (long?)w.At,
            ReferralBanner.Reward r => r.At,
            _ => null,
        };

        if (since is not { } shownAt)
        {
            return;
        }

        var nowSeconds = (_time.GetUtcNow() - DateTimeOffset.UnixEpoch).TotalSeconds;
        var wait = Math.Min(shownAt + Referral.BannerLifetime.TotalSeconds - nowSeconds, MaximumWait.TotalSeconds);

        if (wait <= 0)
        {
            return;
        }

        _expiry = new CancellationTokenSource();
        _ = ExpireAsync(TimeSpan.FromSeconds(wait), _expiry.Token);
    }

    private async Task ExpireAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(delay, _time, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        UpdateBanner();
    }

    private void CancelExpiry()
    {
        _expiry?.Cancel();
        _expiry?.Dispose();
        _expiry = null;
    }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ApplyCodeCommand))]
    public partial string TypedCode { get; set; } = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ApplyCodeCommand)), NotifyPropertyChangedFor(nameof(ShowApplyLabel))]
    public partial bool CheckBusy { get; private set; }

    /// <summary>Why the last check refused, already in words a person reads.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCodeError))]
    public partial string? CodeError { get; private set; }

    public bool HasCodeError => CodeError is not null;

    public bool ShowApplyLabel => !CheckBusy;

    /// <summary>The code this device applied, for the link left under the plan card.</summary>
    public string? AppliedCode => _settings.Current.ReferralCodeApplied;

    public bool HasAppliedCode => AppliedCode is not null;

    public bool ShowCodeField => !HasAppliedCode;

    public string CodeLinkText => AppliedCode is { } code
        ? L10n.Format("Code %@ applied", code)
        : L10n.Get("Have a referral code?");

    public string BadgeText => AppliedCode is { } code
        ? L10n.Format("Code %@: 60 extra minutes with your first payment", code)
        : string.Empty;

    [RelayCommand(CanExecute = nameof(CanApplyCode))]
    private async Task ApplyCodeAsync()
    {
        CodeError = null;
        CheckBusy = true;
        try
        {
            var check = await _account.CheckReferralAsync(TypedCode);

            switch (check)
            {
                case ReferralCheck.Valid valid:
                    TypedCode = string.Empty;
                    SetAppliedCode(valid.Code);
                    break;

                case ReferralCheck.Refused refused:
                    CodeError = RefusalText(refused.Reason);
                    break;

                default:
                    CodeError = Failure.AccountText(FailureReason.RateLimited);
                    break;
            }

            if (Referral.CodeEnteredProperties(check) is { } properties)
            {
                _telemetry.Track("Referral Code Entered", properties);
            }
        }
        catch (Exception exception) when (exception is DorlatixApiException or SignedOutException)
        {
            Log.Warn("referral check failed: " + exception.Message);
            CodeError = Failure.AccountText(Failure.Classify(exception));
        }
        finally
        {
            CheckBusy = false;
        }
    }

    private bool CanApplyCode() => !CheckBusy && !string.IsNullOrWhiteSpace(TypedCode);

    [RelayCommand]
    private void RemoveCode()
    {
        SetAppliedCode(null);
        CodeError = null;
    }

    private static string RefusalText(string? reason) => reason switch
    {
        "own" => L10n.Get("That’s your own code."),
        "not_new" => L10n.Get("Referral codes are for people new to Dorlatix."),
        _ => L10n.Get("Dorlatix doesn’t recognize that code."),
    };

    private void ForgetSpentCode()
    {
        if (AppliedCode is not null && Referral.AppliedCodeSpent(_call.Account))
        {
            SetAppliedCode(null);
        }
    }

    private void NotifyCode()
    {
        foreach (var name in CodeProperties)
        {
            OnPropertyChanged(name);
        }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CopyLinkLabel), nameof(CopyCodeLabel))]
    public partial ReferralShareMethod? Copied { get; private set; }

    /// <summary>The link to share as it is shown, or empty when there is none.</summary>
    public string DisplayLink => Referral.ShareLink(_call.Account) is { } link
        ? Referral.DisplayLink(link)
        : string.Empty;

    /// <summary>The account's code, as its own field.</summary>
    public string Code => _call.Account?.ReferralCode ?? string.Empty;

    public string CopyLinkLabel => Copied == ReferralShareMethod.CopyLink ? L10n.Get("Link copied") : L10n.Get("Copy link");
    public string CopyCodeLabel => Copied == ReferralShareMethod.CopyCode ? L10n.Get("Copied") : L10n.Get("Copy code");

    public bool ShowTallyEmpty => Tally.IsEmpty;
    public bool ShowTally => !Tally.IsEmpty;
    public string FriendsSubscribed => Tally.FriendsSubscribed.ToString(CultureInfo.InvariantCulture);
    public string MinutesEarned => Tally.MinutesEarned.ToString(CultureInfo.InvariantCulture);

    private ReferralTally Tally => ReferralTally.For(_call.Account);

    [RelayCommand]
    private void CopyLink() => Copy(ReferralShareMethod.CopyLink);

    [RelayCommand]
    private void CopyCode() => Copy(ReferralShareMethod.CopyCode);

    private void Copy(ReferralShareMethod method)
    {
        if (ReferralShare.Text(method, _call.Account) is not { } text || !_clipboard.SetText(text))
        {
            return;
        }

        _telemetry.Track("Referral Shared", ReferralShare.Properties(method, Source));
        ForgetCopied();
        Copied = method;
        _copied = new CancellationTokenSource();
        _ = ResetCopiedAsync(_copied.Token);
    }

    private async Task ResetCopiedAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(CopiedFor, _time, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        Copied = null;
    }

    private void ForgetCopied()
    {
        _copied?.Cancel();
        _copied?.Dispose();
        _copied = null;
    }

    partial void OnShowingChanged(bool value)
    {
        if (!value)
        {
            ForgetCopied();
            Copied = null;
        }
    }

    public void Refresh() => UpdateBanner();

    public void Dispose()
    {
        _disposed = true;
        _call.PropertyChanged -= OnCallChanged;
        _call.CallEnded -= OnCallEnded;
        _settings.Changed -= OnSettingsChanged;
        CancelExpiry();
        ForgetCopied();
    }
}
