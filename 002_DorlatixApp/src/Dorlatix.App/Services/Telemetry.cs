using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dorlatix.Core;

namespace Dorlatix.App.Services;

/// <summary>
/// Anonymous product analytics in Segment's batch format: open, track, screen and identify messages.
/// Messages queue in memory (at most <see cref="MaxPending"/>, oldest dropped first) and go out in one
/// POST whenever <see cref="BatchSize"/> are waiting, every <see cref="FlushInterval"/>, and on
/// <see cref="QuitAsync"/>. Telemetry never fails the action it observes: upload errors are only logged,
/// and everything except <see cref="FlushAsync"/>/<see cref="QuitAsync"/> returns before the wire.
/// </summary>
public sealed partial class Telemetry : ITelemetry, IDisposable
{
    /// <summary>How often the queue is flushed.</summary>
    public static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(10);

    /// <summary>How long <see cref="QuitAsync"/> waits for outstanding uploads.</summary>
    public static readonly TimeSpan QuitTimeout = TimeSpan.FromSeconds(1.5);

    /// <summary>Delay before the next flush after a sign-in identify, so it does not wait out the
    /// full <see cref="FlushInterval"/>.</summary>
    public static readonly TimeSpan IdentifyFlushDelay = TimeSpan.FromSeconds(1);

    /// <summary>Queue length that triggers an immediate flush.</summary>
    public const int BatchSize = 20;

    private const int MaxPending = 100;
    private readonly HttpClient _http;
    private readonly TelemetryOptions _options;
    private readonly string _installId;
    private readonly TimeProvider _time;
    private readonly ITimer? _timer;
    private readonly Lock _lock = new();
    private readonly List<JsonObject> _pending = [];
    private readonly List<Task> _inFlight = [];
    private readonly string _authorization =
        Convert.ToBase64String(Encoding.UTF8.GetBytes("<segment-write-key>" + ":"));
    private readonly DateTimeOffset _started;

    /// <summary>Only user ids with this prefix are associated; see <see cref="SetUserId"/>.</summary>
    private const string CustomerPrefix = "cus_";
    private string? _userId;

    /// <param name="http">Client used for uploads.</param>
    /// <param name="installId">Sent as the anonymous id of every message.</param>
    /// <param name="time">The process clock, or a fake for tests.</param>
    public Telemetry(HttpClient http, TelemetryOptions options, string installId, TimeProvider time)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        ArgumentException.ThrowIfNullOrWhiteSpace(installId);
        _installId = installId;
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _started = time.GetUtcNow();
        // A disabled pipeline (DORLATIX_TELEMETRY=0) starts no timer at all — every
        // Enqueue below short-circuits first anyway, but there is no point waking a thread just to
        // find nothing to send.
        if (options.Enabled)
            _timer = time.CreateTimer(_ => Flush(), null, FlushInterval, FlushInterval);
    }

    public void Open(bool firstOpen, string? downloadId)
    {
        var fromDownload = !string.IsNullOrEmpty(downloadId);
        if (firstOpen)
        {
            Track("Application Installed", fromDownload ? new Dictionary<string, object> { ["download_id"] = downloadId! } : null);
            var traits = new Dictionary<string, object> { ["app_version"] = _options.AppVersion };
            if (fromDownload) traits["download_id"] = downloadId!;
            Enqueue(Message("identify", "traits", traits));
        }
        else if (fromDownload)
        {
            Enqueue(Message("identify", "traits", new Dictionary<string, object> { ["download_id"] = downloadId! }));
        }
        Track("Application Opened", new Dictionary<string, object> { ["first_open"] = firstOpen });
    }

    public void Track(string name, IReadOnlyDictionary<string, object?>? properties = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var message = Message("track", "properties", properties);
        message["event"] = name;
        Enqueue(message);
    }

    public void Screen(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var message = Message("screen", "properties", null);
        message["name"] = name;
        Enqueue(message);
    }

    /// <summary>Sends everything queued now and completes when every upload in flight has
    /// finished.</summary>
    public Task FlushAsync()
    {
        Flush();
        return WhenIdleAsync();
    }

    /// <summary>Completes when every upload currently in flight has finished.</summary>
    public Task WhenIdleAsync()
    {
        lock (_lock) return Task.WhenAll(_inFlight.ToArray());
    }

    /// <summary>Queues an "Application Quit" event, then sends everything queued and waits for it and
    /// any uploads already in flight, for at most <see cref="QuitTimeout"/>.</summary>
    public async Task QuitAsync()
    {
        if (!_options.Enabled) return;
        _timer?.Dispose();
        Track("Application Quit", new Dictionary<string, object>
        {
            ["seconds_open"] = Tenths(_time.GetUtcNow() - _started),
        });
        using var timeout = new CancellationTokenSource(QuitTimeout, _time);
        var batch = Take();
        var send = batch is { Count: > 0 } ? SendAsync(batch, timeout.Token) : Task.CompletedTask;
        await Task.WhenAny(Task.WhenAll(WhenIdleAsync(), send), Task.Delay(QuitTimeout, _time)).ConfigureAwait(false);
    }

    public void Dispose() => _timer?.Dispose();

    // Rounded to tenths of a second.
    public static double Tenths(TimeSpan span) => Tenths(span.TotalSeconds);
    public static double Tenths(double seconds) => Math.Round(seconds * 10) / 10;

    /// <summary>Reduces an error message to something safe to report: first line only, key-shaped runs
    /// and double-quoted runs replaced by placeholders, at most 200 characters.</summary>
    public static string Scrub(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var firstLine = text.Split('\n', 2)[0].TrimEnd('\r');
        var keyed = Dorlatix.Core.Reports.Secrets.KeyPattern().Replace(firstLine, "sk-…");
        var quoted = QuotedPattern().Replace(keyed, "\"…\"");
        return quoted.Length <= 200 ? quoted : quoted[..200];
    }

    [GeneratedRegex("\"[^\"]*\"")]
    private static partial Regex QuotedPattern();

    /// <summary>
    /// Queues one message when telemetry is enabled. If this call fills a batch
    /// (<see cref="BatchSize"/>), the flush runs at once; otherwise the periodic flush timer picks it
    /// up within <see cref="FlushInterval"/>.
    /// </summary>
    private void Enqueue(JsonObject message)
    {
        if (!_options.Enabled) return;
        bool fill;
        lock (_lock) fill = AddPending(message);
        // A full batch goes out now; a partial one waits for the timer.
        if (fill) Flush();
    }

    /// <summary>
    /// Takes everything queued and sends it in one background POST without waiting for it; does
    /// nothing when the queue is empty.
    /// </summary>
    private void Flush()
    {
        lock (_lock)
        {
            var batch = Take();
            if (batch is not { Count: > 0 }) return;
            var inFlight = Task.Run(() => SendAsync(batch, CancellationToken.None));
            _inFlight.RemoveAll(task => task.IsCompleted);
            _inFlight.Add(inFlight);
        }
    }

    /// <summary>Empties the queue, returning its messages oldest first.</summary>
    private List<JsonObject>? Take()
    {
        lock (_lock)
        {
            var batch = _pending.ToList();
            _pending.Clear();
            return batch;
        }
    }

    private async Task SendAsync(List<JsonObject> batch, CancellationToken cancellationToken)
    {
        var body = new JsonObject
        {
            ["batch"] = new JsonArray(batch.ToArray()),
            ["sentAt"] = Timestamp(_time.GetUtcNow()),
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, _options.Endpoint)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        try
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", _authorization);
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                Log.Debug($"telemetry: HTTP {(int)response.StatusCode}");
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            // Already fire-and-forget: a failed upload does not come back.
            Log.Debug("telemetry: " + e.Message);
        }
    }

    /// <summary>Message shape: <c>{type, messageId, anonymousId, timestamp, context: {app, os, device, locale, library}, &lt;field&gt;: {…}}</c>.</summary>
    private JsonObject Message(string type, string field, IReadOnlyDictionary<string, object?>? values)
    {
        var props = new JsonObject();
        foreach (var (key, value) in values ?? new Dictionary<string, object?>())
            props[key] = value switch
            {
                bool b => JsonValue.Create(b),
                int i => JsonValue.Create(i),
                long l => JsonValue.Create(l),
                double d => JsonValue.Create(d),
                var other => JsonValue.Create(Convert.ToString(other, CultureInfo.InvariantCulture)),
            };

        return new JsonObject
        {
            ["type"] = type,
            ["messageId"] = Guid.NewGuid().ToString(),
            ["anonymousId"] = _installId,
            ["timestamp"] = Timestamp(_time.GetUtcNow()),
            ["context"] = new JsonObject
            {
                ["app"] = new JsonObject { ["name"] = "Dorlatix", ["version"] = _options.AppVersion, ["build"] = _options.AppBuild },
                ["os"] = new JsonObject { ["name"] = "Windows", ["version"] = _options.OsVersion },
                ["device"] = new JsonObject { ["type"] = "desktop" },
                ["locale"] = _options.Locale,
                ["library"] = new JsonObject { ["name"] = "dorlatix-dotnet", ["version"] = "1" },
            },
            [field] = props,
        };
    }

    private static string Timestamp(DateTimeOffset at) =>
        at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Associates this device with a customer id: later messages carry it as the top-level
    /// <c>userId</c>, and an identify message is queued. Null, or anything without the <c>cus_</c>
    /// prefix, clears the association; setting the same id again is a no-op.
    /// </summary>
    public void SetUserId(string? id)
    {
        if (!_options.Enabled) return;
        var customer = id is not null && id.StartsWith(CustomerPrefix, StringComparison.Ordinal) ? id : null;
        bool flushNow;
        lock (_lock)
        {
            if (customer == _userId) return;
            _userId = customer;
            if (customer is null) return;
            flushNow = AddPending(Message("identify", "traits", null));
        }
        // Bring the next flush forward so the identify goes out soon; the timer then resumes
        // its regular FlushInterval.
        _timer?.Change(IdentifyFlushDelay, FlushInterval);
        if (flushNow) Flush();
    }

    /// <summary>Stamps the current association onto a message and queues it with the
    /// <see cref="MaxPending"/> cap; <c>true</c> when that filled the batch and the flush must run.</summary>
    private bool AddPending(JsonObject message)
    {
        if (_userId is { } user) message["userId"] = user;
        _pending.Add(message);
        if (_pending.Count > MaxPending)
            _pending.RemoveRange(0, _pending.Count - MaxPending);
        return _pending.Count >= BatchSize;
    }
}
