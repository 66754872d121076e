namespace Dorlatix.Cli;

/// <summary>A malformed command line.</summary>
internal sealed class UsageException(string message) : Exception(message);
