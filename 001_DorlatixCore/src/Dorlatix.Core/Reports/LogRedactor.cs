using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Dorlatix.Core.Api;
using Dorlatix.Core.Audio;

namespace Dorlatix.Core.Reports;

// Keeps a diagnostics report free of secrets while it still says what happened.
//
// Every replacement is built per match, so a masked value is never read as
// Regex.Replace substitution syntax.
//
// Order matters: secrets and URLs first, then folders, then recording names,
// then device names, then user and machine names, then the install token.
// Overlong lines are cut last, and the result is trimmed to the byte budget.
public static partial class LogRedactor
{
    // Lines longer than this are cut.
    public const int MaxLineChars = 2000;

    const RegexOptions Words = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    // Room left at the end of a cut line for the marker that says how much was cut.
    const int CutReserve = 32;

    // A cut never lands in the middle of a word when its start is found this close to it.
    const int WordReserve = 32;

    // An adapter name that is kept whatever the endpoint is called.
    const string DriverAdapter = "driver";

    // Where a folder name ends: a path separator or other punctuation, the end of
    // the text, or a space that is not followed by more of the same path component.
    const string FolderEnd =
        @"(?=[\\/:*?""<>|'\r\n,;)\]]|\z| (?![^\\/\s]*[\\/]))";

    public static Redacted Redact(string text, RedactionContext context, int maxBytes = 1024 * 1024)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);

        var count = 0;
        var result = MaskSecrets(text, ref count);
        result = MaskFolders(result, context, ref count);
        result = MaskRecordings(result, ref count);
        result = MaskDevices(result, context, ref count);
        result = MaskNames(result, context, ref count);
        result = MaskInstallToken(result, ref count);
        // Cuts run after all masking, so a line is measured with its masks in place rather than
        // the secrets they replaced.
        result = Secrets.Replace(LongLine(), result,
            match => Cut(match.Value),
            ref count);

        // The budget is applied last so it covers the text that is actually returned.
        result = KeepWithin(result, maxBytes);

        return new(result, count);
    }

    // Health lines are the report's evidence of which route the audio took, so
    // the names on them stay. The line of each match is looked up once and
    // remembered until a match lies past its end; matches arrive in order.
    static Func<Match, bool> OnHealthLine(string text)
    {
        // This state spans calls. The closure must see matches in ascending order on this exact
        // string, which is why each Replace pass builds its own.
        var lineEnd = -1;
        var health = false;
        return match =>
        {
            if (match.Index > lineEnd)
            {
                var start = lineEnd + 1;
                // The backward scan covers only match.Index - start characters, so it never
                // rereads text up to the previous line's end.
                var previous = match.Index > start
                    ? text.LastIndexOf('\n', match.Index - 1, match.Index - start)
                    : -1;
                var begin = previous < 0 ? start : previous + 1;
                var end = text.IndexOf('\n', match.Index);
                lineEnd = end < 0 ? text.Length : end;
                // HealthLine is anchored with \A, so it is tried only at the start of this line.
                health = HealthLine().IsMatch(text.AsSpan(begin));
            }

            return health;
        };
    }

    // Shortens an overlong line and says how many characters were dropped,
    // without splitting a surrogate pair.
    static string Cut(string line)
    {
        // Only LongLine matches reach here, so the line has at least 2001 characters and index
        // budget (1968) lies inside it. Example: a 2500-character line keeps 1968 characters and
        // ends "… [cut 532 chars]". Even a ten-digit count makes a marker of 24 characters, which
        // fits the 32 reserved.
        const int budget = MaxLineChars - CutReserve;
        var keep = budget;

        // A word that would otherwise be cut in half is dropped whole, so no
        // fragment of a secret is left behind.
        if (IsWordChar(line[keep]))
        {
            var start = keep;
            while (start > keep - WordReserve && IsWordChar(line[start - 1])) start--;

            // When the loop stopped at the reserve limit, the preceding character is still part of
            // the word, so keep stays where it is. A word that starts more than 32 characters back
            // is therefore cut.
            if (!IsWordChar(line[start - 1])) keep = start;
        }

        // A low surrogate at keep would be left alone, so stepping back drops the whole pair.
        if (char.IsHighSurrogate(line[keep - 1])) keep--;

        return string.Create(CultureInfo.InvariantCulture,
            $"{line.AsSpan(0, keep)}… [cut {line.Length - keep} chars]");
    }

    static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    // Drops the oldest whole lines until the text fits the byte budget, then
    // starts at the next timestamped line.
    static string KeepWithin(string text, int maxBytes)
    {
        // The budget is counted in UTF-8 bytes, not chars, so a line of 100 Cyrillic letters
        // counts 200.
        var over = Encoding.UTF8.GetByteCount(text) - maxBytes;
        var start = 0;

        while (over > 0)
        {
            var end = text.IndexOf('\n', start);
            // A last line with no newline is never kept in part, so an oversized remainder gives
            // an empty text.
            if (end < 0) return ""; // no whole line left to keep

            over -= Encoding.UTF8.GetByteCount(text.AsSpan(start, end + 1 - start));
            start = end + 1;
        }

        if (start == 0) return text; // within the budget: nothing dropped

        // The kept text begins at a timestamped line. Lines before the first one are dropped too,
        // and without one the result is empty.
        var stamp = LogSnapshot.TimestampedLine().Match(text, start);
        return stamp.Success ? text[stamp.Index..] : "";
    }

    [GeneratedRegex(
        @"\A[0-9:.]{12} INFO  \[[^\]\r\n]{1,64}\] (?:health [0-9]+s: |no translated speech for |translated speech resumed after |stopped with no translated speech for |stopped: sent )",
        RegexOptions.CultureInvariant)]
    private static partial Regex HealthLine();

    /// <summary>
    /// 2001 is MaxLineChars + 1. The two change together, or Cut may index past the end of a
    /// shorter line.
    /// </summary>
    [GeneratedRegex(@"^[^\r\n]{2001,}", RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex LongLine();

    // Endpoint ids are removed outright; device names get a salted hash so lines
    // about the same device still read as the same device.
    static string MaskDevices(string text, RedactionContext context, ref int count)
    {
        // Ids are stripped before names are collected, so a query that quoted an id is seen as
        // "<endpoint id>", which OwnMask keeps.
        var stripped = Secrets.Replace(EndpointId(), text, _ => "<endpoint id>", ref count);

        // The same name in another case is the same device.
        var masks = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // Names from the context are added before the ones found in the text, so their spelling
        // becomes the key.
        foreach (var name in context.DeviceNames) AddDevice(masks, name, context.Salt);
        FindDevices(stripped, masks, context.Salt);

        // Nothing to mask.
        if (masks.Values.All(mask => mask is null)) return stripped;

        // Alternation takes the first name that matches, so "Speakers (USB Audio)" must come
        // before "Speakers", or only its label would be replaced.
        var alternation = string.Join('|', masks.Keys
            .OrderByDescending(name => name.Length) // a longer name first
            .Select(Regex.Escape));

        // A device name is matched only as a whole, never inside a longer word.
        var matcher = new Regex(
            $@"(?<![\p{{L}}\p{{N}}])(?:{alternation})(?![\p{{L}}\p{{N}}])",
            Words);

        var onHealthLine = OnHealthLine(stripped);
        return Secrets.Replace(matcher, stripped,
            match =>
            {
                if (onHealthLine(match)) return match.Value;

                // a null mask means the name is kept
                return masks.TryGetValue(match.Value, out var mask)
                    ? mask ?? match.Value
                    : DeviceMask(match.Value, context.Salt) ?? match.Value;
            },
            ref count);
    }

    static void FindDevices(string text, Dictionary<string, string?> masks, string salt)
    {
        var named = new[]
        {
            EndpointLine(), EchoCancellerLine(), StoppedLine(), AccessDenied(),
            DeviceError(), DeviceQuery()
        };

        foreach (Match match in CableLoop().Matches(text))
        {
            AddDevice(masks, match.Groups["speaker"].Value, salt);
            AddDevice(masks, match.Groups["microphone"].Value, salt);
        }

        foreach (var rule in named)
        {
            foreach (Match match in rule.Matches(text)) AddDevice(masks, match.Groups["name"].Value, salt);
        }

        foreach (Match match in PipelineLine().Matches(text))
        {
            AddDevice(masks, match.Groups["in"].Value, salt);
            AddDevice(masks, match.Groups["out"].Value, salt);
        }

        // Device lists: indented entries that follow a header line ending in
        // "Available:" or "pass the endpoint id instead:".
        var listed = false;
        foreach (var line in text.AsSpan().EnumerateLines())
        {
            // An entry is indented by exactly two spaces; a deeper indent is not an entry.
            if (listed && line.Length > 2
                       && line.StartsWith("  ", StringComparison.Ordinal) && line[2] != ' ')
            {
                var entry = line[2..];

                // an entry may end in a bracketed marker that is not part of the name
                var marker = entry.LastIndexOf(" [", StringComparison.Ordinal);
                // Example: "Speakers (USB Audio) [default]" gives "Speakers (USB Audio)". A " ["
                // at position 0 leaves the entry whole.
                var name = marker > 0 && entry.EndsWith(']') ? entry[..marker] : entry;
                AddDevice(masks, name.ToString(), salt);
            }
            else
            {
                // Every line that is not an entry recomputes the flag, so a blank or unindented
                // line ends the list.
                listed = line.EndsWith("Available:", StringComparison.Ordinal)
                         || line.EndsWith("pass the endpoint id instead:", StringComparison.Ordinal);
            }
        }
    }

    static void AddDevice(Dictionary<string, string?> masks, string raw, string salt)
    {
        // The name is trimmed so padded names from the log and from the context land on the same
        // key.
        var name = raw.Trim();

        // too short to be worth masking
        if (name.Length < 2) return;

        // The first time a name is found decides how it masks.
        masks.TryAdd(name, DeviceMask(name, salt));
    }

    // null means the name is kept whole.
    static string? DeviceMask(string name, string salt)
    {
        // "Label (Adapter)": split at the last balanced pair that ends the name.
        var open = AdapterStart(name);
        // Zero means the name itself starts with " (". It has no label and is treated like a name
        // without an adapter.
        if (open <= 0)
        {
            // Generic labels, virtual devices and masks already written name nobody.
            if (KeptLabel(name) || OwnMask().IsMatch(name)) return null;

            // Two bytes allow only 65,536 masks, so two devices can share one. The mask for a name
            // stays the same for a given salt.
            return $"device {Hash(name, salt)}";
        }

        var label = name[..open];
        // open + 2 skips " (", and ^1 drops the closing paren.
        var adapter = name[(open + 2)..^1];

        // Example: "Speakers (USB Audio)" keeps its stock label and becomes "Speakers (device"
        // plus four hex digits and ")".
        var kept = KeptLabel(label);
        var keptAdapter = KeptAdapter(adapter);

        // Each half that names nothing stays; the other is masked.
        return (kept, keptAdapter) switch
        {
            (true, false) => $"{label} (device {Hash(adapter, salt)})",
            (true, true) => null,
            (false, true) => $"device {Hash(label, salt)} ({adapter})",
            _ => $"device {Hash(label, salt)} (device {Hash(adapter, salt)})"
        };
    }

    // An adapter keeps its name only when it is a virtual device, an existing
    // mask or the plain driver name.
    static bool KeptAdapter(string adapter) => AudioDevices.IsVirtualName(adapter)
        || Hashed().IsMatch(adapter)
        || string.Equals(adapter, DriverAdapter, StringComparison.Ordinal);

    // The adapter's opening paren: the last " (" that starts a balanced pair
    // reaching the end of the name, else -1.
    static int AdapterStart(string name)
    {
        if (!name.EndsWith(')')) return -1;
        int start = -1;
        var depth = 0;
        // The loop stops at index 1 so name[i - 1] exists. Example: "Mic (Front (L))" pairs the
        // outer paren, giving label "Mic" and adapter "Front (L)".
        for (var i = name.Length - 1; i > 0; i--)
        {
            if (name[i] == ')') depth++;
            else if (name[i] == '(' && --depth == 0)
            {
                // A paren with no space before it, as in "Mic(L)", means no adapter, so the whole
                // name is one label.
                start = name[i - 1] == ' ' ? i - 1 : -1;
                break;
            }
        }

        return start;
    }

    static bool KeptLabel(string label) => StockLabel().IsMatch(label)
        || Hashed().IsMatch(label)
        || _virtualQueries.Contains(label, StringComparer.OrdinalIgnoreCase);

    // Four hex digits of a salted, case-insensitive HMAC of the name.
    static string Hash(string value, string salt) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(salt), Encoding.UTF8.GetBytes(value.ToUpperInvariant())), 0, 2);

    [GeneratedRegex(@"\{0\.0\.[01]\.[0-9]{8}\}\.\{[0-9a-fA-F\-]{36}\}", RegexOptions.CultureInvariant)]
    private static partial Regex EndpointId();

    // A device name this file has already masked.
    [GeneratedRegex(@"\Adevice [0-9a-f]{4}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Hashed();
    [GeneratedRegex(@"\A<(?:endpoint id|email|jwt|account code|account id|checkout id|stripe link|user|machine)>\z", RegexOptions.CultureInvariant)]
    private static partial Regex OwnMask();

    // Generic device labels that identify nobody.
    [GeneratedRegex(@"\A(?:Speakers?|Headphones?|Headset(?: Microphone| Earphone)?" +
        @"|Earphones?|(?:External |Internal )?Microphone(?: Array)?|Line(?: In| Out)?" +
        @"|Stereo Mix|Digital (?:Output|Audio)" +
        @"|(?:Echo Cancelling )?Speakerphone|Hands-Free(?: AG Audio)?)\z", Words)]
    private static partial Regex StockLabel();

    [GeneratedRegex(
        @"^[0-9:.]{12} [A-Z]{4,5} +(?:capture|render) (?<name>[^\r\n]{1,256}?): [0-9]+ Hz [0-9]+ ch ",
        RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex EndpointLine();
    [GeneratedRegex(
        @"^[0-9:.]{12} [A-Z]{4,5} +(?<name>[^\r\n:\[\]]{1,256}?): no echo canceller;",
        RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex EchoCancellerLine();
    [GeneratedRegex(
        @"\] (?<in>[^\r\n:\[\]]{1,256}?) \([0-9]+ Hz\) -> [^ \r\n]+ -> (?<out>[^\r\n:\[\]]{1,256}?) \([0-9]+ Hz\)",
        RegexOptions.CultureInvariant)]
    private static partial Regex PipelineLine();
    [GeneratedRegex(@"\] (?<name>[^\r\n:\[\]]{1,256}?) stopped: ", RegexOptions.CultureInvariant)]
    private static partial Regex StoppedLine();
    [GeneratedRegex(@"access to (?<name>[^\r\n]{1,256}?) was denied: ", RegexOptions.CultureInvariant)]
    private static partial Regex AccessDenied();
    [GeneratedRegex(
        @"(?:^[0-9:.]{12} [A-Z]{4,5} +|: |device lost \()" +
        @"(?<name>[^\r\n:\[\]""]{1,256}?) (?:is in use by another application|was disconnected or reconfigured)",
        RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex DeviceError();
    [GeneratedRegex(
        @"(?:^[0-9:.]{12} [A-Z]{4,5} +|: )(?<speaker>[^\r\n:\[\]""]{1,256}?) plays into (?<microphone>[^\r\n:\[\]""]{1,256}?); choose a speaker",
        RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex CableLoop();
    /// <summary>
    /// Both alternatives capture into the one group "name", which FindDevices reads for either.
    /// </summary>
    [GeneratedRegex(@"no audio device matches ""(?<name>[^""\r\n]+)""|""(?<name>[^""\r\n]+)"" matches several devices", RegexOptions.CultureInvariant)]
    private static partial Regex DeviceQuery();

    // Known folders are replaced by their masks, longest first and ignoring case;
    // any other user profile path is replaced by %USERPROFILE%.
    static string MaskFolders(string text, RedactionContext context, ref int count)
    {
        var result = text;
        // Longest first, so a nested folder gets its own mask before its parent's mask takes the
        // front of the path.
        foreach (var (folder, name) in context.Folders.OrderByDescending(folder => folder.Key.Length))
        {
            // Trailing separators are trimmed so a folder matches with or without one; FolderEnd
            // then requires a boundary.
            var trimmed = folder.TrimEnd('\\', '/');
            if (trimmed.Length <= 3) continue; // a bare drive root is not a folder name

            // Example: a folder "C:\Users\Ann" does not match inside "C:\Users\Ann Smith\Music",
            // because its space is followed by more of that component.
            result = Secrets.Replace(
                new Regex(Regex.Escape(trimmed) + FolderEnd, Words),
                result,
                _ => name,
                ref count);
        }

        // This runs after the known folders, so they keep their own masks instead of
        // %USERPROFILE%. At the end of a path only capitalised words join the account name:
        // "C:\Users\Ann Smith started" masks "Ann Smith".
        return Secrets.Replace(AnyProfile(), result, _ => "%USERPROFILE%", ref count);
    }

    // A path under \Users\ other than Public or Default, up to the account name.
    [GeneratedRegex(
        @"(?<![A-Za-z0-9_])[A-Za-z][:$][\\/]Users[\\/](?!(?:Public|Default)(?:[\\/]|\b))(?:[^\\/:*?""<>|\r\n]+(?=[\\/])|[^\\/:*?""<>|\s]+(?: (?-i:\p{Lu})[^\\/:*?""<>|\s]*)*)",
        Words)]
    private static partial Regex AnyProfile();

    // A .wav file name after a path separator or in a failed delete message.
    [GeneratedRegex(
        @"(?:(?<=[\\/])|(?<=could not delete ))" +
        @"[^\\/:*?""<>|\r\n]{1,255}?\.wav" +
        @"(?![A-Za-z0-9])", Words)]
    private static partial Regex RecordingName();

    // A recording name in the program's own timestamped form, which is kept.
    [GeneratedRegex(@"\ADorlatix [0-9]{4}-[0-9]{2}-[0-9]{2} [0-9]{2}\.[0-9]{2}\.[0-9]{2} " +
                    @"\S+→\S+\.wav\z", RegexOptions.CultureInvariant)]
    private static partial Regex OwnRecording();

    /// <summary>
    /// A name not in the program's own form becomes "&lt;recording&gt;.wav", so the extension stays
    /// visible.
    /// </summary>
    static string MaskRecordings(string text, ref int count) => Secrets.Replace(
        RecordingName(), text, m => OwnRecording().IsMatch(m.Value) ? m.Value : "<recording>.wav", ref count);

    // The user's and the machine's own name where the log spells them outside a
    // folder. Names that are words of the masks themselves are skipped.
    static string MaskNames(string text, RedactionContext context, ref int count)
    {
        var result = text;
        var pairs = new (string? Name, string Mask)[] { (context.MachineName, "<machine>"), (context.UserName, "<user>") };
        foreach (var (raw, mask) in pairs)
        {
            var name = raw?.Trim();
            // Earlier steps have already written their masks. A user named "email" would otherwise
            // turn "<email>" into "<<user>>".
            if (string.IsNullOrEmpty(name) || _maskWords.Contains(name)) continue;

            var escaped = Regex.Escape(name);

            // A very short name, or one without letters, is only masked as a
            // whole path component; any other name as a whole word.
            var pattern = name.Length < 3 || !name.Any(char.IsLetter)
                ? $@"(?<=[\\/]){escaped}(?=[\\/])"
                : $@"(?<![\p{{L}}\p{{N}}_]){escaped}(?![\p{{L}}\p{{N}}_])";

            // health lines keep their text, as in MaskDevices
            var onHealthLine = OnHealthLine(result);
            result = Secrets.Replace(new(pattern, Words), result,
                m => onHealthLine(m) ? m.Value : mask, ref count);
        }

        return result;
    }

    /// <summary>
    /// KeptLabel compares these ignoring case; a label equal to one of them is kept.
    /// </summary>
    static readonly string[] _virtualQueries = ["CABLE Input", "Hi-Fi Cable Output", "CABLE Output", "Hi-Fi Cable Input", "Dorlatix Microphone", "Dorlatix Speaker"];

    // Words that the masks and markers of this file write themselves.
    static readonly HashSet<string> _maskWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "user", "machine", "userprofile", "localappdata", "appdata", "temp", "music", "documents",
        "desktop", "jwt", "account", "code", "id", "bearer",
        "redacted", "stripe", "link", "buy", "checkout", "email",
        "endpoint", "device", "recording", "installer", "token", "cut", "chars"
    };

    static string MaskSecrets(string text, ref int count)
    {
        // URLs first: a checkout URL holds more than a session id.
        var result = Secrets.Replace(StripeLink(), text, _ => "<stripe link>", ref count);
        // "/buy/" stays so the path shape is readable; only slugs of 16 or more characters are
        // taken.
        result = Secrets.Replace(CheckoutLink(), result, _ => "/buy/<redacted>", ref count);
        result = Secrets.Replace(BearerToken(), result, _ => "Bearer <redacted>", ref count);

        // Token, key and code values in query strings.
        result = Secrets.Replace(QueryToken(), result, m => m.Groups["name"].Value + "<redacted>", ref count);

        // The shapes Secrets knows; before the account masks below.
        result = Secrets.Mask(result, ref count);

        result = Secrets.Replace(AccountId(), result, _ => "<account id>", ref count);
        result = Secrets.Replace(CheckoutSession(), result, _ => "<checkout id>", ref count);

        return Secrets.Replace(Email(), result, _ => "<email>", ref count);
    }

    static string MaskInstallToken(string text, ref int count)
    {
        // The whole rest of the line is replaced, so the installer's path goes with the token.
        var result = Secrets.Replace(InstallTokenLine(), text,
            _ => "install token <redacted> adopted from <installer>", ref count);

        // A token inside an installer's file name: only the token group is replaced.
        result = Secrets.Replace(
            Dorlatix.Core.Api.InstallSource.FileNameTokenPattern(), result,
            match =>
            {
                var token = match.Groups["token"];
                var offset = token.Index - match.Index;
                // Example: a match at 100 with its token at 110, 20 long, keeps the match's first
                // 10 characters and everything from its 30th on.
                return $"{match.Value.AsSpan(0, offset)}<token>{match.Value.AsSpan(offset + token.Length)}";
            }, ref count);

        return result;
    }

    [GeneratedRegex(@"https://(?:checkout|billing)\.stripe\.com/\S+", Words)]
    private static partial Regex StripeLink();

    [GeneratedRegex(@"/buy/[A-Za-z0-9_-]{16,}", RegexOptions.CultureInvariant)]
    private static partial Regex CheckoutLink();

    [GeneratedRegex(@"(?<![A-Za-z0-9_])Bearer[ \t]+\S+", Words)]
    private static partial Regex BearerToken();
    /// <summary>
    /// The group keeps "?token=" or "&amp;key=" in front of the mask.
    /// </summary>
    [GeneratedRegex(@"(?<name>[?&](?:token|key|code)=)[^&\s""]+", Words)]
    private static partial Regex QueryToken();

    [GeneratedRegex(@"(?<![A-Za-z0-9_])(?:cus_[A-Za-z0-9]{6,}|trial:[A-Za-z0-9_-]{8,})", RegexOptions.CultureInvariant)]
    private static partial Regex AccountId();
    [GeneratedRegex(@"(?<![A-Za-z0-9_])cs_(?:live|test)_[A-Za-z0-9]+", RegexOptions.CultureInvariant)]
    private static partial Regex CheckoutSession();

    [GeneratedRegex(@"[\p{L}\p{N}._%+-]+@[\p{L}\p{N}.-]+\.\p{L}{2,}", RegexOptions.CultureInvariant)]
    private static partial Regex Email();

    [GeneratedRegex(@"install token \S+ adopted from [^\r\n]+", RegexOptions.CultureInvariant)]
    private static partial Regex InstallTokenLine();
}
