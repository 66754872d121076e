using System;
using System.Globalization;
using Dorlatix.Core.Translation;

namespace Dorlatix.App.Services;

/// <summary>
/// Everything the app remembers between sessions. Most of it describes the
/// shape of a call; the rest is bookkeeping (<see cref="OnboardingCompleted"/>,
/// <see cref="InstallId"/>, <see cref="MainWindow"/>) or client-side receipts
/// (<see cref="PreferOwnKey"/>, <see cref="SubscriptionTrialMinutesUsedReported"/>
/// and the referral receipts).
/// <see cref="NeedsRestartFrom"/> compares only the call-shape subset, which
/// the record's `CallShape` normalization method owns.
///
/// A record rather than a class, so the call-shape comparison below stays a
/// plain equality.
/// </summary>
public sealed record AppSettings
{
    public string MyLanguage { get; init; } = "en";
    public string TheirLanguage { get; init; } = "es";

    public string Microphone { get; init; } = "System default";

    public string Speaker { get; init; } = "System default";

    public bool VoiceOver { get; init; } = true;

    public string VoiceOverFor { get; init; } = "both";

    // How loud the voice-over runs, dB.
    public double VoiceOverLevel { get; init; } = -6;

    public bool Ducking { get; init; } = true;

    public double DuckLevel { get; init; } = -18;

    public bool EchoCancellation { get; init; } = true;

    public bool Captions { get; init; } = false;
    public bool RecordCalls { get; init; } = false;

    public bool RoomMicrophone { get; init; }

    public bool GroupCall { get; init; }

    public bool OnboardingCompleted { get; init; }

    /// <summary>
    /// A random per-install handle. Null until it is first minted.
    /// </summary>
    public string? InstallId { get; init; }

    // Origin and size of the app window. Null before that window has ever
    // been recorded; shells then fall back to the platform's default placement.
    public WindowBounds? MainWindow { get; init; }

    /// <summary>
    /// Whether the user prefers their own key over the shared one. Null before
    /// the user has ever chosen a side.
    /// </summary>
    public bool? PreferOwnKey { get; init; }

    /// <summary>
    /// The last reported count of trial minutes used. Null until first reported.
    /// </summary>
    public long? SubscriptionTrialMinutesUsedReported { get; init; }

    /// <summary>
    /// The referral code this device applied. Null until first use.
    /// </summary>
    public string? ReferralCodeApplied { get; init; }

    /// <summary>Times the referral welcome prompt has been shown on this device.</summary>
    public long ReferralWelcomeSeen { get; init; }

    /// <summary>Times the referral reward prompt has been shown on this device.</summary>
    public long ReferralRewardSeen { get; init; }

    /// <summary>When the after-call referral card was last shown.</summary>
    public DateTimeOffset? ReferralAfterCallShownAt { get; init; }

    public static AppSettings Initial(CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        // TwoLetterISOLanguageName drops the region, e.g. "de-DE" gives "de". The invariant
        // culture gives "iv", which then falls back to English.
        string code = culture.TwoLetterISOLanguageName;
        // Prefer the user's culture, but only if it's a language the translator supports — otherwise
        // fall back to English.
        if (!TranslationOptions.SupportedOutputLanguages.ContainsKey(code))
        {
            // Falling back to English also makes TheirLanguage "es" below.
            code = "en";
        }
        return new AppSettings
        {
            MyLanguage = code,
            TheirLanguage = code == "en" ? "es" : "en",
        };
    }

    // A copy with every field that doesn't shape a running call reset to a
    // fixed value, so two snapshots differing only in those fields compare
    // equal and never force a restart. Microphone/Speaker are *not*
    // normalized away: a device change is a real restart.
    private static AppSettings CallShape(AppSettings s) => s with
    {
        VoiceOverLevel = 0, Ducking = true, DuckLevel = 0, RecordCalls = false, OnboardingCompleted = false,
        InstallId = null,
        MainWindow = null,
        SubscriptionTrialMinutesUsedReported = null,
        ReferralCodeApplied = null, ReferralWelcomeSeen = 0, ReferralRewardSeen = 0,
        ReferralAfterCallShownAt = null,
    };

    /// <summary>
    /// True when the two snapshots differ in any field CallShape leaves alone. A field added to
    /// this record therefore forces a restart on change unless CallShape resets it too.
    /// </summary>
    public bool NeedsRestartFrom(AppSettings other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Record equality compares every field, so the reset values in CallShape need not mean
        // anything. They only have to be the same on both sides, which is why Ducking can be fixed
        // to true.
        return CallShape(this) != CallShape(other);
    }
}
