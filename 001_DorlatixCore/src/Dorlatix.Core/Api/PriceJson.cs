/*
 * Reads and writes three price shapes as JSON through custom converters. Each Read buffers the
 * value into a JsonDocument and checks its fields with the PriceJson helpers. A malformed price
 * then becomes null instead of an exception. Each Write emits the same property names its Read
 * expects, so a written price reads back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dorlatix.Core.Api;

/// <summary>Shared converter behavior for Dorlatix price objects.</summary>
internal static class PriceJson
{
    /// <summary>
    /// Floored values must stay below this bound. It keeps them well inside the long range and
    /// below 2^53, where doubles still hold whole numbers exactly.
    /// </summary>
    private const double AmountCeiling = 1e15;

    internal static string? Currency(JsonElement price)
    {
        if (price.ValueKind != JsonValueKind.Object
            || !price.TryGetProperty("currency", out JsonElement raw)
            || raw.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        // A string-kind element never yields a null string. Trimming and uppercasing turn " usd "
        // into "USD". The result must then be exactly three ASCII capitals, so "US$" or "EURO"
        // gives null.
        string code = raw.GetString()!.Trim().ToUpperInvariant();
        return code.Length != 3 || !code.All(char.IsAsciiLetterUpper) ? null : code;
    }

    /// <summary>
    /// Absent, non-numeric or out-of-range amounts give null. 12.7 floors to 12, while 0.9 floors
    /// to 0 and is refused for being below 1. This calls TryGetProperty without checking the
    /// element kind, so callers must confirm the price is an object first.
    /// </summary>
    internal static long? Amount(JsonElement price, string name)
    {
        return price.TryGetProperty(name, out JsonElement raw) && TryFloor(raw, out double value)
            && value >= 1 && value < AmountCeiling
            ? (long)value : null;
    }

    internal static bool IsTrue(JsonElement price, string name)
        => price.TryGetProperty(name, out JsonElement raw) && raw.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Returns true with a null value when the property is absent or null. Returns false only for a
    /// present non-number or a magnitude of at least the ceiling. Negatives are allowed here, and
    /// -3.5 floors to -4.
    /// </summary>
    internal static bool TryWhole(JsonElement parent, string name, out long? value)
    {
        value = null;
        if (!parent.TryGetProperty(name, out JsonElement raw)
            || raw.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (!TryFloor(raw, out double number) || Math.Abs(number) >= AmountCeiling)
        {
            return false;
        }

        value = (long)number;
        return true;
    }

    /// <summary>
    /// Absent or null counts as success with a null value. A present non-string, such as a number,
    /// fails.
    /// </summary>
    internal static bool TryText(JsonElement parent, string name, out string? value)
    {
        value = null;
        if (!parent.TryGetProperty(name, out JsonElement raw)
            || raw.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        value = raw.ValueKind == JsonValueKind.String ? raw.GetString() : null;
        return value is not null;
    }

    private static bool TryFloor(JsonElement raw, out double value)
    {
        if (raw.ValueKind == JsonValueKind.Number && raw.TryGetDouble(out double number))
        {
            value = Math.Floor(number);
            return true;
        }

        value = 0;
        return false;
    }
}

/// <summary>JSON converter for local prices; an invalid price reads as null.</summary>
internal sealed class LocalPricesConverter : JsonConverter<LocalPrices?>
{
    public override LocalPrices? Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using JsonDocument document = JsonDocument.ParseValue(ref reader);
        JsonElement price = document.RootElement;
        string? currency = PriceJson.Currency(price);
        // Currency is checked first because it is the only test of the object kind. The
        // short-circuit keeps Amount from being called on a non-object.
        if (currency is not null
            && PriceJson.Amount(price, "monthly") is { } monthly
            && PriceJson.Amount(price, "annual") is { } annual
            && PriceJson.Amount(price, "topup") is { } top_up)
        {
            // Exact is true only for a literal JSON true. A missing flag, "true" or 1 all read as
            // false.
            return new(currency, monthly, annual, top_up,
                PriceJson.IsTrue(price, "exact"));
        }

        return null;
    }

    public override void Write(
        Utf8JsonWriter writer, LocalPrices? value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("currency", value!.Currency);
        writer.WriteNumber("monthly", value.Monthly);
        writer.WriteNumber("annual", value.Annual);
        writer.WriteNumber("topup", value.TopUp);
        writer.WriteBoolean("exact", value.Exact);
        writer.WriteEndObject();
    }
}

internal sealed class SubscriptionPriceConverter : JsonConverter<SubscriptionPrice?>
{
    public override SubscriptionPrice? Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using JsonDocument document = JsonDocument.ParseValue(ref reader);
        JsonElement price = document.RootElement;
        return PriceJson.Currency(price) is { } currency
            && PriceJson.Amount(price, "amount") is { } amount
            ? new(currency, amount)
            : null;
    }

    public override void Write(
        Utf8JsonWriter writer, SubscriptionPrice? value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("currency", value!.Currency);
        writer.WriteNumber("amount", value.Amount);
        writer.WriteEndObject();
    }
}

internal sealed class PixPricesConverter : JsonConverter<PixPrices?>
{
    public override PixPrices? Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using JsonDocument document = JsonDocument.ParseValue(ref reader);
        JsonElement price = document.RootElement;
        // The object check must come before the TryWhole calls. After it, missing or null monthly
        // and annual figures become 0. A missing top-up stays null, and a missing currency becomes
        // an empty string.
        return price.ValueKind == JsonValueKind.Object
            && PriceJson.TryWhole(price, "monthly_cents", out long? monthly)
            && PriceJson.TryWhole(price, "annual_cents", out long? annual)
            && PriceJson.TryWhole(price, "topup_cents", out long? top_up)
            && PriceJson.TryText(price, "currency", out string? currency)
            ? new(monthly.GetValueOrDefault(), annual.GetValueOrDefault(), top_up, currency ?? string.Empty)
            : null;
    }

    public override void Write(
        Utf8JsonWriter writer, PixPrices? value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteNumber("monthly_cents", value!.MonthlyCents);
        writer.WriteNumber("annual_cents", value.AnnualCents);
        // A missing top-up is written as an explicit null, which TryWhole reads back as null.
        if (value.TopUpCents is { } top_up) writer.WriteNumber("topup_cents", top_up);
        else writer.WriteNull("topup_cents");
        writer.WriteString("currency", value.Currency);
        writer.WriteEndObject();
    }
}
