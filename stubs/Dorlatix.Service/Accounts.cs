// Stands in for the Dorlatix API service's accounts: trial and restore give unpaid accounts; only a
// test's own call to Update, in its own process, sets minutes, plan, licence or a payment method.
using System.Security.Cryptography;

namespace Dorlatix.Service;

/// <summary>One account of the service. Its fields change only through <see cref="Accounts.Update"/>.</summary>
public sealed class Account
{
    public required string Id { get; init; }
    /// <summary>The 20-character code a restore signs in with.</summary>
    public required string Code { get; init; }
    public required string ReferralCode { get; init; }
    public string? HardwareId { get; init; }
    public string? Email { get; init; }
    public bool Trial { get; set; } = true;
    public bool Byok { get; set; }
    public int SecondsRemaining { get; set; }
    public string Plan { get; set; } = "trial";
    public bool Subscription { get; set; }
    public bool SubscriptionTrialEligible { get; set; } = true;
    public bool PaymentMethod { get; set; }
}

/// <summary>The account JSON the client reads (written snake_case).</summary>
public sealed record AccountJson(
    string Id, bool Trial, bool Byok, int SecondsRemaining, string Plan, string PlanCode, bool Subscription,
    string SubscriptionStatus, bool SubscriptionTrialEligible, string ReferralCode);

/// <summary>The service's accounts, kept in memory and found by token, account code, id, hardware id,
/// e-mail or referral code.</summary>
public sealed class Accounts
{
    private const string CodeAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
    private const string ReferralAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    private const int ChecksPerInstall = 10;

    private readonly Lock _lock = new();
    private readonly List<Account> _accounts = [];
    private readonly Dictionary<string, Account> _tokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _checks = new(StringComparer.Ordinal);

    public Account? ByToken(string? token)
    {
        lock (_lock)
        {
            return token is not null && _tokens.TryGetValue(token, out var account) ? account : null;
        }
    }

    public Account? ByCode(string? code) => Find(account => account.Code == code);

    public Account? ById(string? id) => Find(account => account.Id == id);

    public Account? ByReferralCode(string? code) => Find(account => account.ReferralCode == code);

    /// <summary>The account of a machine, made on its first trial.</summary>
    public Account ForHardware(string hardwareId)
    {
        ArgumentNullException.ThrowIfNull(hardwareId);
        return FindOrAdd(account => account.HardwareId == hardwareId, () => New(hardwareId, null));
    }

    /// <summary>The account of an e-mail address, made on its first request.</summary>
    public Account ForEmail(string email)
    {
        ArgumentNullException.ThrowIfNull(email);
        return FindOrAdd(account => account.Email == email, () => New(null, email));
    }

    /// <summary>A new token that signs in as <paramref name="account"/>.</summary>
    public string IssueToken(Account account)
    {
        ArgumentNullException.ThrowIfNull(account);
        var token = "dlx_" + RandomNumberGenerator.GetHexString(32, lowercase: true);
        lock (_lock)
        {
            _tokens[token] = account;
        }

        return token;
    }

    /// <summary>Counts one referral check from an install; false once it has made more than ten.</summary>
    public bool CountCheck(string installId)
    {
        lock (_lock)
        {
            var count = _checks.GetValueOrDefault(installId) + 1;
            _checks[installId] = count;
            return count <= ChecksPerInstall;
        }
    }

    public void Update(Account account, Action<Account> change)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(change);
        lock (_lock)
        {
            change(account);
        }
    }

    public AccountJson Snapshot(Account account)
    {
        ArgumentNullException.ThrowIfNull(account);
        lock (_lock)
        {
            return new(
                account.Id, account.Trial, account.Byok, account.SecondsRemaining, account.Plan, "",
                account.Subscription, account.Subscription ? "active" : "none", account.SubscriptionTrialEligible,
                account.ReferralCode);
        }
    }

    private Account? Find(Func<Account, bool> match)
    {
        lock (_lock)
        {
            return _accounts.FirstOrDefault(match);
        }
    }

    private Account FindOrAdd(Func<Account, bool> match, Func<Account> create)
    {
        lock (_lock)
        {
            var account = _accounts.FirstOrDefault(match);
            if (account is null)
            {
                account = create();
                _accounts.Add(account);
            }

            return account;
        }
    }

    private static Account New(string? hardwareId, string? email) => new()
    {
        Id = "acct_" + RandomNumberGenerator.GetHexString(16, lowercase: true),
        Code = RandomNumberGenerator.GetString(CodeAlphabet, 20),
        ReferralCode = RandomNumberGenerator.GetString(ReferralAlphabet, 6),
        HardwareId = hardwareId,
        Email = email,
    };
}
