using Dorlatix.App.ViewModels;
using Dorlatix.Core.Plans;

namespace Dorlatix.Tests.App;

[Collection("Audio devices")]
public sealed class PlansJobTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    [Fact]
    public async Task A_trial_checkout_opens_waits_and_hands_off_once_the_free_week_started_in_the_browser()
    {
        await using var app = new AppHarness(service);
        await app.Account.StartTrialAsync();
        app.Main.SetVisible(true);

        app.Main.ShowPlansCommand.Execute(null);
        Assert.True(app.Main.ShowPaywallPanel);
        Assert.True(app.Main.Paywall.AsksSubscriptionTrial);
        Assert.Equal("Start 7-day free trial", app.Main.Paywall.CheckoutLabel);
        await app.Main.Paywall.CheckoutCommand.ExecuteAsync(null);
        Assert.Equal(PaywallPhase.Waiting, app.Main.Paywall.Phase);
        Assert.StartsWith(service.Origin + "/checkout/", app.Shell.Opened.Single());

        service.SetAccount(app.Call.Credentials.Token!, account => account.SubscriptionTrialEligible = false);
        await app.Main.Paywall.CheckAgainCommand.ExecuteAsync(null);
        Assert.Equal(PaywallPhase.HandOff, app.Main.Paywall.Phase);
    }

    [Fact]
    public async Task A_paid_plan_closes_the_plans_and_a_plan_starts_now_once_a_card_is_on_file()
    {
        await using var app = new AppHarness(service);
        await app.Account.StartTrialAsync();
        var token = app.Call.Credentials.Token!;
        service.SetAccount(token, account => account.SubscriptionTrialEligible = false);
        await app.Account.RefreshAsync();
        app.Main.SetVisible(true);

        app.Main.ShowPlansCommand.Execute(null);
        app.Main.Paywall.IsYearly = true;
        Assert.StartsWith("Subscribe for ", app.Main.Paywall.CheckoutLabel);
        await app.Main.Paywall.CheckoutCommand.ExecuteAsync(null);
        service.SetAccount(token, account => { account.Subscription = true; account.Trial = false; account.SecondsRemaining = 7200; });
        await app.Main.Paywall.CheckAgainCommand.ExecuteAsync(null);
        Assert.False(app.Main.ShowingPricing);

        await app.Account.OpenBillingPortalCommand.ExecuteAsync(null);
        await app.Account.BuyWithPixCommand.ExecuteAsync("topup");
        Assert.Collection(app.Shell.Opened.Skip(1),
            billing => Assert.StartsWith(service.Origin + "/billing/", billing),
            pix => Assert.StartsWith(service.Origin + "/checkout/", pix));

        // The plan starts on the card on file; the balance is read again until its minutes arrive.
        service.SetAccount(token, account => { account.Subscription = false; account.PaymentMethod = true; });
        var start = app.Account.StartPlanNowCommand.ExecuteAsync(AccountViewModel.AccountCardSource);
        await AppHarness.Until(() => app.Call.Account!.Subscription);
        service.SetAccount(token, account => account.SecondsRemaining = 14400);
        await start;
        Assert.Equal(240, app.Call.Account!.MinutesRemaining);
    }

    [Fact]
    public async Task Banners_follow_the_free_minutes_and_out_of_minutes_offers_the_plans()
    {
        await using var app = new AppHarness(service);
        await app.Account.StartTrialAsync();
        var token = app.Call.Credentials.Token!;

        service.SetAccount(token, account => account.SecondsRemaining = 300);
        await app.Account.RefreshAsync();
        Assert.Equal("Free minutes · 5 min left", app.Main.Banners.FreeMinutesText);
        Assert.False(app.Main.Banners.FreeMinutesWarning);
        Assert.Equal(PaywallTrigger.FreeBanner, app.Main.Banners.FreeMinutesTrigger);

        service.SetAccount(token, account => account.SecondsRemaining = 0);
        await app.Account.RefreshAsync();
        Assert.Equal("Free minutes used", app.Main.Banners.FreeMinutesText);
        Assert.True(app.Main.Banners.FreeMinutesWarning);

        service.SetAccount(token, account => { account.Trial = false; account.Plan = "minutes"; });
        await app.Account.RefreshAsync();
        Assert.True(app.Main.ShowOutOfMinutesBanner);
        Assert.Equal("Add minutes to start translating again.", app.Main.OutOfMinutesText);
        await app.Main.BuyOutOfMinutesCommand.ExecuteAsync(null);
        Assert.True(app.Main.ShowingPricing);
        Assert.Equal(PaywallTrigger.OutOfMinutes, app.Main.Paywall.Trigger);
    }

    [Fact]
    public async Task Referral_shares_the_link_and_code_and_checks_a_code_entered_at_checkout()
    {
        await using var app = new AppHarness(service);
        await app.Account.StartTrialAsync();
        var referrals = app.Main.Referrals;
        Assert.True(referrals.IsInvite);

        app.Main.OpenReferralFromMenu();
        Assert.True(app.Main.ShowReferralPanel);
        referrals.CopyLinkCommand.Execute(null);
        Assert.EndsWith("/" + referrals.Code, app.Clipboard.Text);
        Assert.Equal("Link copied", referrals.CopyLinkLabel);
        referrals.CopyCodeCommand.Execute(null);
        Assert.Equal(referrals.Code, app.Clipboard.Text);

        referrals.TypedCode = referrals.Code;
        await referrals.ApplyCodeCommand.ExecuteAsync(null);
        Assert.Equal("That’s your own code.", referrals.CodeError);
        var friend = (await service.Api.StartTrialAsync(Guid.NewGuid().ToString("N"), "install-friend", null)).Account.ReferralCode!;
        referrals.TypedCode = friend;
        await referrals.ApplyCodeCommand.ExecuteAsync(null);
        Assert.Equal(friend, referrals.AppliedCode);
        Assert.Equal(friend, app.Settings.Current.ReferralCodeApplied);
    }
}
