using Dorlatix.Core.Api;
using Dorlatix.Core.Referrals;
using Microsoft.Extensions.Time.Testing;

namespace Dorlatix.Tests.Referrals;

public class ReferralTests
{
    static readonly DateTimeOffset Now = new(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);

    static readonly TimeProvider Time = new FakeTimeProvider(Now);

    static AccountSnapshot WithCode => new("cus_1", false, false, null, 0, "minutes", ReferralCode: "ABCD23");

    static long DaysAgo(double days) => Now.AddDays(-days).ToUnixTimeSeconds();

    [Fact]
    public void Normalize_steps_over_dashes_spaces_case_and_whole_emoji()
        => Assert.Equal("ABCD23", Referral.Normalize(" ab-cd 2️⃣👍🏽23 "));

    [Fact]
    public void Normalize_refuses_the_look_alike_letters_and_a_wrong_length()
    {
        Assert.Null(Referral.Normalize("ABCD20"));
        Assert.Null(Referral.Normalize("ABCDO2"));
        Assert.Null(Referral.Normalize("ABCD12"));
        Assert.Null(Referral.Normalize("ABCDL2"));
        Assert.Null(Referral.Normalize("ABCD2"));
        Assert.Null(Referral.Normalize("ABCD234"));
    }

    [Fact]
    public void The_share_link_is_the_accounts_own_or_one_built_from_its_code()
    {
        Assert.Null(Referral.ShareLink(WithCode with { ReferralCode = null, ReferralLink = "https://x/r" }));
        Assert.Equal("https://x/r", Referral.ShareLink(WithCode with { ReferralLink = "https://x/r" }));
        Assert.Equal("https://invite.example/r/ABCD23", Referral.ShareLink(WithCode));
    }

    [Fact]
    public void After_a_long_enough_call_the_share_offer_shows_at_most_once_a_day()
    {
        var call = TimeSpan.FromMinutes(5);
        Assert.True(Referral.OffersAfterCall(call, true, null, Time));
        Assert.True(Referral.OffersAfterCall(call, true, Now.AddDays(-1), Time));
        Assert.False(Referral.OffersAfterCall(call, true, Now.AddHours(-23), Time));
        Assert.False(Referral.OffersAfterCall(TimeSpan.FromSeconds(119), true, null, Time));
        Assert.False(Referral.OffersAfterCall(call, false, null, Time));
    }

    [Fact]
    public void An_applied_code_goes_to_a_subscription_checkout_only()
    {
        Assert.Equal("ABCD23", Referral.CodeForCheckout("subscription_annual", "ABCD23"));
        Assert.Null(Referral.CodeForCheckout("topup", "ABCD23"));
    }

    [Fact]
    public void A_fresh_unseen_welcome_outranks_a_reward()
    {
        var account = WithCode with { ReferralWelcomeAt = DaysAgo(1), ReferralRewardAt = DaysAgo(1) };
        Assert.Equal(new ReferralBanner.Welcome(DaysAgo(1)), ReferralBanner.For(account, ReferralSeen.None, Time));
    }

    [Fact]
    public void A_seen_welcome_gives_way_to_a_fresh_reward()
    {
        var account = WithCode with { ReferralWelcomeAt = DaysAgo(1), ReferralRewardAt = DaysAgo(2) };
        var seen = new ReferralSeen(WelcomeAt: DaysAgo(1));
        Assert.Equal(new ReferralBanner.Reward(DaysAgo(2)), ReferralBanner.For(account, seen, Time));
    }

    [Fact]
    public void A_stale_or_seen_reward_leaves_the_invite_and_no_code_no_banner()
    {
        var stale = WithCode with { ReferralRewardAt = DaysAgo(7) };
        var seen = new ReferralSeen(RewardAt: DaysAgo(1));
        Assert.IsType<ReferralBanner.Invite>(ReferralBanner.For(stale, ReferralSeen.None, Time));
        Assert.IsType<ReferralBanner.Invite>(ReferralBanner.For(WithCode with { ReferralRewardAt = DaysAgo(1) }, seen, Time));
        Assert.Null(ReferralBanner.For(WithCode with { ReferralCode = null }, ReferralSeen.None, Time));
    }

    [Fact]
    public void Opening_from_the_reward_banner_dismisses_the_reward_only()
    {
        var reward = new ReferralBanner.Reward(DaysAgo(1));
        Assert.Equal(new ReferralSeen(RewardAt: DaysAgo(1)), ReferralSeen.None.Opening(ReferralShareSource.RewardBanner, reward));
        Assert.Equal(ReferralSeen.None, ReferralSeen.None.Opening(ReferralShareSource.Menu, reward));
        Assert.Equal(ReferralSeen.None, ReferralSeen.None.Opening(ReferralShareSource.RewardBanner, new ReferralBanner.Welcome(1)));
    }

    [Fact]
    public void A_share_copies_the_link_or_the_code_and_reports_both_labels()
    {
        Assert.Equal("https://invite.example/r/ABCD23", ReferralShare.Text(ReferralShareMethod.CopyLink, WithCode));
        Assert.Equal("ABCD23", ReferralShare.Text(ReferralShareMethod.CopyCode, WithCode));
        var properties = ReferralShare.Properties(ReferralShareMethod.CopyCode, ReferralShareSource.AfterCall);
        Assert.Equal("copy_code", properties["method"]);
        Assert.Equal("after_call", properties["source"]);
    }
}
