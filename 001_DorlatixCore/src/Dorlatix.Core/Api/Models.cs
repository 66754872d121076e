namespace Dorlatix.Core.Api;

using System.Text.Json.Serialization;

public static class CheckoutPayments
{
    /// <summary>
    /// Maps each payment to its wire token; any value outside the enum throws.
    /// </summary>
    public static string Token(this CheckoutPayment payment) => payment switch
    {
        CheckoutPayment.Card => "card",
        CheckoutPayment.Pix => "pix",
        _ => throw new System.ArgumentOutOfRangeException(nameof(payment), payment, null)
    };
}

/// <summary>
/// Account state after starting an existing priced plan.
/// </summary>
public abstract record PlanStartResult
{
    /// <summary>The plan change started.</summary>
    public sealed record Started(AccountSnapshot Account) : PlanStartResult;

    /// <summary>An explicit hosted approval step is required before the change can start.</summary>
    public sealed record NeedsApproval(System.Uri Url) : PlanStartResult;

    /// <summary>The backend returned a payment failure.</summary>
    public sealed record PaymentFailed(string Code) : PlanStartResult;
}

/// <summary>Result of opening a hosted checkout destination.</summary>
public abstract record CheckoutResult
{
    /// <summary>The checkout destination is ready to be opened.</summary>
    public sealed record Opened(System.Uri Url, bool SubscriptionTrial, long? SubscriptionTrialEndsAt, CheckoutPayment Payment = CheckoutPayment.Card) : CheckoutResult;

    /// <summary>A subscription trial is not available for the account.</summary>
    public sealed record SubscriptionTrialUnavailable(AccountSnapshot Account) : CheckoutResult;
}

/// <summary>Reads country values as trimmed upper-case codes; non-string or empty values become null.</summary>
internal sealed class CountryConverter : JsonConverter<string?>
{
    public override string? Read(ref System.Text.Json.Utf8JsonReader reader, System.Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        if (reader.TokenType != System.Text.Json.JsonTokenType.String)
        {
            // Parsing the value consumes the whole token, including nested objects or arrays, so
            // the reader ends on its last token as the converter contract requires; the document
            // is disposed straight away.
            using (System.Text.Json.JsonDocument.ParseValue(ref reader)) { }
            return null;
        }

        var raw = reader.GetString()!;
        var code = raw.Trim().ToUpperInvariant();
        // A whitespace-only string trims to empty and is treated like a missing country.
        if (code.Length <= 0)
        {
            return null;
        }

        return code;
    }

    /// <summary>
    /// Writes the stored value unchanged; null becomes JSON null.
    /// </summary>
    public override void Write(System.Text.Json.Utf8JsonWriter writer, string? value, System.Text.Json.JsonSerializerOptions options) =>
        writer.WriteStringValue(value);
}
