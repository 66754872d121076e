using System.Text.RegularExpressions;

namespace Dorlatix.Core.Reports;

/// <summary>The log as a report takes it: lines in the form <see cref="Log"/> writes them.</summary>
public static partial class LogSnapshot
{
    /// <summary>The start of a line that begins with a log timestamp (<c>HH:mm:ss.fff </c>).</summary>
    [GeneratedRegex(@"^[0-9]{2}:[0-9]{2}:[0-9]{2}\.[0-9]{3} ", RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    public static partial Regex TimestampedLine();
}
