namespace Dorlatix.Core.Dsp;

/// <summary>One recording file, whole or still growing.</summary>
public sealed record RecordingFile(string Path, DateTimeOffset Date, TimeSpan Duration, long Bytes, string? Languages);
