using System.Collections.Concurrent;
using System.Net.WebSockets;
using Dorlatix.Core.Dsp;
using Dorlatix.Core.Translation;

namespace Dorlatix.Tests.Translation;

public class TranslationSessionTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    /// <summary>Connects wherever the session asks, on the stand-in's origin instead.</summary>
    internal static WebSocketConnector To(string origin, Action<WebSocket>? opened = null) => async (request, cancellationToken) =>
    {
        var local = new Uri(origin);
        var uri = new UriBuilder(request.Uri) { Scheme = "ws", Host = local.Host, Port = local.Port }.Uri;
        var socket = await Connection.ConnectClientAsync(request with { Uri = uri }, cancellationToken);
        opened?.Invoke(socket);
        return socket;
    };

    static TranslationSession Session(TranslationCredential credential, WebSocketConnector connect) =>
        new(credential, new TranslationOptions("es"), "test", null, connect, (_, _) => throw new InvalidOperationException("no key check"));

    static EventLog<SessionEvent> Events(TranslationSession session)
    {
        var events = new EventLog<SessionEvent>();
        session.EventRaised += events.Add;
        return events;
    }

    static byte[] Pcm(float amplitude, double seconds)
    {
        var samples = Enumerable.Range(0, (int)(TranslationSession.SampleRate * seconds))
            .Select(i => amplitude * MathF.Sin(2 * MathF.PI * 440 * i / TranslationSession.SampleRate)).ToArray();
        var bytes = new byte[samples.Length * 2];
        Pcm16.Encode(samples, bytes);
        return bytes;
    }

    [Fact]
    public async Task A_relay_session_becomes_ready_and_answers_speech_with_audio_both_transcripts_and_a_balance()
    {
        var token = await service.TrialTokenAsync();
        service.SetAccount(token, account => account.SecondsRemaining = 60);
        await using var session = Session(new TranslationCredential.DorlatixToken(token), To(service.Origin));
        var events = Events(session);

        session.Start();
        await events.WaitFor<SessionEvent.Ready>();
        var speech = Pcm(0.5f, 1.2);
        for (var offset = 0; offset < speech.Length; offset += 4800)
            session.AppendAudio(speech.AsSpan(offset, Math.Min(4800, speech.Length - offset)));
        session.AppendAudio(Pcm(0, 0.1));

        Assert.Equal("1.2 s of speech", (await events.WaitFor<SessionEvent.InputTranscript>()).Single().Text);
        Assert.Equal("1.2 s of speech, in es", (await events.WaitFor<SessionEvent.OutputTranscript>()).Single().Text);
        Assert.Equal(speech.Length + 4800, (await events.WaitFor<SessionEvent.OutputAudio>(13)).Sum(audio => audio.Pcm16.Length));
        Assert.Equal([60, 59], (await events.WaitFor<SessionEvent.Balance>(2)).Select(balance => balance.SecondsRemaining));
        await session.StopAsync();
        Assert.IsType<SessionEvent.Closed>(events.Seen.Last());
    }

    [Fact]
    public async Task An_account_without_minutes_is_closed_with_4402_and_the_session_passes_through()
    {
        await using var session = Session(new TranslationCredential.DorlatixToken(await service.TrialTokenAsync()), To(service.Origin));
        var events = Events(session);

        session.Start();

        await events.WaitFor<SessionEvent.Passthrough>();
    }

    [Fact]
    public async Task An_unknown_token_is_closed_with_4401_and_signs_out()
    {
        await using var session = Session(new TranslationCredential.DorlatixToken("dlx_unknown"), To(service.Origin));
        var events = Events(session);

        session.Start();

        await events.WaitFor<SessionEvent.SignedOut>();
    }

    [Fact]
    public async Task An_own_key_session_that_loses_its_socket_reconnects_and_is_ready_again()
    {
        var sockets = new ConcurrentQueue<WebSocket>();
        await using var session = Session(new TranslationCredential.OpenAiKey("sk-test-0123456789abcdef"), To(service.Origin, sockets.Enqueue));
        var events = Events(session);

        session.Start();
        await events.WaitFor<SessionEvent.Ready>();
        Assert.True(sockets.TryPeek(out var first));
        first.Abort();

        Assert.Equal(1, (await events.WaitFor<SessionEvent.Reconnecting>()).Single().Attempt);
        await events.WaitFor<SessionEvent.Ready>(2);
        Assert.Equal(2, sockets.Count);
    }
}
