using Dorlatix.Core.Api;

namespace Dorlatix.Tests.Api;

public class DorlatixApiTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    [Fact]
    public async Task A_trial_gives_a_token_for_an_unpaid_account_that_reads_back()
    {
        var trial = await service.Api.StartTrialAsync("hardware-0001", "install-1", null);
        var account = await service.Api.GetAccountAsync(trial.Token);

        Assert.Equal(trial.Account.Id, account.Id);
        Assert.True(account.Trial);
        Assert.False(account.Entitled);
        Assert.Equal(0, account.SecondsRemaining);
    }

    [Fact]
    public async Task An_unknown_token_signs_out_and_an_unknown_code_is_refused_with_its_status()
    {
        await Assert.ThrowsAsync<SignedOutException>(() => service.Api.GetAccountAsync("no-such-token"));
        var refused = await Assert.ThrowsAsync<DorlatixApiException>(() => service.Api.RestoreAsync("AAAAABBBBBCCCCCDDDDD"));
        Assert.Equal(404, refused.Status);
    }

    [Fact]
    public async Task A_restore_by_the_accounts_code_opens_the_same_account()
    {
        var token = await service.TrialTokenAsync();
        var code = service.Accounts.ByToken(token)!.Code;

        var restored = await service.Api.RestoreAsync(code);

        Assert.Equal((await service.Api.GetAccountAsync(token)).Id, restored.Account.Id);
    }

    [Fact]
    public async Task An_unreachable_origin_is_offline()
    {
        using var http = new HttpClient();
        var error = await Assert.ThrowsAsync<DorlatixApiException>(() => new DorlatixApi(http, "http://127.0.0.1:9").GetAccountAsync("token"));
        Assert.Equal(0, error.Status);
    }

    [Fact]
    public async Task Checkout_opens_a_loopback_page_or_hands_back_the_account_when_no_trial_is_left()
    {
        var token = await service.TrialTokenAsync();
        var opened = Assert.IsType<CheckoutResult.Opened>(await service.Api.CreateCheckoutAsync(
            "subscription_monthly", null, token, "install-1", null, true, "USD", CheckoutPayment.Card, null));
        Assert.True(opened.Url.IsLoopback);
        Assert.True(opened.SubscriptionTrial);

        service.SetAccount(token, account => account.SubscriptionTrialEligible = false);
        var refused = await service.Api.CreateCheckoutAsync(
            "subscription_monthly", null, token, "install-1", null, true, "USD", CheckoutPayment.Card, null);
        Assert.False(Assert.IsType<CheckoutResult.SubscriptionTrialUnavailable>(refused).Account.SubscriptionTrialEligible);
        Assert.True((await service.Api.BillingPortalAsync(token)).IsLoopback);
    }

    [Fact]
    public async Task A_plan_start_without_a_payment_method_is_a_payment_failure()
    {
        var error = await Assert.ThrowsAsync<DorlatixApiException>(async () => await service.Api.StartPlanNowAsync(await service.TrialTokenAsync()));
        Assert.Equal(402, error.Status);
    }

    [Fact]
    public async Task A_referral_check_tells_another_accounts_code_from_ones_own_and_typos()
    {
        var mine = await service.TrialTokenAsync();
        var theirs = await service.Api.StartTrialAsync(Guid.NewGuid().ToString("N"), "install-2", null);
        var ownCode = (await service.Api.GetAccountAsync(mine)).ReferralCode!;

        var valid = Assert.IsType<ReferralCheck.Valid>(await service.Api.CheckReferralAsync(theirs.Account.ReferralCode!.ToLowerInvariant(), mine, "install-3"));
        Assert.Equal(theirs.Account.ReferralCode, valid.Code);
        Assert.Equal(ReferralCheck.Own, Assert.IsType<ReferralCheck.Refused>(await service.Api.CheckReferralAsync(ownCode, mine, "install-3")).Reason);
        Assert.Equal(ReferralCheck.Unknown, Assert.IsType<ReferralCheck.Refused>(await service.Api.CheckReferralAsync("O0-1L", mine, "install-3")).Reason);
    }
}
