namespace Dorlatix.Cli;

/// <summary>
/// The <c>run</c> command's transcript: <c>heard:</c>/<c>said:</c> lines, optionally labelled.
/// Text is appended to the open line for as long as its prefix stays the same; a new prefix
/// starts a new line.
/// </summary>
/// <remarks>
/// Callers may write from several threads, so the writer locks - two interleaved halves of a
/// line are worse than either alone.
/// </remarks>
internal sealed class TranscriptWriter(TextWriter output)
{
    public const string HeardPrefix = "heard: ";
    /// <summary>
    /// Two spaces pad "said:" to the seven characters of "heard: ", so the text of both kinds of
    /// line starts in the same column.
    /// </summary>
    public const string SaidPrefix = "said:  ";

    private readonly TextWriter _output = output ?? throw new ArgumentNullException(nameof(output));
    private readonly Lock _lock = new();

    /// <summary>The prefix of the line being written, or <c>null</c> when none is open.</summary>
    private string? _openPrefix;

    /// <summary>What was heard.</summary>
    public void Heard(string text, string? label = null) => Append(Prefix(HeardPrefix, label), text);

    /// <summary>What was said.</summary>
    public void Said(string text, string? label = null) => Append(Prefix(SaidPrefix, label), text);

    /// <summary>
    /// A line that is not part of the transcript. It ends a transcript line in progress first,
    /// so the two do not run together.
    /// </summary>
    public void Line(string line)
    {
        using (_lock.EnterScope())
        {
            EndLine();
            _output.WriteLine(line);
        }
    }

    /// <summary>Ends the line being written, if one is.</summary>
    public void EndLine()
    {
        using (_lock.EnterScope())
        {
            if (_openPrefix is not null)
            {
                _output.WriteLine();
                _openPrefix = null;
            }
        }
    }

    /// <summary>
    /// With label "A" this gives "[A] heard: ". The label is part of the prefix, so a change of
    /// speaker starts a new line even for the same kind.
    /// </summary>
    private static string Prefix(string prefix, string? label) => label is null ? prefix : $"[{label}] {prefix}";

    private void Append(string prefix, string text)
    {
        // Line breaks inside the text become spaces so that one prefix always stays on one output
        // line. This is done before the lock is taken.
        var oneLine = text.ReplaceLineEndings(" ");
        using (_lock.EnterScope())
        {
            if (_openPrefix != prefix)
            {
                // This takes the lock again on the same thread, which Lock allows.
                EndLine();

                // Leading whitespace is dropped at the start of a line, and text that is
                // nothing but whitespace opens no line.
                oneLine = oneLine.TrimStart();
                // Whitespace-only text is dropped only when it would open a line. Added to an open
                // line with the same prefix, it is written as it is.
                if (oneLine.Length == 0)
                {
                    return;
                }

                _output.Write(prefix);
                _openPrefix = prefix;
            }

            _output.Write(oneLine);
        }
    }
}
