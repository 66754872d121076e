using Dorlatix.Core.Api;
namespace Dorlatix.Core.Translation;

/// <summary>How a translation session authenticates to Dorlatix.</summary>
/// <remarks>
/// Either a Dorlatix access token or an OpenAI API key. Two different values; an OpenAI key is never a valid Dorlatix token and vice versa.
/// </remarks>
public abstract record TranslationCredential
{
    /// <summary>
    /// The private constructor means only the records nested here can derive, so a credential is
    /// always one of these two kinds.
    /// </summary>
    private TranslationCredential()
    {
    }

    /// <summary>Credentials are equal only when of the same kind; each kind adds its own value to the comparison.</summary>
    public virtual bool Equals(TranslationCredential? other) =>
        ReferenceEquals(this, other) || (other is not null && EqualityContract == other.EqualityContract);

    /// <summary>Picks a credential from what is on hand. Supplying both is a request to choose.</summary>
    /// <param name="token">A Dorlatix access token, if one is on hand.</param>
    /// <param name="openAiKey">An OpenAI API key, if one is on hand.</param>
    /// <param name="account">
    /// The account's record, when one has been fetched; it decides whether the account may use its own key.
    /// <see langword="null"/> when there is none, in which case the key is not used.
    /// </param>
    /// <param name="useKey">The app's toggle for using the account's own key.</param>
    /// <param name="keyRequested">The client named an OpenAI key outright.</param>
    public static CredentialDecision Resolve(string? token, string? openAiKey, AccountSnapshot? account, bool useKey, bool keyRequested = false)
    {
        // Blank or whitespace-only input counts as absent, so an empty variable ends in a refusal
        // rather than reaching a constructor that throws.
        token = string.IsNullOrWhiteSpace(token) ? null : token;
        openAiKey = string.IsNullOrWhiteSpace(openAiKey) ? null : openAiKey;
        // A missing account record never counts as subscribed, so the key is never used without
        // one.
        var subscribed = account is not null && (account.ByokAllowed || account.Byok);

        // The key is used only for an account that may bring its own key, signed in with a token, when the toggle or the client asks for it.
        if (openAiKey is not null && token is not null && subscribed && (useKey || keyRequested))
        {
            return CredentialDecision.Use(new OpenAiKey(openAiKey));
        }

        // A key is refused only when the client named it outright or no token exists. A key
        // offered with a token, but unused by the branch above, is dropped and the token is used.
        if (openAiKey is not null && (keyRequested || token is null))
        {
            return CredentialDecision.Refuse(token is null
                ? "An OpenAI key alone cannot start a session. Your own key works with a Dorlatix subscription or license: sign in with the Dorlatix app (or pass --token), or translate on Dorlatix minutes."
                : "This Dorlatix account cannot use its own OpenAI key. Subscribers can use their own key instead: choose a plan in the Dorlatix app, or leave out --api-key to translate on Dorlatix minutes.");
        }

        // A token that starts with "sk-" makes the DorlatixToken constructor throw here instead of
        // returning a refusal.
        return token is null
            ? CredentialDecision.Refuse("No credential: pass --token, set DORLATIX_TOKEN, or start a trial or sign in with the Dorlatix app.")
            : CredentialDecision.Use(new DorlatixToken(token));
    }

    /// <summary>OpenAI secret keys are <c>sk-</c>-prefixed; Dorlatix access tokens are not. Used to keep the two from being mixed up.</summary>
    internal static bool LooksLikeOpenAiKey(string value) =>
        value.TrimStart().StartsWith("sk-", StringComparison.Ordinal);

    /// <summary>A Dorlatix access token is a JSON Web Token: three dot-separated sections, the first opening <c>eyJ</c>.</summary>
    internal static bool LooksLikeJwt(string value)
    {
        var trimmed = value.Trim();
        // Exactly two dots are required: "eyJa.b.c" matches, while "eyJa.b" or "eyJa.b.c.d" do
        // not.
        return trimmed.StartsWith("eyJ", StringComparison.Ordinal) && trimmed.Count(c => c == '.') == 2;
    }

    /// <summary>A Dorlatix access token.</summary>
    public sealed record DorlatixToken : TranslationCredential
    {
        /// <summary>Wraps an access token, trimmed; an OpenAI key is refused here, since one admits to no Dorlatix session.</summary>
        /// <exception cref="ArgumentException"><paramref name="jwt"/> is empty, or is an OpenAI key.</exception>
        public DorlatixToken(string jwt)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(jwt);
            // The prefix check trims leading whitespace itself, so padding cannot slip a key past
            // it.
            if (LooksLikeOpenAiKey(jwt))
            {
                throw new ArgumentException("An OpenAI key is not a Dorlatix access token.", nameof(jwt));
            }
            Jwt = jwt.Trim();
        }

        public string Jwt { get; }

        /// <summary>The token itself, redacted from logs.</summary>
        public override string ToString() => "DorlatixToken(…)";
    }

    /// <summary>An OpenAI API key, used directly against the realtime endpoint.</summary>
    public sealed record OpenAiKey : TranslationCredential
    {
        /// <summary>Takes an OpenAI key, trimmed; a Dorlatix token is refused, since one opens no realtime session directly.</summary>
        public OpenAiKey(string key)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(key);
            // LooksLikeJwt trims first, so a padded token is still refused.
            if (LooksLikeJwt(key))
            {
                throw new ArgumentException("A Dorlatix access token is not an OpenAI key.", nameof(key));
            }
            Key = key.Trim();
        }

        public string Key { get; }

        /// <summary>The key itself, redacted from logs.</summary>
        public override string ToString() => "OpenAiKey(…)";
    }
}

/// <summary>The outcome of choosing a credential: the one to use, or the reason there is none.</summary>
/// <param name="Credential">The credential to open a session with; <see langword="null"/> when <see cref="Refusal"/> is set.</param>
/// <param name="Refusal">Why no session can start, shown to the user.</param>
public sealed record CredentialDecision(TranslationCredential? Credential, string? Refusal)
{
    /// <summary>Whether this decision starts a session or stops on the reason.</summary>
    public bool IsRefused => Credential is null;

    /// <summary>
    /// IsRefused is derived from a null credential, so this must never be given null.
    /// </summary>
    internal static CredentialDecision Use(TranslationCredential credential) => new(credential, null);

    internal static CredentialDecision Refuse(string reason) => new(null, reason);
}
