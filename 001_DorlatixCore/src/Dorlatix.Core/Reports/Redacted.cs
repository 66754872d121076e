namespace Dorlatix.Core.Reports;

// Only the redacted text and a count — never the map of what was replaced.
public sealed record Redacted
{
	/// <summary>
	/// Internal constructor, so only this assembly can create a Redacted.
	/// </summary>
	internal Redacted(string text, int count)
	{
		Text = text;
		Count = count;
	}

	public string Text { get; }

	public int Count { get; }
}
