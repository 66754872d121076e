// Stands in for the Dorlatix relay (/v1/translate) and for OpenAI's realtime translation endpoint
// that the own-key path speaks. It does not translate: it plays back the audio it receives and
// describes each turn of speech by its length; the relay bills every second of audio it receives.
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dorlatix.Service;

/// <summary>The translation WebSockets: the relay, billed to the token's account, and the own-key realtime path.</summary>
public static class Relay
{
    private const int SampleRate = 24_000;
    private const double SpeechDbfs = -35;
    private const int UnauthorizedCode = 4401;
    private const int MinutesExhaustedCode = 4402;

    /// <summary>Maps <c>/v1/translate</c> and <c>/v1/realtime/translations</c>.</summary>
    public static WebApplication MapRelay(this WebApplication app)
    {
        ArgumentNullException.ThrowIfNull(app);
        app.UseWebSockets();
        app.Map("/v1/translate", (HttpContext context, Accounts accounts) => ServeAsync(context, accounts, relay: true));
        app.Map("/v1/realtime/translations", (HttpContext context, Accounts accounts) => ServeAsync(context, accounts, relay: false));
        return app;
    }

    private static async Task ServeAsync(HttpContext context, Accounts accounts, bool relay)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            return;
        }

        var bearer = context.Request.Headers.Authorization.ToString();
        var credential = bearer.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? bearer["Bearer ".Length..].Trim() : null;
        if (!relay && credential?.StartsWith("sk-", StringComparison.Ordinal) != true)
        {
            // OpenAI refuses a bad key at the handshake.
            context.Response.StatusCode = 401;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var account = relay ? accounts.ByToken(context.Request.Query["token"].FirstOrDefault() ?? credential) : null;
        if (relay && account is null)
        {
            await CloseAsync(socket, UnauthorizedCode, "unknown token");
            return;
        }
        if (account is not null && accounts.Snapshot(account).SecondsRemaining <= 0)
        {
            await CloseAsync(socket, MinutesExhaustedCode, "no minutes left");
            return;
        }

        var session = new Session(socket, context.Request.Query["to"].FirstOrDefault() ?? "en");
        var expiresAt = DateTimeOffset.UtcNow.AddMinutes(30).ToUnixTimeSeconds();
        await session.SendAsync(new { type = "session.created", session = new { id = "sess_" + RandomNumberGenerator.GetHexString(16, true), expires_at = expiresAt } });
        if (account is not null)
        {
            await session.SendAsync(new { type = "session.updated" });
            await session.SendAsync(new { type = "dorlatix.balance", seconds_remaining = accounts.Snapshot(account).SecondsRemaining });
        }

        long unbilled = 0;
        while (await session.ReceiveAsync() is { } message)
        {
            var root = message.RootElement;
            switch (root.TryGetProperty("type", out var type) ? type.GetString() : null)
            {
                case "session.update":
                    if (root.TryGetProperty("session", out var settings)
                        && settings.TryGetProperty("audio", out var audio)
                        && audio.TryGetProperty("output", out var output)
                        && output.TryGetProperty("language", out var language))
                    {
                        session.Language = language.GetString() ?? session.Language;
                    }
                    await session.SendAsync(new { type = "session.updated" });
                    break;
                case "session.close":
                    await session.SendAsync(new { type = "session.closed" });
                    await CloseAsync(socket, (int)WebSocketCloseStatus.NormalClosure, "closed");
                    return;
                case "session.input_audio_buffer.append" when root.TryGetProperty("audio", out var appended):
                    var pcm = appended.GetBytesFromBase64();
                    await session.AnswerAsync(pcm);
                    if (account is null)
                    {
                        break;
                    }
                    unbilled += pcm.Length / 2;
                    for (; unbilled >= SampleRate; unbilled -= SampleRate)
                    {
                        accounts.Update(account, charged => charged.SecondsRemaining = Math.Max(0, charged.SecondsRemaining - 1));
                        var remaining = accounts.Snapshot(account).SecondsRemaining;
                        await session.SendAsync(new { type = "dorlatix.balance", seconds_remaining = remaining });
                        if (remaining == 0)
                        {
                            await CloseAsync(socket, MinutesExhaustedCode, "no minutes left");
                            return;
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>Sends the close frame and waits a little for the client's.</summary>
    private static async Task CloseAsync(WebSocket socket, int code, string reason)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            await socket.CloseOutputAsync((WebSocketCloseStatus)code, reason, timeout.Token);
            var buffer = new byte[4096];
            while ((await socket.ReceiveAsync(buffer, timeout.Token)).MessageType != WebSocketMessageType.Close)
            {
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
        }
    }

    /// <summary>One connection's wire and its current turn of speech.</summary>
    private sealed class Session(WebSocket socket, string language)
    {
        private readonly MemoryStream _received = new();
        private long _turnSamples;

        public string Language { get; set; } = language;

        public Task SendAsync(object message) =>
            socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);

        /// <summary>The next whole text message, or null once the client has gone.</summary>
        public async Task<JsonDocument?> ReceiveAsync()
        {
            var buffer = new byte[16 * 1024];
            _received.SetLength(0);
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return null;
                    }
                    _received.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        return JsonDocument.Parse(_received.ToArray());
                    }
                }
            }
            catch (WebSocketException)
            {
                return null;
            }
        }

        /// <summary>Plays the audio back; the first quiet chunk after speech ends the turn and transcribes it.</summary>
        public async Task AnswerAsync(byte[] pcm)
        {
            await SendAsync(new { type = "session.output_audio.delta", delta = Convert.ToBase64String(pcm) });
            if (Dbfs(MemoryMarshal.Cast<byte, short>(pcm)) > SpeechDbfs)
            {
                _turnSamples += pcm.Length / 2;
                return;
            }
            if (_turnSamples == 0)
            {
                return;
            }

            var seconds = (_turnSamples / (double)SampleRate).ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
            _turnSamples = 0;
            await SendAsync(new { type = "session.input_transcript.delta", delta = $"{seconds} s of speech" });
            await SendAsync(new { type = "session.output_transcript.delta", delta = $"{seconds} s of speech, in {Language}" });
        }

        private static double Dbfs(ReadOnlySpan<short> samples)
        {
            double sum = 0;
            foreach (var sample in samples)
            {
                sum += (double)sample * sample;
            }
            return samples.IsEmpty || sum == 0 ? double.NegativeInfinity : 10 * Math.Log10(sum / samples.Length / (32768.0 * 32768.0));
        }
    }
}
