using Dorlatix.Core.Api;

namespace Dorlatix.Core.Plans;

/// The account's subscription price, ready to display.
public static class PlanPrices
{
    /// The amount for a plan interval from the cloud's per-region sticker.
    public static long Amount(this LocalPrices prices, PlanChoice plan)
    {
        ArgumentNullException.ThrowIfNull(prices);

        // Any choice other than Yearly reads the monthly amount.
        return plan == PlanChoice.Yearly ? prices.Annual : prices.Monthly;
    }

    /// The price a plan change lands on, whichever interval the account is on — after a change
    /// the snapshot reports its new interval's sticker price like any other. The USD sticker is
    /// only the answer before the first snapshot has loaded.
    public static SubscriptionPrice Of(AccountSnapshot? account)
        => account?.SubscriptionPrice
            ?? new SubscriptionPrice(LocalPrices.Usd.Currency, LocalPrices.Usd.Amount(PlanChoices.For(account)));
}
