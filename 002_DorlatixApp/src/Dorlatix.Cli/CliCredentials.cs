using System.Net.Http;
using Dorlatix.Core;
using Dorlatix.Core.Api;
using Dorlatix.Core.Translation;

namespace Dorlatix.Cli;

/// <summary>
/// Resolves a <see cref="TranslationCredential"/> for the CLI from two routes: the
/// account token and an OpenAI key. A CLI has no consent sheet and no consent memory.
/// An OpenAI key that is present therefore counts as consent given at that moment, and
/// the outcome is reported rather than remembered.
///
/// The choice of route is made by <see cref="TranslationCredential.Resolve"/>.
/// </summary>
internal static class CliCredentials
{
    /// <summary>
    /// Resolves the route for this process. The account is read only when both routes
    /// have a credential. A failed read leaves the account unknown, and the key is then
    /// not used without an account check.
    ///
    /// <paramref name="tokenArgument"/> and <paramref name="keyArgument"/> are the CLI's
    /// session overrides. They take precedence over the environment and the credential
    /// store, and they are never persisted.
    /// </summary>
    public static async Task<CredentialDecision> ResolveAsync(
        string? tokenArgument, string? keyArgument, CancellationToken cancellationToken)
    {
        var origin = ApiOrigin.Current;
        var token = First(tokenArgument, "DORLATIX_TOKEN", CredentialStore.DorlatixTokenItem(origin));
        var key = First(keyArgument, "OPENAI_API_KEY", "OpenAI API key");
        AccountSnapshot? account = null;
        if (token is not null && key is not null)
        {
            try
            {
                using var http = new HttpClient();
                account = await new DorlatixApi(http, origin).GetAccountAsync(token, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (
                error is DorlatixApiException or HttpRequestException
                || error is TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                Log.Warn($"could not read the account ({error.Message}); the OpenAI key needs an account check to be used");
            }
        }
        return Decide(token, key, account, keyArgument is not null);
    }

    internal static CredentialDecision Decide(
        string? token, string? key, AccountSnapshot? account, bool keyRequested) =>
        TranslationCredential.Resolve(token, key, account, account?.Byok == true, keyRequested);

    /// <summary>
    /// Runs <see cref="ResolveAsync"/> and acts on its outcome. It returns the credential,
    /// or returns null after printing <c>error: &lt;refusal&gt;</c> (or the signed-out
    /// refusal for a rejected token).
    /// </summary>
    public static async Task<TranslationCredential?> ResolveOrReportAsync(
        string? tokenArgument, string? keyArgument, CancellationToken cancellationToken)
    {
        CredentialDecision decision;
        try
        {
            decision = await CliCredentials.ResolveAsync(
                tokenArgument, keyArgument, cancellationToken).ConfigureAwait(false);
        }
        catch (SignedOutException)
        {
            await Console.Error.WriteLineAsync("error: the Dorlatix API rejected the token (401)").ConfigureAwait(false);
            return null;
        }
        if (decision.Credential is null)
        {
            await Console.Error.WriteLineAsync($"error: {decision.Refusal}").ConfigureAwait(false);
        }
        return decision.Credential;
    }

    /// <summary>
    /// Returns the first present source in route order: the per-process override, then
    /// the environment variable, then the item store. A blank source is skipped as if it
    /// were absent, and the value is trimmed before it is used.
    /// </summary>
    private static string? First(string? argument, string variable, string item) =>
        NonBlank(argument) ?? NonBlank(Environment.GetEnvironmentVariable(variable)) ?? NonBlank(CredentialStore.Read(item));

    private static string? NonBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
