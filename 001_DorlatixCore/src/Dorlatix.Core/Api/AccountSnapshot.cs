/*
 * Holds one account's billing and usage state as read from JSON, and derives from it the flags the
 * client uses to decide what it may do. Its positional properties map snake_case fields, and the
 * optional ones default when absent. The [JsonIgnore] members compute their values from those
 * fields, so a `with` copy that changes a field also changes them. WithRelayBalance is the one
 * method that produces an updated copy, keeping the trial balance in line with a new total.
 */
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Dorlatix.Core.Api;

/// <summary>
/// Later parameters carry defaults so that payloads without those fields still deserialize. Fields
/// ending in Raw are nullable so the computed properties can tell "absent" from an explicit value.
/// </summary>
public sealed record AccountSnapshot(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("trial"), JsonConverter(typeof(NullAsFalseConverter))] bool Trial,
    [property: JsonPropertyName("byok"), JsonConverter(typeof(NullAsFalseConverter))] bool Byok,
    [property: JsonPropertyName("byok_expires")] long? ByokExpires,
    [property: JsonPropertyName("seconds_remaining"), JsonConverter(typeof(FlooredInt32Converter))] int SecondsRemaining,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("card_failed"), JsonConverter(typeof(NullAsFalseConverter))] bool CardFailed = false,
    [property: JsonPropertyName("subscription"), JsonConverter(typeof(NullAsFalseConverter))] bool Subscription = false,
    [property: JsonPropertyName("subscription_status")] string SubscriptionStatus = "none",
    [property: JsonPropertyName("subscription_interval")] string? SubscriptionInterval = null,
    [property: JsonPropertyName("renews_at")] long? RenewsAt = null,
    [property: JsonPropertyName("cancel_at_period_end"), JsonConverter(typeof(NullAsFalseConverter))] bool CancelAtPeriodEnd = false,
    [property: JsonPropertyName("byok_allowed")] bool? ByokAllowedRaw = null,
    [property: JsonPropertyName("top_up_available"), JsonConverter(typeof(NullAsFalseConverter))] bool TopUpAvailable = false,
    [property: JsonPropertyName("included_seconds_remaining")] int? IncludedSecondsRaw = null,
    [property: JsonPropertyName("purchased_seconds_remaining"), JsonConverter(typeof(FlooredInt32Converter))] int PurchasedSecondsRemaining = 0,
    [property: JsonPropertyName("plan_code")] string PlanCode = "",
    [property: JsonPropertyName("subscription_trial_eligible"), JsonConverter(typeof(NullAsFalseConverter))] bool SubscriptionTrialEligible = false,
    [property: JsonPropertyName("subscription_trial_used"), JsonConverter(typeof(NullAsFalseConverter))] bool SubscriptionTrialUsed = false,
    [property: JsonPropertyName("subscription_trial_ends_at"), JsonConverter(typeof(FlooredNullableInt64Converter))] long? SubscriptionTrialEndsAt = null,
    [property: JsonPropertyName("subscription_trial_seconds_granted"), JsonConverter(typeof(FlooredNullableInt32Converter))] int? SubscriptionTrialSecondsGranted = null,
    [property: JsonPropertyName("subscription_trial_seconds_remaining"), JsonConverter(typeof(FlooredNullableInt32Converter))] int? SubscriptionTrialSecondsRemaining = null,
    [property: JsonPropertyName("referral_code")] string? ReferralCode = null,
    [property: JsonPropertyName("referral_link")] string? ReferralLink = null,
    [property: JsonPropertyName("referral_count"), JsonConverter(typeof(FlooredInt32Converter))] int ReferralCount = 0,
    [property: JsonPropertyName("referral_seconds_earned"), JsonConverter(typeof(FlooredInt32Converter))] int ReferralSecondsEarned = 0,
    [property: JsonPropertyName("referral_reward_at"), JsonConverter(typeof(FlooredNullableInt64Converter))] long? ReferralRewardAt = null,
    [property: JsonPropertyName("referral_applied_code")] string? ReferralAppliedCode = null,
    [property: JsonPropertyName("referral_welcome_at"), JsonConverter(typeof(FlooredNullableInt64Converter))] long? ReferralWelcomeAt = null,
    [property: JsonPropertyName("referral_pending"), JsonConverter(typeof(NullAsFalseConverter))] bool ReferralPending = false,
    [property: JsonPropertyName("pix")] PixPrices? Pix = null,
    [property: JsonPropertyName("country"), JsonConverter(typeof(CountryConverter))] string? Country = null,
    [property: JsonPropertyName("prices")] LocalPrices? Prices = null,
    [property: JsonPropertyName("subscription_price")] SubscriptionPrice? SubscriptionPrice = null)
{
    // The largest Unix second DateTimeOffset can represent, used to clamp timestamps before
    // conversion.
    private static readonly long LastUnixSecond = DateTimeOffset.MaxValue.ToUnixTimeSeconds();

    // Lets callers pass this type's System.Text.Json metadata without naming the context class.
    public static JsonTypeInfo<AccountSnapshot> JsonTypeInfo => ApiJsonContext.Default.AccountSnapshot;

    // Rounds seconds up to whole minutes: 61 gives (61+59)/60 = 2, and 0 gives 0. A negative
    // balance such as -120 gives -1, which Math.Max lifts to 0.
    [JsonIgnore] public int MinutesRemaining => Math.Max(0, (SecondsRemaining + 59) / 60);
    [JsonIgnore] public int StartFloorSeconds => Trial ? 0 : 60;
    // BYOK accounts never trigger this. A trial account triggers at 0 seconds or less, and any
    // other account at 60 seconds or less.
    [JsonIgnore] public bool ShouldStartPassthrough => !Byok && SecondsRemaining <= StartFloorSeconds;
    [JsonIgnore] public bool ByokAllowed => ByokAllowedRaw ?? Byok;
    // If the server omits the included balance, a subscriber's whole balance counts as included:
    // 300 seconds gives 300. A non-subscriber gets 0.
    [JsonIgnore] public int IncludedSecondsRemaining => IncludedSecondsRaw ?? (Subscription ? SecondsRemaining : 0);
    [JsonIgnore] public bool LowOnMinutes => SecondsRemaining > 0 && SecondsRemaining <= 600;
    [JsonIgnore] public bool CanTopUp => TopUpAvailable;
    // True for a BYOK account with no subscription and no remaining seconds.
    [JsonIgnore] public bool GrandfatheredLicenseOnly => Byok && !Subscription && SecondsRemaining <= 0;
    // Id is only returned when it starts with "cus_", compared ordinally, and otherwise this is
    // null.
    [JsonIgnore] public string? StripeCustomerId => Id.StartsWith("cus_", StringComparison.Ordinal) ? Id : null;
    [JsonIgnore] public bool LicenseOnly => Plan == "license";
    [JsonIgnore] public bool InSubscriptionTrial => SubscriptionStatus == "trialing";
    [JsonIgnore] public bool SubscriptionTrialCapped => InSubscriptionTrial && ShouldStartPassthrough;

    [JsonIgnore]
    public DateTimeOffset? SubscriptionTrialEndDate
    {
        get
        {
            // An explicit trial end wins. Otherwise the renewal time stands in, but only while the
            // subscription is trialing.
            var value = SubscriptionTrialEndsAt ?? (InSubscriptionTrial ? RenewsAt : null);
            // Null, zero or negative values yield null. Clamping to LastUnixSecond keeps
            // FromUnixTimeSeconds from throwing on very large timestamps.
            return value is > 0 ? DateTimeOffset.FromUnixTimeSeconds(Math.Min(value.Value, LastUnixSecond)) : null;
        }
    }

    // && binds tighter than ||, so !Trial gates only the minutes-based cases in parentheses. A
    // trial account is entitled only through subscription, BYOK or a license.
    [JsonIgnore]
    public bool Entitled =>
        Subscription ||
        Byok ||
        PlanCode == "legacy_license" ||
        Plan == "license" ||
        !Trial && (PlanCode == "legacy_minutes" || PurchasedSecondsRemaining > 0 || (string.IsNullOrEmpty(PlanCode) && Plan == "minutes" && SecondsRemaining > 0));

    // During a trial, the trial balance is capped at the new total minus purchased seconds. For
    // example, 900 seconds with 300 purchased and 1000 trial left gives min(1000, 600) = 600,
    // while 200 seconds with 300 purchased gives 0.
    public AccountSnapshot WithRelayBalance(int seconds) => InSubscriptionTrial && SubscriptionTrialSecondsRemaining is { } trialRemaining
        ? this with { SecondsRemaining = seconds, SubscriptionTrialSecondsRemaining = Math.Min(trialRemaining, Math.Max(0, seconds - PurchasedSecondsRemaining)) }
        : this with { SecondsRemaining = seconds };
}
