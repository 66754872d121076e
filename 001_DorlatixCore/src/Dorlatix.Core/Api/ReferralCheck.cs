namespace Dorlatix.Core.Api;

/// <summary>
/// The answer to a referral code check: <see cref="Valid"/>, <see cref="Refused"/> or
/// <see cref="TooManyTries"/>.
/// </summary>
public abstract record ReferralCheck
{
    /// <summary>Reason given when the check could not be answered.</summary>
    public const string Unknown = "unknown";

    /// <summary>Reason given for the app's own code.</summary>
    public const string Own = "own";

    /// <summary>Reason given when the account is not new.</summary>
    public const string NotNew = "not_new";

    /// <summary>
    /// Private, so only the nested records can derive. Valid, Refused and TooManyTries are the only
    /// cases, and a switch over them is complete.
    /// </summary>
    private ReferralCheck()
    {
    }

    /// <summary>A code that would be honoured, and the seconds its window has left now.</summary>
    public sealed record Valid(string Code, int Seconds) : ReferralCheck;

    /// <summary>A code that will not be honoured, and the reason given for it.</summary>
    public sealed record Refused(string Reason) : ReferralCheck;

    /// <summary>The check was refused for too many tries.</summary>
    public sealed record TooManyTries : ReferralCheck;
}
