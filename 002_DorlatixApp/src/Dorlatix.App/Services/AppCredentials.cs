using Dorlatix.Core.Api;
using Dorlatix.Core.Translation;

namespace Dorlatix.App.Services;

/// <summary>
/// The credentials this app uses, gathered in one place.
/// </summary>
/// <remarks>
/// <para>
/// <b>Both values fall back to environment variables.</b> Somebody running this
/// locally to test needs a way in that doesn't depend on being signed in:
/// <c>DORLATIX_TOKEN</c> and <c>OPENAI_API_KEY</c>. Empty strings are skipped.
/// </para>
/// <para>
/// The values are in memory for the lifetime of the process, which is the limit of
/// what they're protecting against anyone who can run code as the user.
/// </para>
/// </remarks>
public sealed record AppCredentials(string? Token, string? OpenAiKey)
{
    /// <summary>The token setup / tray sign-in stores under <c>CredentialStore.DorlatixTokenItem(origin)</c>; env applies only when that item is absent.</summary>
    public static AppCredentials Load(string origin)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(origin);
        var stored = CredentialStore.Read(CredentialStore.DorlatixTokenItem(origin));
        return new AppCredentials(
            First(stored, Environment.GetEnvironmentVariable("DORLATIX_TOKEN")),
            First(CredentialStore.Read("OpenAI API key"), Environment.GetEnvironmentVariable("OPENAI_API_KEY")))
        { TokenStored = !string.IsNullOrWhiteSpace(stored) };
    }

    /// <summary>True when a token is present, stored or from the environment.</summary>
    public bool HasToken => !string.IsNullOrWhiteSpace(Token);

    /// <summary>True when the origin-scoped store holds a token (not env-only).</summary>
    public bool TokenStored { get; init; }

    /// <summary>
    /// The outbound credential: your key when you own it and have said to use it,
    /// otherwise the account's.
    /// </summary>
    /// <remarks>
    /// The decision lives in <c>Dorlatix.Core.Translation.TranslationCredential</c>.
    /// </remarks>
    public CredentialDecision Resolve(AccountSnapshot? account, bool useKey) =>
        TranslationCredential.Resolve(Token, OpenAiKey, account, useKey);

    /// <summary>
    /// This reports presence only, so the token and the key text never appear where the record is
    /// formatted.
    /// </summary>
    public override string ToString() => $"AppCredentials(token: {HasToken}, key: {OpenAiKey is not null})";

    /// <summary>
    /// The stored value wins. A value that is only whitespace counts as absent, and whatever is
    /// returned is trimmed. A stored "  " with an env " abc " gives "abc".
    /// </summary>
    private static string? First(string? stored, string? env) =>
        string.IsNullOrWhiteSpace(stored) ? (string.IsNullOrWhiteSpace(env) ? null : env.Trim()) : stored.Trim();
}
