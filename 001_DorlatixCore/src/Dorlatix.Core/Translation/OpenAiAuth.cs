using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Dorlatix.Core.Reports;

namespace Dorlatix.Core.Translation;

#region Data models
/// <summary>
/// Result of validating an API key against OpenAI. <see cref="OpenAiKeyStatus.Unknown">Unknown</see>
/// means the check couldn't tell, so a flaky network connection doesn't read as an invalid key.
/// </summary>
public sealed record OpenAiKeyVerdict(OpenAiKeyStatus Status, string Detail);
#endregion

#region OpenAiAuth Type
/// <summary>
/// Checks an API key with <c>GET /v1/models</c>: free, and tells apart
/// "invalid" (401/403 — a definitive answer) from "can't tell" (network
/// down, timeout, any other status).
/// </summary>
public static class OpenAiAuth
{
    /// <summary>
    /// Lowest count of characters that a key needs to qualify as a key.
    /// </summary>
    private const int MinimumKeyLength = 20;

    /// <summary>
    /// Check if a key has the expected prefix and length. No deeper verification happens.
    /// </summary>
    /// <param name="key">API Key</param>
    /// <returns>Flag indicating that the key looks adequate.</returns>
    public static bool LooksLikeKey(string key)
    {
        // A null key counts as empty, so this returns false instead of throwing; surrounding
        // whitespace is ignored for both the prefix and the length check.
        var trimmed = key?.Trim() ?? string.Empty;
        return trimmed.StartsWith("sk-", StringComparison.Ordinal)
               && trimmed.Length >= MinimumKeyLength;
    }

    /// <summary>
    /// Check a key against the live API.
    /// </summary>
    /// <param name="apiKey">API key.</param>
    /// <param name="cancellationToken">Stop processing if the user gave up on the wait.</param>
    /// <returns>Specific verdict based on results.</returns>
    public static async Task<OpenAiKeyVerdict> CheckAsync(string apiKey, CancellationToken cancellationToken = default)
    {
        // One `limit` keeps the answer payload small.
        using HttpRequestMessage request = new(HttpMethod.Get, "https://api.openai.com/v1/models?limit=1");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        try
        {
            using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken)
                .ConfigureAwait(false);

            // The body is read for every status, though Classify only parses it for 401 and 403.
            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return Classify(response.StatusCode, body);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            // Timeout, DNS, TLS, connection refused — "can't tell", not "invalid".
        {
            // TaskCanceledException also covers the 10 second client timeout and a cancelled
            // cancellationToken, so even a caller's cancel returns Unknown here rather than
            // throwing.
            return new(OpenAiKeyStatus.Unknown, exception.Message);
        }
    }

    /// <summary>
    /// Interprets a response as a pure function: transport is
    /// <see cref="CheckAsync"/>'s concern, interpretation is this one's. Only 401/403
    /// are definitive — any other status (429 included: a valid key that's rate-limited
    /// or out of credit is still <em>a</em> valid key) reads as Unknown rather than
    /// flashing an invalid-key error the user can't fix.
    /// </summary>
    public static OpenAiKeyVerdict Classify(HttpStatusCode status, string body)
    {
        int code = (int)status;
        if (code is >= 200 and < 300)
        {
            return new(OpenAiKeyStatus.Valid, string.Empty);
        }

        // Runs after the 2xx check, so every other status that isn't 401 or 403, such as 429 or
        // 5xx, lands here.
        if (status is not (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden))
        {
            return new(OpenAiKeyStatus.Unknown, $"HTTP {code}");
        }

        string reason = $"HTTP {code}";
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            // Every shape check must hold, as in {"error":{"message":"..."}} with a non-empty
            // string; any other shape keeps the bare "HTTP 401"-style reason.
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out JsonElement error)
                && error.ValueKind == JsonValueKind.Object
                && error.TryGetProperty("message", out JsonElement message)
                && message.ValueKind == JsonValueKind.String
                && message.GetString() is { Length: > 0 } text)
            {
                // Masked, because this detail may surface verbatim.
                reason = Secrets.Mask(text);
            }
        }
        catch (JsonException)
            // A non-JSON error body leaves the bare status code as the message.
        {
        }

        // Only 401 and 403 reach here.
        return new(OpenAiKeyStatus.Rejected, reason);
    }

    /// <summary>
    /// Shared client for key checks, with a 10 second timeout.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
}
#endregion
