namespace Dorlatix.Core.Referrals;

/// Where a referral share started.
public enum ReferralShareSource
{
    Banner,
    AfterCall,
    AccountCard,
    Menu,
    RewardBanner,
}

/// What a referral share copied.
public enum ReferralShareMethod
{
    CopyLink,
    CopyCode,
}
