/*
 * Runs a realtime speech-translation websocket session in which every public call, socket callback
 * and timer is posted onto one serial queue, so the mutable fields below are only touched from
 * that queue. Start opens a first connection and a stall watchdog. A connection becomes the active
 * one only after session.updated marks it ready; a rotation timer then opens its replacement
 * before the server-side expiry, and the old one drains via session.close. Failures are sorted by
 * close code into passthrough, sign-out, an API key check or a backoff reconnect. StopAsync drains
 * the remaining connections and completes once none are left, or when StopTimeout cancels them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dorlatix.Core.Translation
{
    public sealed partial class TranslationSession : IAsyncDisposable
    {
        /// <summary>
        /// CheckBehind divides counted speech samples by this rate, so 72000 samples is exactly 3 s
        /// and does not yet exceed BehindThreshold.
        /// </summary>
        public const int SampleRate = 24000;
        public const string OpenAiEndpoint = "wss://api.openai.com/v1/realtime/translations";

        /// <summary>
        /// HandleFailure treats both close codes as terminal: 4402 raises Passthrough, 4401 raises
        /// SignedOut, and neither schedules a reconnect.
        /// </summary>
        public const int MinutesExhaustedCode = 4402;
        public const int UnauthorizedCode = 4401;
        /// <summary>
        /// CheckForStall reconnects when audio went out within AppendGap but no server message
        /// arrived for longer than this.
        /// </summary>
        public static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(8);
        /// <summary>
        /// Appends further apart than this start a new streak, and "audio is being sent" means the
        /// last append is younger than this.
        /// </summary>
        public static readonly TimeSpan AppendGap = TimeSpan.FromSeconds(3);

        public static readonly TimeSpan BehindThreshold = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Rotation opens the replacement connection this long before the server's stated expiry.
        /// </summary>
        public static readonly TimeSpan RotationMargin = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Grace period for session.closed after StopAsync before the remaining sockets are
        /// cancelled.
        /// </summary>
        public static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(4);
        private static readonly TimeSpan WatchdogPeriod = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan QuietGap = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan QuietMediaGap = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Wait before retrying a failed rotation while the old active connection keeps carrying
        /// audio.
        /// </summary>
        private static readonly TimeSpan RotationRetryDelay = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Caps the exponential reconnect delay: attempts give 1, 2, 4 and 8 s, then 10 s from the
        /// fifth onward.
        /// </summary>
        private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(10);

        /// <summary>
        /// A connection that stayed ready at least this long resets the reconnect backoff in
        /// ScheduleReconnect.
        /// </summary>
        internal static readonly TimeSpan HealthyInterval = TimeSpan.FromSeconds(30);

        private readonly TranslationCredential _credential;
        private readonly TranslationOptions _options;
        private readonly string _label;
        private readonly TimeProvider _time;
        private readonly WebSocketConnector _connect;
        private readonly OpenAiKeyCheck _checkKey;

        /// <summary>
        /// All state below is read and written only from actions run by this queue.
        /// </summary>
        private readonly SerialQueue _queue;

        /// <summary>
        /// _active receives audio; _pending is the one being opened for start, reconnect or
        /// rotation, and Open allows at most one at a time.
        /// </summary>
        private Connection? _active;
        private Connection? _pending;
        /// <summary>
        /// RunContinuationsAsynchronously keeps StopAsync awaiters from running inline on the queue
        /// when the result is set.
        /// </summary>
        private readonly TaskCompletionSource _closed =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Connections sent session.close that still await session.closed or a failure; stop cannot
        /// finish while any remain.
        /// </summary>
        private readonly System.Collections.Generic.List<Connection> _draining = new();
        private bool _started;
        /// <summary>
        /// _stopping is also set by terminal failures, so it can be true while _stopRequested is
        /// still false.
        /// </summary>
        private bool _stopping;
        private bool _stopRequested;
        private int _reconnectAttempts;
        private ITimer? _rotationTimer;
        private ITimer? _reconnectTimer;
        private ITimer? _watchdog;
        private ITimer? _stopTimer;

        private DateTimeOffset _lastAppendAt = DateTimeOffset.MinValue;
        /// <summary>
        /// Start of the current run of appends, used by the stall and quiet calculations.
        /// </summary>
        private DateTimeOffset _appendStreakStartedAt = DateTimeOffset.MinValue;
        private DateTimeOffset _lastMessageAt = DateTimeOffset.MinValue;

        private DateTimeOffset _lastMediaAt = DateTimeOffset.MinValue;
        /// <summary>
        /// Compared against quiet-period start times to tell whether relay heartbeats kept
        /// arriving.
        /// </summary>
        private DateTimeOffset _lastBalanceAt = DateTimeOffset.MinValue;
        /// <summary>
        /// Start of an unreported quiet period, set by CheckBehind and consumed by ReportQuiet.
        /// </summary>
        private DateTimeOffset? _quietSince;
        private bool _quietReported;

        /// <summary>
        /// Audible input samples counted since ClearBehind last reset it.
        /// </summary>
        private long _speechSinceOutput;
        private bool _behindReported;

        /// <summary>
        /// Earliest ready time since the last reconnect was scheduled, measuring a contiguous
        /// healthy run.
        /// </summary>
        private DateTimeOffset? _readySince;

        public TranslationSession(TranslationCredential credential, TranslationOptions options,
            string label = "translate", TimeProvider? timeProvider = null)
            : this(credential, options, label, timeProvider, Connection.ConnectClientAsync,
                OpenAiAuth.CheckAsync)
        { }

        /// <summary>
        /// Takes the connector and key check as delegates so they can be replaced; the public
        /// constructor passes the real ones.
        /// </summary>
        internal TranslationSession(TranslationCredential credential, TranslationOptions options,
            string label, TimeProvider? timeProvider, WebSocketConnector connect,
            OpenAiKeyCheck checkKey)
        {
            ArgumentNullException.ThrowIfNull(credential);
            ArgumentNullException.ThrowIfNull(options);
            ArgumentNullException.ThrowIfNull(connect);
            ArgumentNullException.ThrowIfNull(checkKey);
            _credential = credential;
            _options = options;
            _label = label;
            _time = timeProvider ?? TimeProvider.System;
            _connect = connect;
            _checkKey = checkKey;
            _queue = new SerialQueue(label);
        }

        /// <summary>
        /// Invoked on the queue through Raise, which logs and swallows handler exceptions.
        /// </summary>
        public event EventHandler<SessionEvent>? EventRaised;

        public void Start()
        {
            _queue.Post(() =>
            {
                // Repeated Start calls, or Start after stop, do nothing.
                if (_started || _stopping) return;
                _started = true;
                Open("start");
                // The watchdog posts CheckForStall every two seconds until EnterTerminal disposes
                // it.
                _watchdog = _time.CreateTimer(
                    _ => _queue.Post(CheckForStall), null, WatchdogPeriod, WatchdogPeriod);
            });
        }

        public void AppendAudio(ReadOnlySpan<byte> pcm16)
        {
            if (pcm16.IsEmpty) return;
            // Timestamp and loudness are taken on the caller's thread, so they reflect when audio
            // arrived rather than when the queue runs.
            var now = _time.GetUtcNow();
            // Count only audible audio toward a waiting-on-translation gap:
            // silence appends exist just to keep the server's VAD clock moving,
            // and counting them would declare "behind" after three quiet seconds.
            var speech = IsSpeech(pcm16) ? pcm16.Length / 2 : 0;
            // A span cannot be captured by the queued lambda, so the wire message is built here.
            var message = WireProtocol.Append(pcm16);
            _queue.Post(() =>
            {
                var active = _active;
                if (active is null || !active.IsReady)
                {
                    message.Return();  // the stream moved on; drop, don't replay
                    return;
                }
                // A pause longer than AppendGap restarts the streak, so the watchdog does not
                // measure silence from before the pause.
                if (now - _lastAppendAt > AppendGap) _appendStreakStartedAt = now;
                _lastAppendAt = now;
                _speechSinceOutput += speech;
                active.Send(message);
            });
        }

        /// <summary>
        /// Has effect only while an active connection exists; see Reconnect.
        /// </summary>
        public void ForceReconnect(string reason) =>
            _queue.Post(() => Reconnect(reason));

        public void Rotate(string reason) => _queue.Post(() =>
        {
            // Ignored while stopping, with no active connection, or while another connection is
            // already being opened.
            if (_stopping || _active is null || _pending is not null) return;
            Log.Warn($"[{_label}] rotating: {reason}");
            Open(reason);
        });

        public Task StopAsync(CancellationToken cancellationToken = default)
        {
            _queue.Post(BeginStop);
            // The token cancels only this wait; the stop itself keeps running on the queue.
            return _closed.Task.WaitAsync(cancellationToken);
        }

        public async ValueTask DisposeAsync()
        {
            await StopAsync().ConfigureAwait(false);
            // The queue is completed only after stop has finished, so the stop actions still run.
            _queue.Complete();
        }

        internal Task WhenIdleAsync() => _queue.WhenIdleAsync();

        private void Open(string reason)
        {
            // No new connection while stopping or while one is already pending.
            if (_stopping || _pending is not null) return;
            var connection = new Connection(MakeRequest(), _connect)
            {
                MessageReceived = (c, message) => _queue.Post(() => Handle(message, c)),
                Failed = (c, code, description) => _queue.Post(() => HandleFailure(c, code, description)),
            };
            _pending = connection;
            Log.Info($"[{_label}] connecting ({reason}) -> {_options.TargetLanguage}");
            connection.Start();
        }

        private ConnectRequest MakeRequest() => _credential switch
        {
            // BYOK goes direct to OpenAI: the user's key in the
            // Authorization header, the protocol's model in the URL.
            TranslationCredential.OpenAiKey key => new ConnectRequest(
                new Uri(OpenAiEndpoint + "?model=" + Uri.EscapeDataString(_options.Model)),
                "Bearer " + key.Key),
            // Relay: the JWT authorizes, the URI names the translator.
            // The session.update that configures OpenAI's service never
            // goes out.
            TranslationCredential.DorlatixToken token => new ConnectRequest(
                Api.ApiOrigin.TranslateUri(Api.ApiOrigin.Current, _options, token.Jwt),
                "Bearer " + token.Jwt),
            _ => throw new InvalidOperationException("unknown credential"),
        };

        private void Raise(SessionEvent sessionEvent)
        {
            try { EventRaised?.Invoke(this, sessionEvent); }
            catch (Exception ex) { Log.Error($"[{_label}] event handler threw: {ex}"); }
        }

        /// <summary>
        /// One-shot timer whose state is the action, posted to the queue when it fires.
        /// </summary>
        private ITimer After(TimeSpan delay, Action action) =>
            _time.CreateTimer(state => _queue.Post((Action)state!), action,
                delay, Timeout.InfiniteTimeSpan);

        private static void DisposeTimer(ref ITimer? timer)
        {
            timer?.Dispose();
            // Clearing the field matters: ScheduleReconnect uses a non-null _reconnectTimer to
            // mean a reconnect is already scheduled.
            timer = null;
        }

        private static bool IsSpeech(ReadOnlySpan<byte> pcm16) => LouderThan(pcm16, TranslationPipeline.SpeechThresholdDb);

        private static bool IsTranslatedSpeech(ReadOnlySpan<byte> pcm16) => LouderThan(pcm16, TranslationPipeline.OutputFloorDb);

        /// <summary>
        /// Compares RMS level in dBFS: a steady amplitude of 3277 gives RMS about 0.1, which is -20
        /// dBFS. An odd trailing byte is dropped by the cast, and all-zero input returns false
        /// without taking the log of zero.
        /// </summary>
        private static bool LouderThan(ReadOnlySpan<byte> pcm16, float dbfs)
        {
            var samples = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(pcm16);
            if (samples.IsEmpty) return false;
            double sum = 0;
            foreach (var s in samples) sum += (double)s * s;
            var rms = Math.Sqrt(sum / samples.Length) / 32768.0;
            return rms > 0 && 20 * Math.Log10(rms) > dbfs;
        }

        private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;
        private static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;
        /// <summary>
        /// Whole seconds in invariant culture, e.g. 14.6 s becomes "15".
        /// </summary>
        private static string Seconds(TimeSpan span) =>
            span.TotalSeconds.ToString("F0", System.Globalization.CultureInfo.InvariantCulture);

        private void Reconnect(string reason)
        {
            // Only an active connection is torn down; a pending one survives, and because
            // ScheduleReconnect then returns early, that pending connection becomes active when
            // ready.
            if (_stopping || _active is not { } connection) return;
            Log.Warn($"[{_label}] reconnecting: {reason}");
            _active = null;
            DisposeTimer(ref _rotationTimer);
            connection.Cancel();
            ScheduleReconnect(reason);
        }

        private void CheckForStall()
        {
            // Only a ready active connection is watched.
            if (_stopping || _active is not { IsReady: true } active) return;
            var now = _time.GetUtcNow();
            var recentAppend = now - _lastAppendAt;
            // Silence counts from the latest of last message, ready time and streak start: ready
            // at 0 s, appends from 1 s, no messages, so at 10 s silence is 9 s and a reconnect
            // follows.
            var silence = now - Max(Max(_lastMessageAt, active.ReadyAt), _appendStreakStartedAt);
            if (recentAppend < AppendGap && silence > StallTimeout)
            {
                Reconnect($"no server messages for {Seconds(silence)}s while sending audio");
                return;
            }
            // Backlog is assessed only while audio is flowing.
            if (recentAppend < AppendGap)
                CheckBehind(now, active);
        }

        private void ScheduleReconnect(string reason)
        {
            // At most one reconnect may be scheduled or in flight.
            if (_stopping || _pending is not null || _reconnectTimer is not null) return;
            if (_quietSince is not null)
                ReportQuiet(_time.GetUtcNow(), "a reconnect (" + reason + ")");
            // Healthy for HealthyInterval: forget the streak, so ordinary
            // rotation connections (one every ~14.5 minutes) keep their
            // 1-second retry instead of drifting to the 10-second cap.
            // The timestamp is cleared on every schedule, so this measures
            // a contiguous healthy run and resets on a genuine failure.
            if (_readySince is { } readySince)
            {
                _readySince = null;
                if (_time.GetUtcNow() - readySince >= HealthyInterval)
                    _reconnectAttempts = 0;
            }
            // With two earlier attempts, the delay is 2^2 = 4 s; the counter then becomes 3.
            var delay = TimeSpan.FromSeconds(Math.Min(
                Math.Pow(2, _reconnectAttempts), MaxBackoff.TotalSeconds));
            _reconnectAttempts++;
            Log.Info($"[{_label}] reconnecting in {Seconds(delay)}s ({reason})");
            Raise(new SessionEvent.Reconnecting(_reconnectAttempts, delay, reason));
            // The timer disposes itself first, so a later ScheduleReconnect is not blocked by a
            // spent timer.
            _reconnectTimer = After(delay, () =>
            {
                DisposeTimer(ref _reconnectTimer);
                Open(reason);
            });
        }

        private void ScheduleRotation(Connection connection)
        {
            DisposeTimer(ref _rotationTimer);
            // Without a server expiry no rotation is scheduled.
            if (connection.ExpiresAt is not { } expiresAt) return;
            var untilHard = expiresAt - _time.GetUtcNow();
            var delay = untilHard - RotationMargin;
            // A session that becomes ready inside the margin would otherwise
            // schedule its own rotation in the past and loop forever.
            if (delay < TimeSpan.FromSeconds(10)) delay = Max(untilHard / 2, TimeSpan.FromSeconds(5));
            _rotationTimer = After(delay, () =>
            {
                DisposeTimer(ref _rotationTimer);
                Open("session expires in " + Seconds(RotationMargin) + "s");
            });
            Log.Debug($"[{_label}] rotation scheduled in {Seconds(delay)}s");
        }

        private void BeginStop()
        {
            // Only the first stop request does anything.
            if (_stopRequested) return;
            _stopRequested = true;
            EnterTerminal();
            if (_active is { } active)
            {
                _active = null;
                _draining.Add(active);
                // session.close asks the server to end; the matching session.closed removes the
                // connection from _draining.
                active.Send(WireProtocol.SessionClose());
            }
            FinishStopIfDrained();
            // With nothing to drain, FinishStopIfDrained has already completed the task and no
            // stop timer is needed.
            if (_closed.Task.IsCompleted) return;
            _stopTimer = After(StopTimeout, () =>
            {
                if (_closed.Task.IsCompleted) return;
                Log.Warn($"[{_label}] session.closed did not arrive within {Seconds(StopTimeout)}s; closing socket");
                // After the grace period the remaining sockets are cancelled and forgotten so the
                // stop can complete.
                _draining.ForEach(c => c.Cancel());
                _draining.Clear();
                FinishStopIfDrained();
            });
        }

        /// <summary>
        /// Shared by stop and terminal failures: it cancels timers and any pending connection, and
        /// the set flag makes later Open and ScheduleReconnect calls return early. It does not
        /// complete _closed.
        /// </summary>
        private void EnterTerminal()
        {
            _stopping = true;
            DisposeTimer(ref _watchdog);
            DisposeTimer(ref _rotationTimer);
            DisposeTimer(ref _reconnectTimer);
            _pending?.Cancel();
            _pending = null;
        }

        private void FinishStopIfDrained()
        {
            // Completes only after a stop request, once no connection is active or draining;
            // Closed is raised before the task completes.
            if (!_stopRequested || _draining.Count > 0 || _active is not null || _closed.Task.IsCompleted) return;
            DisposeTimer(ref _stopTimer);
            Raise(new SessionEvent.Closed());
            _closed.TrySetResult();
        }

        private void Handle(ServerMessage message, Connection connection)
        {
            // Late messages from cancelled sockets are ignored.
            if (connection.IsCancelled) return;
            // Transcript deltas always count as translated output; audio deltas count only when
            // louder than the output floor.
            var media = message.Type switch
            {
                "session.output_transcript.delta" => true,
                "session.output_audio.delta" =>
                    message.Audio is { Length: > 0 } audio && IsTranslatedSpeech(audio),
                _ => false,
            };
            NoteMessage(message.Type, connection, media);

            switch (message.Type)
            {
                case "session.created":
                    OnCreated(message, connection);
                    break;
                case "session.updated":
                    OnUpdated(connection);
                    break;
                case "dorlatix.balance":
                    if (message.SecondsRemaining is { } seconds)
                        Raise(new SessionEvent.Balance(seconds));
                    else
                        Log.Debug($"[{_label}] unhandled event {message.Type}");
                    break;
                case "session.output_audio.delta":
                    if (message.Audio is { Length: > 0 } bytes)
                        Raise(new SessionEvent.OutputAudio(bytes));
                    else
                        Log.Debug($"[{_label}] unhandled event {message.Type}");
                    break;
                case "session.output_transcript.delta":
                    if (message.Delta is { } transcript)
                        Raise(new SessionEvent.OutputTranscript(transcript));
                    else
                        Log.Debug($"[{_label}] unhandled event {message.Type}");
                    break;
                case "session.input_transcript.delta":
                    if (message.Delta is { } source)
                        Raise(new SessionEvent.InputTranscript(source));
                    else
                        Log.Debug($"[{_label}] unhandled event {message.Type}");
                    break;
                case "session.closed":
                    OnClosed(connection);
                    break;
                case "error":
                    Log.Error($"[{_label}] server error: {message.ErrorMessage}");
                    break;
                default:
                    Log.Debug($"[{_label}] unhandled event {message.Type}");
                    break;
            }
        }

        private void OnCreated(ServerMessage message, Connection connection)
        {
            // A non-null SessionId shows that a session exchange took place, which HandleFailure
            // checks before suspecting the API key.
            connection.SessionId = message.SessionId ?? "?";
            if (message.ExpiresAt is { } expiresAt)
                connection.ExpiresAt = DateTimeOffset.FromUnixTimeMilliseconds((long)(expiresAt * 1000.0));
            // Over the relay the socket is already configured by the
            // URL and the JWT.
            if (_credential is TranslationCredential.OpenAiKey)
                connection.Send(WireProtocol.SessionUpdate(_options));
            var expiry = connection.ExpiresAt is { } e
                ? Seconds(e - _time.GetUtcNow()) + " s" : "unknown";
            Log.Info($"[{_label}] session {connection.Name} created (expires in {expiry})");
        }

        private void OnUpdated(Connection connection)
        {
            // Repeated session.updated messages for a ready connection are ignored.
            if (connection.IsReady) return;
            connection.MarkReady(_time.GetUtcNow());
            // Keeps the earliest ready time until ScheduleReconnect clears it.
            _readySince = _readySince ?? connection.ReadyAt;
            // Only the pending connection is promoted; the previous active one is drained rather
            // than cut off.
            if (connection == _pending)
            {
                _pending = null;
                if (_active is { } old)
                {
                    Log.Info($"[{_label}] rotated to session {connection.Name}; draining {old.Name}");
                    _draining.Add(old);
                    old.Send(WireProtocol.SessionClose());
                }
                _active = connection;
                // The backlog count restarts for the new connection.
                ClearBehind();
                ScheduleRotation(connection);
            }
            Log.Info($"[{_label}] session {connection.Name} ready");
            Raise(new SessionEvent.Ready());
        }

        private void OnClosed(Connection connection)
        {
            Log.Info($"[{_label}] session {connection.Name} closed");
            connection.Cancel();
            _draining.Remove(connection);
            if (connection == _pending) _pending = null;
            // A server close of the active connection outside a stop leads to a reconnect.
            if (connection == _active)
            {
                _active = null;
                ScheduleReconnect("server closed the session");
            }
            // Removing a draining connection may be what lets a stop finish.
            FinishStopIfDrained();
        }

        private void HandleFailure(Connection connection, int? closeCode, string description)
        {
            var wasActive = connection == _active;
            var wasPending = connection == _pending;
            if (wasActive)
            {
                _active = null;
                DisposeTimer(ref _rotationTimer);
            }
            if (wasPending) _pending = null;
            _draining.Remove(connection);
            connection.Cancel();
            // During a stop a failure only counts toward draining; no reconnect is scheduled.
            if (_stopping) { FinishStopIfDrained(); return; }
            if (closeCode == MinutesExhaustedCode)
            {
                Log.Info($"[{_label}] minutes exhausted (4402); entering passthrough");
                EnterTerminal();
                Raise(new SessionEvent.Passthrough(description));
            }
            else if (closeCode == UnauthorizedCode)
            {
                Log.Warn($"[{_label}] token rejected (4401); signing out");
                EnterTerminal();
                Raise(new SessionEvent.SignedOut());
            }
            else
            {
                var close = closeCode is { } code ? $" (close code {code})" : "";
                Log.Warn($"[{_label}] connection {connection.Name} failed{close}: {description}");
                // Reconnect when the active connection failed, or when a pending one failed with
                // nothing active. A failed rotation with a live active connection is retried after
                // RotationRetryDelay instead.
                if (wasActive || (wasPending && _active is null))
                {
                    // A retry with a bad key resends the same bad Authorization
                    // header, and a refused handshake looks the same as a
                    // transient outage. When a connection dies before any
                    // session exchange, ask whether the key is the problem.
                    if (connection.SessionId is null &&
                        _credential is TranslationCredential.OpenAiKey key)
                    {
                        // The task is not awaited here; its outcome is posted back to the queue.
                        _ = CheckKeyThenReconnectAsync(key.Key);
                        return;
                    }
                    ScheduleReconnect("socket failure");
                }
                else if (wasPending)
                    // Keep the live socket and its backlog; still come back.
                    After(RotationRetryDelay, () => Open("retry rotation"));
            }
        }

        private async Task CheckKeyThenReconnectAsync(string apiKey)
        {
            OpenAiKeyVerdict verdict;
            // A failing check becomes Unknown, so only an explicit Rejected verdict stops retries.
            try { verdict = await _checkKey(apiKey, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { verdict = new OpenAiKeyVerdict(OpenAiKeyStatus.Unknown, ex.Message); }
            _queue.Post(() =>
            {
                if (_stopping) return;
                if (verdict.Status == OpenAiKeyStatus.Rejected)
                {
                    var reason = "OpenAI rejected the API key (" + verdict.Detail + ")";
                    Log.Error($"[{_label}] {reason}; giving up");
                    EnterTerminal();
                    Raise(new SessionEvent.Failed(reason));
                }
                else
                    ScheduleReconnect("socket failure");
            });
        }

        private void ReportQuiet(DateTimeOffset now, string endedBy)
        {
            // Without an open period, the start is the later of last media and streak start;
            // MinValue means there is nothing to measure.
            var since = _quietSince ?? Max(_lastMediaAt, _appendStreakStartedAt);
            _quietSince = null;
            // While _quietReported is set, further quiet periods are not logged again.
            if (_quietReported || since == DateTimeOffset.MinValue) return;
            _quietReported = true;
            var heartbeats = _lastBalanceAt > since ? "; relay heartbeats kept arriving" : "";
            Log.Info($"[{_label}] no translation for {Seconds(now - since)}s while audio was being sent{heartbeats}; ended by {endedBy}");
        }

        private void CheckBehind(DateTimeOffset now, Connection connection)
        {
            // 96000 counted samples are 4.0 s, above the 3 s threshold, so this warns and raises
            // WaitingForTranslation(true) once.
            var behind = TimeSpan.FromSeconds(_speechSinceOutput / (double)SampleRate);
            if (_behindReported || behind <= BehindThreshold) return;
            _behindReported = true;
            var heard = Max(_lastMediaAt, connection.ReadyAt);
            // Opens a quiet period at the last translated output, or at ready time if none came
            // after it.
            _quietSince ??= heard;
            var heartbeats = _credential is TranslationCredential.DorlatixToken
                ? (_lastBalanceAt > heard ? "; relay heartbeats arriving" : "; no relay heartbeats")
                : "";
            Log.Warn(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"[{_label}] translation {behind.TotalSeconds:F1} s behind the audio sent " +
                $"(server quiet for {(now - heard).TotalSeconds:F1} s{heartbeats})"));
            Raise(new SessionEvent.WaitingForTranslation(true));
        }

        private void ClearBehind()
        {
            _speechSinceOutput = 0;
            // WaitingForTranslation(false) is raised only after a matching true, so the events
            // come in pairs.
            if (!_behindReported) return;
            _behindReported = false;
            Raise(new SessionEvent.WaitingForTranslation(false));
        }
    }
}
