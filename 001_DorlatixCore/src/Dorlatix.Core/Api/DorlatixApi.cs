using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Dorlatix.Core.Referrals;

namespace Dorlatix.Core.Api;

/// <summary>A request the Dorlatix API refused or could not be asked; <see cref="Status"/> is 0 when it was not reached.</summary>
public sealed class DorlatixApiException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

/// <summary>The Dorlatix API no longer accepts the account token (401).</summary>
public sealed class SignedOutException() : Exception("the Dorlatix API rejected the account token");

/// <summary>
/// The client of the Dorlatix account API: trials, sign-in by code, the account, checkout,
/// billing and referral checks. Every request is JSON over HTTPS with the account token as a
/// bearer token.
/// </summary>
public sealed class DorlatixApi(HttpClient http, string? origin = null, TimeProvider? time = null)
{
    /// <summary>How long one request may take before it counts as offline.</summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

    private readonly HttpClient _http = http ?? throw new ArgumentNullException(nameof(http));
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    /// <summary>The products a checkout sells.</summary>
    public static IReadOnlySet<string> Products { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "subscription_monthly", "subscription_annual", "topup" };

    /// <summary>The API's origin, without a trailing slash.</summary>
    public string Origin { get; } = origin?.TrimEnd('/') ?? ApiOrigin.Current;

    public Task<AccountSnapshot> GetAccountAsync(string token, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, "/v1/account", token, null, ApiJsonContext.Default.AccountSnapshot, cancellationToken);

    /// <summary>Starts a free trial for this PC, or opens the one it already has.</summary>
    public Task<TokenResponse> StartTrialAsync(
        string hardwareId, string installId, string? downloadId, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "/v1/trial", null,
            Body(("hardware_id", hardwareId), ("install_id", installId), ("download_id", downloadId)),
            ApiJsonContext.Default.TokenResponse, cancellationToken);

    /// <summary>Opens the account an emailed account code belongs to.</summary>
    public Task<TokenResponse> RestoreAsync(string code, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "/v1/restore", null, Body(("code", code)),
            ApiJsonContext.Default.TokenResponse, cancellationToken);

    /// <summary>Asks for the account code to be emailed to <paramref name="email"/>.</summary>
    public Task EmailAccountCodeAsync(string email, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "/v1/restore/email", null, Body(("email", email)),
            ApiJsonContext.Default.OkResponse, cancellationToken);

    /// <summary>
    /// Creates a hosted checkout for <paramref name="product"/>, or says why a subscription trial
    /// asked for is not available.
    /// </summary>
    public async Task<CheckoutResult> CreateCheckoutAsync(
        string product, string? customerId, string? token, string installId, string? downloadId,
        bool subscriptionTrial, string currency, CheckoutPayment payment, string? referralCode,
        CancellationToken cancellationToken = default)
    {
        var body = Body(
            ("product", product), ("customer_id", customerId), ("install_id", installId),
            ("download_id", downloadId), ("currency", currency), ("payment", payment.Token()),
            ("referral_code", referralCode));
        body["subscription_trial"] = subscriptionTrial;
        var (status, text) = await SendRawAsync(HttpMethod.Post, "/v1/checkout", token, body, cancellationToken).ConfigureAwait(false);
        if (status == 409 && Read(text, ApiJsonContext.Default.RefusalResponse)?.Account is { } account)
        {
            return new CheckoutResult.SubscriptionTrialUnavailable(account);
        }
        var response = Answer(status, text, "/v1/checkout", ApiJsonContext.Default.CheckoutResponse);
        return new CheckoutResult.Opened(
            new Uri(response.Url), response.SubscriptionTrial, response.SubscriptionTrialEndsAt, payment);
    }

    /// <summary>The address of the billing portal for the account.</summary>
    public async Task<Uri> BillingPortalAsync(string token, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(HttpMethod.Post, "/v1/billing-portal", token, null,
            ApiJsonContext.Default.UrlResponse, cancellationToken).ConfigureAwait(false);
        return new Uri(response.Url);
    }

    /// <summary>Ends the subscription trial now and starts the paid plan.</summary>
    public async Task<PlanStartResult> StartPlanNowAsync(string token, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(HttpMethod.Post, "/v1/plan/start", token, null,
            ApiJsonContext.Default.PlanStartResponse, cancellationToken).ConfigureAwait(false);
        return response switch
        {
            { Status: "started", Account: { } account } => new PlanStartResult.Started(account),
            { Status: "needs_approval", Url: { } url } => new PlanStartResult.NeedsApproval(new Uri(url)),
            { Status: "payment_failed" } => new PlanStartResult.PaymentFailed(response.Code ?? "unknown"),
            _ => throw new DorlatixApiException(502, "unexpected plan start answer: " + response.Status),
        };
    }

    /// <summary>
    /// Checks a referral code someone typed. A code the filter does not let through is refused
    /// without asking.
    /// </summary>
    public async Task<ReferralCheck> CheckReferralAsync(
        string code, string? token, string installId, CancellationToken cancellationToken = default)
    {
        if (Referral.Normalize(code) is not { } normalized)
        {
            return new ReferralCheck.Refused(ReferralCheck.Unknown);
        }

        try
        {
            var response = await SendAsync(HttpMethod.Post, "/v1/referrals/check", token,
                Body(("code", normalized), ("install_id", installId)),
                ApiJsonContext.Default.ReferralCheckResponse, cancellationToken).ConfigureAwait(false);
            return response.Valid
                ? new ReferralCheck.Valid(response.Code ?? normalized, response.Seconds)
                : new ReferralCheck.Refused(response.Reason ?? ReferralCheck.Unknown);
        }
        catch (DorlatixApiException error) when (error.Status == 429)
        {
            return new ReferralCheck.TooManyTries();
        }
    }

    private static Dictionary<string, object?> Body(params (string Name, string? Value)[] fields) =>
        fields.Where(field => field.Value is not null).ToDictionary(field => field.Name, field => (object?)field.Value);

    private async Task<T> SendAsync<T>(
        HttpMethod method, string path, string? token, Dictionary<string, object?>? body,
        JsonTypeInfo<T> answer, CancellationToken cancellationToken)
    {
        var (status, text) = await SendRawAsync(method, path, token, body, cancellationToken).ConfigureAwait(false);
        return Answer(status, text, path, answer);
    }

    /// <summary>Sends one request; a 401 is <see cref="SignedOutException"/>, no answer at all status 0.</summary>
    private async Task<(int Status, string Text)> SendRawAsync(
        HttpMethod method, string path, string? token, Dictionary<string, object?>? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, Origin + path);
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        if (body is not null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
        }

        using var timeout = new CancellationTokenSource(RequestTimeout, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        try
        {
            using var response = await _http.SendAsync(request, linked.Token).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new SignedOutException();
            }
            return ((int)response.StatusCode, await response.Content.ReadAsStringAsync(linked.Token).ConfigureAwait(false));
        }
        catch (HttpRequestException error)
        {
            throw new DorlatixApiException(0, error.Message);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new DorlatixApiException(0, $"the Dorlatix API did not answer within {RequestTimeout.TotalSeconds:0} s");
        }
    }

    /// <summary>The answer of a request that succeeded, or the refusal it got as <see cref="DorlatixApiException"/>.</summary>
    private static T Answer<T>(int status, string text, string path, JsonTypeInfo<T> answer)
    {
        if (status is < 200 or > 299)
        {
            var error = Read(text, ApiJsonContext.Default.ErrorResponse);
            throw new DorlatixApiException(status, error?.Message ?? error?.Error ?? $"HTTP {status} from {path}");
        }
        return Read(text, answer) ?? throw new DorlatixApiException(502, "unreadable answer from " + path);
    }

    private static T? Read<T>(string text, JsonTypeInfo<T> type)
    {
        try
        {
            return JsonSerializer.Deserialize(text, type);
        }
        catch (JsonException)
        {
            return default;
        }
    }
}
