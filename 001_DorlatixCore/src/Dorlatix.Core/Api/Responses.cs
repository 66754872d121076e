using System.Text.Json.Serialization;

namespace Dorlatix.Core.Api;

/// <summary>How a checkout is paid.</summary>
public enum CheckoutPayment
{
    Card,
    Pix,
}

/// <summary>An account token and the account it opens.</summary>
public sealed record TokenResponse(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("account")] AccountSnapshot Account);

/// <summary>An address to open in the browser.</summary>
public sealed record UrlResponse([property: JsonPropertyName("url")] string Url);

/// <summary>A request that has nothing to answer but that it was done.</summary>
public sealed record OkResponse([property: JsonPropertyName("ok"), JsonConverter(typeof(NullAsFalseConverter))] bool Ok);

/// <summary>The body of a refused request.</summary>
public sealed record ErrorResponse(
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("message")] string? Message = null);

/// <summary>A hosted checkout that is ready to open.</summary>
public sealed record CheckoutResponse(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("subscription_trial"), JsonConverter(typeof(NullAsFalseConverter))] bool SubscriptionTrial,
    [property: JsonPropertyName("subscription_trial_ends_at"), JsonConverter(typeof(FlooredNullableInt64Converter))] long? SubscriptionTrialEndsAt = null);

/// <summary>The answer to a plan start: <c>started</c>, <c>needs_approval</c> or <c>payment_failed</c>.</summary>
public sealed record PlanStartResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("account")] AccountSnapshot? Account = null,
    [property: JsonPropertyName("url")] string? Url = null,
    [property: JsonPropertyName("code")] string? Code = null);

/// <summary>A refusal that carries the account it was judged on.</summary>
public sealed record RefusalResponse(
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("account")] AccountSnapshot? Account = null);

/// <summary>The answer to a referral code check.</summary>
public sealed record ReferralCheckResponse(
    [property: JsonPropertyName("valid"), JsonConverter(typeof(NullAsFalseConverter))] bool Valid,
    [property: JsonPropertyName("code")] string? Code = null,
    [property: JsonPropertyName("seconds"), JsonConverter(typeof(FlooredInt32Converter))] int Seconds = 0,
    [property: JsonPropertyName("reason")] string? Reason = null);
