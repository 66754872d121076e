// Stands in for the Dorlatix API service: sign-in and billing are plain (trial and restore give
// unpaid accounts, checkout and the billing portal answer with loopback pages), with its relay and the
// app's update feed.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dorlatix.Service;

/// <summary>The Dorlatix API on a loopback origin: the routes the DorlatixApi client calls.</summary>
public static class DorlatixService
{
    private const int ReferralSeconds = 3600;
    private static readonly string[] Products = ["subscription_monthly", "subscription_annual", "topup"];

    /// <summary>Builds the service with its routes mapped; <see cref="Accounts"/> is a singleton service.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<Accounts>();
        builder.Services.ConfigureHttpJsonOptions(options =>
            options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();

        app.MapPost("/v1/trial", (TrialRequest body, Accounts accounts) =>
            string.IsNullOrWhiteSpace(body.HardwareId)
                ? Error(400, "bad_request", "hardware_id is required.")
                : SignedIn(accounts, accounts.ForHardware(body.HardwareId)));

        app.MapPost("/v1/restore", (RestoreRequest body, Accounts accounts) =>
            accounts.ByCode(body.Code?.Trim().ToUpperInvariant()) is { } account
                ? SignedIn(accounts, account)
                : Error(404, "not_found", "No account has this code."));

        app.MapPost("/v1/restore/email", (EmailRequest body, Accounts accounts) =>
        {
            var email = body.Email?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(email))
            {
                return Error(400, "bad_request", "email is required.");
            }

            Console.WriteLine($"mail to {email}: account code {accounts.ForEmail(email).Code}");
            return Results.Ok(new { ok = true });
        });

        app.MapGet("/v1/account", (HttpContext context, Accounts accounts) =>
            accounts.ByToken(Bearer(context)) is { } account
                ? Results.Ok(accounts.Snapshot(account))
                : SignedOut());

        app.MapPost("/v1/checkout", (HttpContext context, CheckoutRequest body, Accounts accounts) =>
        {
            var token = Bearer(context);
            var account = token is null ? accounts.ById(body.CustomerId) : accounts.ByToken(token);
            if (token is not null && account is null)
            {
                return SignedOut();
            }

            if (!Products.Contains(body.Product))
            {
                return Error(400, "bad_product", $"Unknown product '{body.Product}'.");
            }

            if (body.SubscriptionTrial && account is not null && accounts.Snapshot(account) is { SubscriptionTrialEligible: false } snapshot)
            {
                return Results.Json(
                    new { error = "trial_unavailable", message = "The subscription trial is not available.", account = snapshot },
                    statusCode: 409);
            }

            long? endsAt = body.SubscriptionTrial ? DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeSeconds() : null;
            return Results.Ok(new
            {
                url = PageUrl(context, "checkout"),
                subscription_trial = body.SubscriptionTrial,
                subscription_trial_ends_at = endsAt,
            });
        });

        app.MapPost("/v1/billing-portal", (HttpContext context, Accounts accounts) =>
            accounts.ByToken(Bearer(context)) is not null
                ? Results.Ok(new { url = PageUrl(context, "billing") })
                : SignedOut());

        app.MapGet("/checkout/{id}", (string id) => Page("Dorlatix checkout", id));
        app.MapGet("/billing/{id}", (string id) => Page("Dorlatix billing portal", id));

        app.MapPost("/v1/plan/start", (HttpContext context, Accounts accounts) =>
        {
            if (accounts.ByToken(Bearer(context)) is not { } account)
            {
                return SignedOut();
            }

            if (!account.PaymentMethod)
            {
                return Error(402, "no_payment_method", "The account has no payment method.");
            }

            accounts.Update(account, changed => changed.Subscription = true);
            return Results.Ok(new { status = "started", account = accounts.Snapshot(account) });
        });

        app.MapPost("/v1/referrals/check", (HttpContext context, ReferralCheckRequest body, Accounts accounts) =>
        {
            var token = Bearer(context);
            var caller = accounts.ByToken(token);
            if (token is not null && caller is null)
            {
                return SignedOut();
            }

            if (!accounts.CountCheck(body.InstallId ?? ""))
            {
                return Error(429, "rate_limited", "Too many referral checks from this install.");
            }

            var code = body.Code?.Trim().ToUpperInvariant();
            return accounts.ByReferralCode(code) switch
            {
                null => Results.Ok(new { valid = false, reason = "unknown" }),
                var owner when owner == caller => Results.Ok(new { valid = false, reason = "own" }),
                _ => Results.Ok(new { valid = true, code, seconds = ReferralSeconds }),
            };
        });

        app.MapRelay();
        app.MapReleases();
        return app;
    }

    private static IResult SignedIn(Accounts accounts, Account account) =>
        Results.Ok(new { token = accounts.IssueToken(account), account = accounts.Snapshot(account) });

    private static IResult SignedOut() => Error(401, "unauthorized", "Unknown or missing token.");

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = code, message }, statusCode: status);

    private static string? Bearer(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..].Trim() : null;
    }

    private static string PageUrl(HttpContext context, string kind) =>
        $"{context.Request.Scheme}://{context.Request.Host}/{kind}/{RandomNumberGenerator.GetHexString(16, lowercase: true)}";

    private static IResult Page(string title, string id) => Results.Content(
        $"<!doctype html><title>{title}</title><h1>{title}</h1>"
        + $"<p>Loopback page {WebUtility.HtmlEncode(id)} of the local Dorlatix service. Nothing is charged.</p>",
        "text/html");

    private sealed record TrialRequest(string? HardwareId);

    private sealed record RestoreRequest(string? Code);

    private sealed record EmailRequest(string? Email);

    private sealed record CheckoutRequest(string? Product, string? CustomerId, bool SubscriptionTrial);

    private sealed record ReferralCheckRequest(string? Code, string? InstallId);
}
