using Dorlatix.Core.Api;

namespace Dorlatix.Core.Plans;

/// Which subscription interval the account's wallet naturally continues on.
public static class PlanChoices
{
    /// Monthly unless the account is already on the annual interval (a yearly customer must not be
    /// shown, or offered, a monthly payment method).
    public static PlanChoice For(AccountSnapshot? account)
        => account?.PlanCode == "subscription_annual" || account?.SubscriptionInterval == "year"
            ? PlanChoice.Yearly
            : PlanChoice.Monthly;

    /// The product id a choice maps to.
    public static string Product(this PlanChoice plan)
        => plan == PlanChoice.Yearly ? "subscription_annual" : "subscription_monthly";
}
