using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dorlatix.Core;
using Dorlatix.Core.Api;

namespace Dorlatix.App.Services;

/// <summary>
/// The account snapshot, cached — so the app knows it's a subscriber straight away
/// instead of waiting to find out.
/// </summary>
/// <remarks>
/// Encrypted to the user. There's no secret in here, but <see cref="ByokUntil"/>
/// decides which credential goes up on the wire; a file anyone could write would
/// let them choose.
/// </remarks>
public sealed class AccountCache
{
    /// <summary>
    /// Each origin gets its own pair of file names: a production origin uses "account.dat" and
    /// "byok.dat", and a host of "localhost" uses "account.localhost.dat". An empty origin passes
    /// this check and goes to Suffix.
    /// </summary>
    public AccountCache(string directory, string origin, TimeProvider time)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentNullException.ThrowIfNull(origin);
        _time = time ?? throw new ArgumentNullException(nameof(time));
        // One pair of files per origin, so production and a local server don't share one.
        var suffix = Suffix(origin);
        _accountPath = Path.Combine(directory, "account" + suffix + ".dat");
        _byokPath = Path.Combine(directory, "byok" + suffix + ".dat");
    }

    /// <summary>Until when a cached key is trusted, or null when none is recorded.</summary>
    public DateTimeOffset? ByokUntil => ReadText(_byokPath) is { } text
        && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds)
        ? DateTimeOffset.FromUnixTimeSeconds(seconds)
        : null;

    /// <summary>The cached snapshot, or null when there is none or it can't be read.</summary>
    /// <remarks>
    /// Once the key's recorded expiry has passed, the snapshot no longer claims a key,
    /// and without a subscription it no longer permits one either.
    /// </remarks>
    public AccountSnapshot? Load()
    {
        var json = ReadText(_accountPath);
        if (json is null)
        {
            return null;
        }
        AccountSnapshot? stored;
        try
        {
            // This yields null for a JSON "null" body, and that case is returned below as "nothing
            // cached".
            stored = JsonSerializer.Deserialize(json, AccountSnapshot.JsonTypeInfo);
        }
        catch (JsonException)
        {
            return null;
        }
        // A missing, unreadable or unparseable expiry file counts as stale, and so does an expiry
        // equal to the current time.
        var fresh = ByokUntil is { } until && until > _time.GetUtcNow();
        // A stale snapshot is rewritten only when it claims a key, or when it is unsubscribed and
        // holds a permission of true. Every other snapshot is returned as stored.
        if (stored is null || fresh || (!stored.Byok && (stored.Subscription || stored.ByokAllowedRaw != true)))
        {
            return stored;
        }
        return stored with
        {
            Byok = false,
            // Keep `byokAllowed` needing to be *proven*: once someone subscribes
            // we must not re-permit through a cached false while waiting for
            // `api.account` to restate it.
            ByokAllowedRaw = stored.Subscription ? stored.ByokAllowedRaw : false,
        };
    }

    /// <summary>How long to trust a cached key with no server statement about its life.</summary>
    /// <remarks>
    /// A week. It only ever runs from the moment of saving, and it only applies when
    /// the server said nothing at all — a key it answers for expires when the server says.
    /// </remarks>
    public static readonly TimeSpan ByokGrace = TimeSpan.FromDays(7);

    public void Save(AccountSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        WriteText(_accountPath, JsonSerializer.Serialize(snapshot, AccountSnapshot.JsonTypeInfo));
        if (snapshot.Byok)
        {
            // The server judged this snapshot after serving it, so its own expiry
            // is what should decide — and when it gave none, the grace is measured
            // from now, not from any expiry this cache is holding already.
            var until = snapshot.ByokExpires is > 0 and var t
                ? DateTimeOffset.FromUnixTimeSeconds(t)
                : _time.GetUtcNow() + ByokGrace;
            WriteText(_byokPath, until.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
        }
        else
        {
            // Removing the expiry here stops an older, still-future expiry from keeping a
            // non-subscriber's cached permission alive after a save without a key.
            Delete(_byokPath);
        }
    }

    /// <summary>Forgets both the snapshot and the key's expiry.</summary>
    public void Clear()
    {
        Delete(_accountPath);
        Delete(_byokPath);
    }

    private static string Suffix(string origin)
    {
        if (ApiOrigin.IsProduction(origin))
        {
            return string.Empty;
        }
        // Readable in Explorer, safe for any filesystem.
        var host = new string(ApiOrigin.Host(origin).Where(char.IsAsciiLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return "." + (host.Length > 0 ? host : "custom");
    }

    private static void Delete(string path)
    {
        try
        {
            // A missing file is not an error here, so Clear on an empty cache is quiet.
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"could not remove {Path.GetFileName(path)}: {e.Message}");
        }
    }

    /// <summary>Ciphertext, not text — see the type's remarks.</summary>
    private static string? ReadText(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            // Only the same Windows user, using the same entropy, can unprotect this. Off Windows
            // it throws PlatformNotSupportedException, which reads as empty.
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or PlatformNotSupportedException)
        {
            // A truncated or foreign file reads as "nothing cached" — the same as
            // first launch, which is always safe.
            Log.Warn($"cache {Path.GetFileName(path)} unreadable: {e.Message}");
            return null;
        }
    }

    private static void WriteText(string path, string text)
    {
        byte[] sealed_;
        try
        {
            sealed_ = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.CurrentUser);
        }
        catch (Exception e) when (e is CryptographicException or PlatformNotSupportedException)
        {
            Log.Warn($"could not write {Path.GetFileName(path)}: {e.Message}");
            return;
        }
        AtomicFile.TryWrite(path, sealed_, "write " + Path.GetFileName(path));
    }

    /// <summary>
    /// If this value changes, every existing cache file becomes unreadable, and each one then loads
    /// as "nothing cached".
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("com.welvovel.dorlatix");

    private readonly string _accountPath;
    private readonly string _byokPath;
    private readonly TimeProvider _time;
}
