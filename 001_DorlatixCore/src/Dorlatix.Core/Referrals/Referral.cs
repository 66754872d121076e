namespace Dorlatix.Core.Referrals;

using System.Text;
using System.Globalization;
using Dorlatix.Core.Api;

public static class Referral
{
    /// A calling session that ends sooner than this has no business asking anyone to share.
    public static TimeSpan AfterCallLive { get; } = TimeSpan.FromMinutes(2);
    public static TimeSpan AfterCallInterval { get; } = TimeSpan.FromDays(1);
    public static TimeSpan BannerLifetime { get; } = TimeSpan.FromDays(7);
    public const int Minutes = 60;

    /// No 0/O or 1/L — the only strings anyone has to read aloud or type from a card.
    public const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    /// What the filter looks like — the same filter the server applies, so a code it lets through is one it can answer honestly.
    public const int CodeLength = 6;

    /// Normalizes what someone typed or read out: anything but ASCII letters and digits stepped over, ELEMENT-wise
    /// so a multi-scalar emoji is dropped whole rather than half-removed, and case folded first.
    public static string? Normalize(string? raw)
    {
        if (raw is null) return null;

        var builder = new StringBuilder(CodeLength);
        var elements = StringInfo.GetTextElementEnumerator(raw.ToUpperInvariant());

        while (elements.MoveNext())
        {
            var element = elements.GetTextElement();
            // Only text elements that are a single UTF-16 char can pass, so a surrogate pair or a
            // letter with a combining mark is dropped whole. The input is upper-cased first, so
            // lowercase typing still matches.
            if (element is [var character] && char.IsAsciiLetterOrDigit(character))
                builder.Append(character);
        }

        var code = builder.ToString();
        // Needs exactly six kept characters, all in Alphabet. Look-alikes such as O, 0, I, L or 1
        // reject the code rather than being mapped. For example, " hk7-q2m " becomes "HK7Q2M".
        return code.Length == CodeLength && code.All(Alphabet.Contains) ? code : null;
    }

    // https:// is the whole point of the link: an email client linkifies the SCHEME, so sharing the bare
    // host would trade a clickable address for a marginally shorter one.

    public static string DisplayLink(string link)
    {
        ArgumentNullException.ThrowIfNull(link);
        // Every occurrence of either scheme is removed, not just a leading one.
        return link.Replace("https://", string.Empty, StringComparison.Ordinal)
                   .Replace("http://", string.Empty, StringComparison.Ordinal);
    }

    public static string? ShareLink(AccountSnapshot? account)
    {
        var code = account?.ReferralCode;
        // A null code yields null even when a link is present. Otherwise the account's own link is
        // preferred.
        return code is null ? null : account!.ReferralLink ?? $"https://invite.example/r/{code}";
    }

    public static bool OffersAfterCall(TimeSpan live, bool hasCode, DateTimeOffset? lastShown, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);
        // A call of exactly two minutes qualifies.
        if (!hasCode || live < AfterCallLive) return false;
        // If it was never shown, it is offered. It is offered again once a full day has passed,
        // and exactly 24 hours counts.
        return lastShown is not { } at || time.GetUtcNow() - at >= AfterCallInterval;
    }

    public static bool EndedByThePerson(string endedBy) => endedBy is "user" or "silence_prompt";

    public static bool ShowsCodeEntry(bool hasAccount, bool offersSubscriptionTrial, string? applied) =>
        hasAccount && (offersSubscriptionTrial || applied is not null);

    public static string? CodeForCheckout(string product, string? applied)
    {
        ArgumentNullException.ThrowIfNull(product);
        // The prefix check is ordinal and case-sensitive, and other products never carry a code.
        return product.StartsWith("subscription_", StringComparison.Ordinal) ? applied : null;
    }

    public static bool AppliedCodeSpent(AccountSnapshot? account) =>
        account is not null && (account.Subscription || account.ReferralAppliedCode is not null);

    public static IReadOnlyDictionary<string, object>? CodeEnteredProperties(ReferralCheck check)
    {
        ArgumentNullException.ThrowIfNull(check);
        return check switch
        {
            ReferralCheck.Valid => new Dictionary<string, object> { ["valid"] = true },
            ReferralCheck.Refused refused => new Dictionary<string, object>
            {
                ["valid"] = false,
                ["reason"] = refused.Reason,
            },
            _ => null,
        };
    }
}

public abstract record ReferralBanner
{
    /// <summary>
    /// The private constructor limits subclasses to the three nested records.
    /// </summary>
    private ReferralBanner() { }

    public sealed record Welcome(long At) : ReferralBanner;

    public sealed record Reward(long At) : ReferralBanner;

    public sealed record Invite : ReferralBanner;

    // A banner already dismissed must not return after upgrading or logging back in.

    public static ReferralBanner? For(AccountSnapshot? account, ReferralSeen seen, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(seen);
        ArgumentNullException.ThrowIfNull(time);
        if (account?.ReferralCode is null) return null;

        var now = (time.GetUtcNow() - DateTimeOffset.UnixEpoch).TotalSeconds;
        // Both sides are Unix seconds, and the lifetime is 604800 seconds. A banner stamped
        // exactly seven days ago is no longer fresh.
        bool Fresh(long at) => now - at < Referral.BannerLifetime.TotalSeconds;

        // Welcome wins over Reward when both qualify. Because ReferralSeen defaults to 0, any
        // positive timestamp counts as not yet dismissed.
        if (account.ReferralWelcomeAt is { } arrived && arrived > seen.WelcomeAt && Fresh(arrived))
            return new Welcome(arrived);
        if (account.ReferralRewardAt is { } paid && paid > seen.RewardAt && Fresh(paid))
            return new Reward(paid);
        // Any account with a code gets at least the invite banner.
        return new Invite();
    }
}

/// What the person has already dismissed — the server's own clock, stored by the caller.
public sealed record ReferralSeen(long WelcomeAt = 0, long RewardAt = 0)
{
    public static ReferralSeen None { get; } = new();

    public ReferralSeen Dismissing(ReferralBanner banner) => banner switch
    {
        ReferralBanner.Welcome welcome => this with { WelcomeAt = welcome.At },
        ReferralBanner.Reward reward => this with { RewardAt = reward.At },
        _ => this,
    };

    public ReferralSeen Opening(ReferralShareSource source, ReferralBanner? banner) =>
        source == ReferralShareSource.RewardBanner && banner is ReferralBanner.Reward
            ? Dismissing(banner) : this;
}

public sealed record ReferralTally(int FriendsSubscribed, int MinutesEarned)
{
    /// <summary>
    /// Earned minutes alone do not make the tally non-empty.
    /// </summary>
    public bool IsEmpty => FriendsSubscribed == 0;

    public static ReferralTally For(AccountSnapshot? account) =>
        new(account?.ReferralCount ?? 0, (account?.ReferralSecondsEarned ?? 0) / 60);
}

// Three analysis events share these two labels — method alone cannot say whether a share left the welcome banner or the add sheet.

public static class ReferralShare
{
    public static string Token(this ReferralShareSource source) => source switch
    {
        ReferralShareSource.Banner => "banner",
        ReferralShareSource.AfterCall => "after_call",
        ReferralShareSource.AccountCard => "account_card",
        ReferralShareSource.Menu => "menu",
        ReferralShareSource.RewardBanner => "reward_banner",
        _ => throw new ArgumentOutOfRangeException(nameof(source), source, null),
    };

    public static string Token(this ReferralShareMethod method) => method switch
    {
        ReferralShareMethod.CopyLink => "copy_link",
        ReferralShareMethod.CopyCode => "copy_code",
        _ => throw new ArgumentOutOfRangeException(nameof(method), method, null),
    };

    /// The link when a link is copied; otherwise the bare code.
    public static string? Text(ReferralShareMethod method, AccountSnapshot? account) => method switch
    {
        ReferralShareMethod.CopyLink => Referral.ShareLink(account),
        _ => account?.ReferralCode,
    };

    public static IReadOnlyDictionary<string, object> Properties(ReferralShareMethod method, ReferralShareSource source) =>
        new Dictionary<string, object> { ["method"] = Token(method), ["source"] = Token(source) };
}
