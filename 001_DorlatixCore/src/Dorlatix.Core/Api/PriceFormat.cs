using System.Globalization;

namespace Dorlatix.Core.Api;

/// <summary>
/// Renders an amount given as a whole number in minor units (<c>$8.50</c> being 850) with the
/// display symbol of its <c>currency</c>, its digit grouping and decimal point.
/// </summary>
public static class PriceFormat
{
    // One no-break space between the symbol and the figure, a word joiner inside a symbol
    // that must never break from it.
    private const string NoBreakSpace = "\u00A0";
    private const string WordJoiner = "\u2060";

    /// <summary>
    /// Group separator first, then decimal point: 123450 reads 1,234.50 in English and 1.234,50 in
    /// Continental.
    /// </summary>
    private static readonly NumberFormatInfo English = Numbers(",", ".");
    private static readonly NumberFormatInfo Continental = Numbers(".", ",");

    /// <summary>
    /// An ISO 4217 code's display symbol and digit format. Anything outside the table falls
    /// back to its bare code and the English digit format.
    /// </summary>
    private static readonly Dictionary<string,
        (string symbol, NumberFormatInfo format)> Markets = new(StringComparer.Ordinal)
    {
        ["USD"] = ("$", English),
        ["EUR"] = ("€", English),
        ["GBP"] = ("£", English),
        ["MXN"] = ($"MX{WordJoiner}$", English),
        ["IDR"] = ("Rp" + NoBreakSpace, Continental),
        ["BRL"] = ($"R{WordJoiner}$" + NoBreakSpace, Continental),
    };

    /// <summary>Currencies whose minor unit is the whole unit.</summary>
    private static readonly HashSet<string> ZeroDecimal = new(StringComparer.Ordinal)
    {
        "BIF", "CLP", "DJF", "GNF", "JPY", "KMF", "KRW", "MGA", "PYG",
        "RWF", "UGX", "VND", "VUV", "XAF", "XOF", "XPF",
    };

    private static NumberFormatInfo Numbers(string group, string point) => new()
    {
        NumberGroupSeparator = group,
        NumberDecimalSeparator = point,
    };

    /// <summary>
    /// The figure behind a currency's symbol, decimals left off when they are zero
    /// (<c>$8</c>, <c>$8.50</c>), the minus ahead of the symbol for a negative one (<c>-$8</c>).
    /// </summary>
    public static string Format(long minor, string currency)
    {
        ArgumentNullException.ThrowIfNull(currency);
        // Upper-cased so that "usd" finds the ordinal-keyed tables.
        string code = currency.ToUpperInvariant();
        (string symbol, NumberFormatInfo format) = Markets.TryGetValue(code, out var market)
            ? market : (code + NoBreakSpace, English);
        // Widened to decimal first, since Math.Abs on long.MinValue throws OverflowException. The
        // sign is added back as text below.
        decimal whole = Math.Abs((decimal)minor);
        decimal figure;
        bool bare;
        if (ZeroDecimal.Contains(code))
        {
            figure = whole;
            bare = true;
        }
        else if (code == "IDR")
        {
            // whole rupiah, no decimals
            figure = decimal.Truncate(whole / 100m);
            bare = true;
        }
        else
        {
            figure = whole / 100m;
            // -850 % 100 is -50, so a negative amount keeps its cents too. 800 gives "$8".
            bare = minor % 100 == 0;
        }
        return (minor < 0 ? "-" : string.Empty)
            + symbol + figure.ToString(bare ? "N0" : "N2", format);
    }
}
