using System.Text.Json;
using Dorlatix.Core.Api;
using Dorlatix.Core.Plans;
using Microsoft.Extensions.Time.Testing;

namespace Dorlatix.Tests.Plans;

public class PlansTests
{
    static readonly DateTimeOffset Now = new(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);

    static AccountSnapshot Free => new("cus_1", false, false, null, 0, "minutes");

    static AccountSnapshot Trialing(int seconds) =>
        Free with { SubscriptionStatus = "trialing", SecondsRemaining = seconds, SubscriptionTrialEndsAt = Now.AddDays(3).ToUnixTimeSeconds() };

    static PixPrices Pix => new(2990, 29900, 1990, "BRL");

    [Fact]
    public void The_plan_screen_shows_after_onboarding_unless_the_account_has_access()
    {
        Assert.True(Paywall.ShowsAfterOnboarding(null));
        Assert.True(Paywall.ShowsAfterOnboarding(Free));
        Assert.False(Paywall.ShowsAfterOnboarding(Free with { Subscription = true }));
    }

    [Fact]
    public void No_account_lands_nowhere()
        => Assert.Equal(PaywallLanding.None, Paywall.Landing(Free, null));

    [Fact]
    public void A_trial_counts_as_started_only_when_it_was_not_running_at_the_baseline()
    {
        Assert.Equal(PaywallLanding.SubscriptionTrialStarted, Paywall.Landing(Free, Trialing(1800)));
        Assert.Equal(PaywallLanding.None, Paywall.Landing(Trialing(1800), Trialing(1200)));
    }

    [Fact]
    public void A_new_subscription_is_a_plan_start_and_an_unchanged_one_is_not()
    {
        var subscribed = Free with { Subscription = true };
        Assert.Equal(PaywallLanding.PlanStarted, Paywall.Landing(Free, subscribed));
        Assert.Equal(PaywallLanding.None, Paywall.Landing(subscribed, subscribed));
    }

    [Fact]
    public void Pix_is_offered_in_Brazil_by_account_or_region_when_it_sells_plans()
    {
        var account = Free with { Pix = Pix, Country = "US" };
        Assert.True(PixPaywall.Available(account with { Country = "BR" }, "US"));
        Assert.True(PixPaywall.Available(account, "br"));
        Assert.False(PixPaywall.Available(account, "US"));
        Assert.False(PixPaywall.Available(account with { Pix = Pix with { AnnualCents = 0 } }, "BR"));
    }

    [Fact]
    public void The_Pix_top_up_is_priced_only_for_an_account_that_can_top_up()
    {
        var account = Free with { Pix = Pix, Country = "BR" };
        Assert.Equal(1990, PixPaywall.TopUpCents(account with { TopUpAvailable = true }, null));
        Assert.Null(PixPaywall.TopUpCents(account, null));
    }

    [Fact]
    public void A_free_trial_banner_shows_the_minutes_and_whether_they_are_used_up()
    {
        var time = new FakeTimeProvider(Now);
        var trial = Free with { Trial = true, SubscriptionTrialEligible = true };
        Assert.Equal(new PlanBanner.FreeMinutes(2, false, true), PlanBanner.For(trial with { SecondsRemaining = 61 }, time));
        Assert.Equal(new PlanBanner.FreeMinutes(0, true, true), PlanBanner.For(trial, time));
    }

    [Fact]
    public void A_subscription_trial_banner_is_capped_once_the_trial_minutes_run_out()
    {
        var time = new FakeTimeProvider(Now);
        Assert.IsType<PlanBanner.SubscriptionTrial>(PlanBanner.For(Trialing(600), time));
        Assert.IsType<PlanBanner.SubscriptionTrialCapped>(PlanBanner.For(Trialing(60), time));
    }

    [Fact]
    public void No_banner_without_an_account_or_outside_any_trial()
    {
        var time = new FakeTimeProvider(Now);
        Assert.IsType<PlanBanner.None>(PlanBanner.For(null!, time));
        Assert.IsType<PlanBanner.None>(PlanBanner.For(Free with { Subscription = true }, time));
    }

    [Fact]
    public void Trial_progress_rounds_minutes_up_and_fills_by_the_seconds_left()
    {
        var progress = new SubscriptionTrialProgress(Trialing(0) with { SubscriptionTrialSecondsRemaining = 61 }, new FakeTimeProvider(Now));
        Assert.Equal(2, progress.MinutesLeft);
        Assert.Equal(30, progress.MinutesGranted);
        Assert.Equal(61 / 1800d, progress.Fraction, 6);
    }

    [Fact]
    public void An_allotment_under_a_minute_still_counts_as_one_minute()
    {
        var progress = new SubscriptionTrialProgress(Trialing(30) with { SubscriptionTrialSecondsGranted = 0 }, new FakeTimeProvider(Now));
        Assert.Equal(1, progress.MinutesGranted);
        Assert.Equal(0.5, progress.Fraction, 6);
    }

    [Fact]
    public void The_last_day_shows_within_a_day_of_the_charge_unless_the_plan_is_cancelled()
    {
        var time = new FakeTimeProvider(Now.AddDays(2).AddHours(1));
        Assert.True(new SubscriptionTrialProgress(Trialing(600), time).LastDay);
        var cancelled = new SubscriptionTrialProgress(Trialing(600) with { CancelAtPeriodEnd = true }, time);
        Assert.True(cancelled.Cancelled);
        Assert.False(cancelled.LastDay);
    }

    [Fact]
    public void The_reminder_falls_the_calendar_day_before_the_charge_in_the_callers_zone()
    {
        var dates = new SubscriptionTrialDates(new DateTimeOffset(2026, 3, 10, 3, 0, 0, TimeSpan.Zero));
        var newYork = TimeZoneInfo.CreateCustomTimeZone("UTC-5", TimeSpan.FromHours(-5), "UTC-5", "UTC-5");
        Assert.Equal(new DateOnly(2026, 3, 9), dates.ReminderDay(TimeZoneInfo.Utc));
        Assert.Equal(new DateOnly(2026, 3, 9), dates.ChargeDay(newYork));
        Assert.Equal(new DateOnly(2026, 3, 8), dates.ReminderDay(newYork));
    }

    [Fact]
    public void Without_a_trial_end_the_charge_is_a_week_away()
        => Assert.Equal(Now.AddDays(7), SubscriptionTrialDates.For(null, new FakeTimeProvider(Now)).Charge);

    [Fact]
    public void An_annual_account_continues_yearly_and_prices_from_the_dollar_sticker_until_it_has_its_own()
    {
        var annual = Free with { SubscriptionInterval = "year" };
        Assert.Equal(PlanChoice.Yearly, PlanChoices.For(annual));
        Assert.Equal(PlanChoice.Yearly, PlanChoices.For(Free with { PlanCode = "subscription_annual" }));
        Assert.Equal("subscription_monthly", PlanChoices.For(Free).Product());
        Assert.Equal(new SubscriptionPrice("USD", 14400), PlanPrices.Of(annual));
        Assert.Equal(new SubscriptionPrice("USD", 1500), PlanPrices.Of(null));
        Assert.Equal(new SubscriptionPrice("EUR", 999), PlanPrices.Of(annual with { SubscriptionPrice = new("EUR", 999) }));
    }

    [Fact]
    public void A_year_is_priced_per_month_and_in_whole_months_free()
    {
        Assert.Equal(1200, LocalPrices.Usd.AnnualPerMonth);
        Assert.Equal(2, LocalPrices.Usd.MonthsFree);
        Assert.Equal(0, (LocalPrices.Usd with { Monthly = 0 }).MonthsFree);
    }

    [Fact]
    public void Prices_format_with_their_markets_symbol_grouping_and_decimals()
    {
        Assert.Equal("$8", LocalPrices.Usd.Format(800));
        Assert.Equal("-$8.50", LocalPrices.Usd.Format(-850));
        Assert.Equal("R\u2060$\u00A01.299,90", PriceFormat.Format(129990, "brl"));
        Assert.Equal("Rp\u00A0150.000", PriceFormat.Format(15000099, "IDR"));
        Assert.Equal("JPY\u00A01,500", PriceFormat.Format(1500, "JPY"));
    }

    [Fact]
    public void Account_json_reads_null_flags_as_false_floors_numbers_and_upper_cases_the_country()
    {
        var account = JsonSerializer.Deserialize("""
            {"id":"cus_1","trial":null,"byok":null,"seconds_remaining":90.9,"plan":"minutes",
             "subscription_trial_seconds_granted":"soon","subscription_trial_ends_at":1e30,"country":" br "}
            """, AccountSnapshot.JsonTypeInfo)!;
        Assert.False(account.Trial);
        Assert.False(account.Byok);
        Assert.Equal(90, account.SecondsRemaining);
        Assert.Null(account.SubscriptionTrialSecondsGranted);
        Assert.Equal(long.MaxValue, account.SubscriptionTrialEndsAt);
        Assert.Equal("BR", account.Country);
    }

    [Fact]
    public void Account_json_reads_an_invalid_price_as_null_and_a_valid_one_upper_cased()
    {
        var account = JsonSerializer.Deserialize("""
            {"id":"cus_1","plan":"minutes","seconds_remaining":0,
             "prices":{"currency":"usd","monthly":0,"annual":14400,"topup":1000},
             "subscription_price":{"currency":"eur","amount":999.5},
             "pix":{"monthly_cents":2990,"annual_cents":29900,"topup_cents":null,"currency":null}}
            """, AccountSnapshot.JsonTypeInfo)!;
        Assert.Null(account.Prices);
        Assert.Equal(new SubscriptionPrice("EUR", 999), account.SubscriptionPrice);
        Assert.Null(account.Pix!.TopUpCents);
        Assert.Equal("BRL", account.Pix.PlanPrices.Currency);
    }
}
