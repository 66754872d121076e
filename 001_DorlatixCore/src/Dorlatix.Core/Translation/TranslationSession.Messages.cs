namespace Dorlatix.Core.Translation;

public sealed partial class TranslationSession
{
    /// <summary>
    /// Notes the arrival of a server message, before it is handled: when the server last spoke,
    /// when the relay last sent a balance (its heartbeat), and when translated speech last came.
    /// Translated speech ends a quiet stretch and settles what the server owed.
    /// </summary>
    /// <param name="type">The message's type.</param>
    /// <param name="connection">The connection it came on.</param>
    /// <param name="media">Whether it carries translated speech or its transcript.</param>
    private void NoteMessage(string type, Connection connection, bool media)
    {
        var now = _time.GetUtcNow();
        if (_lastMessageAt != DateTimeOffset.MinValue && now - _lastMessageAt > QuietGap)
        {
            Log.Debug($"[{_label}] {type} on {connection.Name} after {Seconds(now - _lastMessageAt)}s of server silence");
        }
        _lastMessageAt = now;
        if (type == "dorlatix.balance")
        {
            _lastBalanceAt = now;
        }
        if (!media)
        {
            return;
        }

        var waited = now - Max(_lastMediaAt, _appendStreakStartedAt);
        if (_quietSince is not null || (_lastMediaAt != DateTimeOffset.MinValue && waited > QuietMediaGap && now - _lastAppendAt < AppendGap))
        {
            ReportQuiet(now, type);
        }
        _quietReported = false;
        _lastMediaAt = now;
        if (connection == _active)
        {
            ClearBehind();
        }
    }
}
