using System.Text.Json.Serialization;

namespace Dorlatix.Core.Api;

/// <summary>
/// The plans' sticker prices in one currency, in minor units: a month, a year, and a 60-minute
/// top-up. <paramref name="Exact"/> says the amounts are the region's own rather than converted.
/// </summary>
[JsonConverter(typeof(LocalPricesConverter))]
public sealed record LocalPrices(string Currency, long Monthly, long Annual, long TopUp, bool Exact = false)
{
    /// <summary>The prices in US dollars, shown until an account brings its own.</summary>
    public static LocalPrices Usd { get; } = new("USD", 1500, 14400, 1000, true);

    /// <summary>The prices shown for <paramref name="account"/>: its own, or the dollar prices.</summary>
    public static LocalPrices Shown(AccountSnapshot? account) => account?.Prices ?? Usd;

    /// <summary>A year's price spread over its twelve months.</summary>
    public long AnnualPerMonth => (long)Math.Round(Annual / 12m, MidpointRounding.AwayFromZero);

    /// <summary>Whole months a year costs less than twelve monthly payments.</summary>
    public long MonthsFree => Monthly <= 0 ? 0 : Math.Max(0, 12 * Monthly - Annual) / Monthly;

    /// <summary>Nothing, in this currency.</summary>
    public string Zero => Format(0);

    /// <summary>An amount of this currency, ready to display.</summary>
    public string Format(long amount) => PriceFormat.Format(amount, Currency);
}

/// <summary>What the account's subscription costs each time it renews, in minor units.</summary>
[JsonConverter(typeof(SubscriptionPriceConverter))]
public sealed record SubscriptionPrice(string Currency, long Amount)
{
    /// <summary>The amount, ready to display.</summary>
    public string Formatted => PriceFormat.Format(Amount, Currency);
}

/// <summary>
/// The prices charged through Pix, in centavos; a plan price of zero is one Pix does not sell.
/// </summary>
[JsonConverter(typeof(PixPricesConverter))]
public sealed record PixPrices(long MonthlyCents, long AnnualCents, long? TopUpCents, string Currency)
{
    /// <summary>Whether both plans can be bought with Pix.</summary>
    public bool SellsPlans => MonthlyCents > 0 && AnnualCents > 0;

    /// <summary>The plan prices as the plan screen shows them.</summary>
    public LocalPrices PlanPrices => new(
        string.IsNullOrEmpty(Currency) ? "BRL" : Currency, MonthlyCents, AnnualCents, TopUpCents ?? 0, true);
}
