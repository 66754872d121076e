/*
 * Picks the API origin from the DORLATIX_API environment variable, then the assembly's DorlatixApi
 * metadata, then Production, and derives related addresses from that origin. Host, WebSocketOrigin
 * and Public each transform one origin string, and PricingUri and TranslateUri compose them into
 * full URIs. Current keeps no cached value and re-reads the environment and assembly metadata on
 * each access.
 */
using System.Linq;
using System.Reflection;

namespace Dorlatix.Core.Api;

public static class ApiOrigin
{
    // Production is the default when neither the environment nor the build supplies an origin.
    public const string Production = "https://api.service.example";
    public const string Development = "https://api-dev.service.example";

    public static string Current => Resolve(
        System.Environment.GetEnvironmentVariable("DORLATIX_API"),
        BuildTime);

    public static string? BuildTime => typeof(ApiOrigin).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(attribute => attribute.Key == "DorlatixApi")
        ?.Value;

    public static string Resolve(string? environment, string? buildTime) =>
        Clean(environment) ?? Clean(buildTime) ?? Production;

    public static bool IsProduction(string origin)
    {
        System.ArgumentNullException.ThrowIfNull(origin);
        return origin.TrimEnd('/') == Production;
    }

    public static string Host(string origin)
    {
        System.ArgumentNullException.ThrowIfNull(origin);
        var raw = origin.TrimEnd('/');
        // Input that does not parse as an absolute URI comes back trimmed rather than throwing.
        return System.Uri.TryCreate(raw, System.UriKind.Absolute, out var uri) ? uri.Host : raw;
    }

    public static string WebSocketOrigin(string origin)
    {
        System.ArgumentNullException.ThrowIfNull(origin);
        if (origin.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
        {
            return "wss://" + origin["https://".Length..];
        }

        if (origin.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase))
        {
            return "ws://" + origin["http://".Length..];
        }

        return origin;
    }

    public static string Public(string origin)
    {
        if (!System.Uri.TryCreate(origin, System.UriKind.Absolute, out var uri))
        {
            return Production;
        }

        // Loopback origins map to Development and unparsable ones to Production, so links built
        // from them never point at a local address.
        return uri.IsLoopback ? Development : origin;
    }

    public static System.Uri PricingUri(string origin, string? product = null)
    {
        System.ArgumentNullException.ThrowIfNull(origin);
        var url = Public(origin.TrimEnd('/')) + "/pricing";
        // The product parameter is added only for names listed in DorlatixApi.Products; any other
        // value yields the bare pricing URL.
        return new(product is not null && DorlatixApi.Products.Contains(product)
            ? url + "?product=" + System.Uri.EscapeDataString(product)
            : url);
    }

    public static System.Uri TranslateUri(string origin, Dorlatix.Core.Translation.TranslationOptions options, string token)
    {
        System.ArgumentNullException.ThrowIfNull(options);

        System.ArgumentException.ThrowIfNullOrEmpty(token);
        var transcribe = options.TranscribeInput ? "1" : "0";
        var query =
            $"to={System.Uri.EscapeDataString(options.TargetLanguage)}&transcribe={transcribe}";
        if (options.NoiseReduction is { } noise)
        {
            query += $"&noise={System.Uri.EscapeDataString(noise)}";
        }

        // The escaped token travels in the query string, and an https origin becomes a wss URI
        // here.
        return new(
            $"{WebSocketOrigin(origin)}/v1/translate?{query}&token={System.Uri.EscapeDataString(token)}");
    }

    private static string? Clean(string? raw)
    {
        var value = raw?.Trim().TrimEnd('/');
        return string.IsNullOrEmpty(value) ? null : value;
    }
}
