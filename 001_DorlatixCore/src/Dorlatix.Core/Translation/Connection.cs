using System.Buffers;
using System.Net.WebSockets;
using System.Threading.Channels;

namespace Dorlatix.Core.Translation;

/// <summary>
/// One WebSocket of a session. Sends go out in order from a queue of their own; each whole text
/// message received is parsed and handed to <see cref="MessageReceived"/>. The socket ending in
/// any way but <see cref="Cancel"/> is reported once through <see cref="Failed"/>, with the
/// server's close code when it sent one.
/// </summary>
internal sealed class Connection(ConnectRequest request, WebSocketConnector connect)
{
    private static int _count;

    private readonly int _number = Interlocked.Increment(ref _count);
    private readonly CancellationTokenSource _cancel = new();
    private readonly Channel<OutgoingMessage> _outgoing =
        Channel.CreateUnbounded<OutgoingMessage>(new UnboundedChannelOptions { SingleReader = true });
    private int _ended;

    /// <summary>The server's id for the session once <c>session.created</c> names it; the local number until then.</summary>
    public string Name => SessionId ?? "#" + _number;

    public string? SessionId { get; set; }

    public DateTimeOffset? ExpiresAt { get; set; }

    public bool IsReady { get; private set; }

    public DateTimeOffset ReadyAt { get; private set; } = DateTimeOffset.MinValue;

    public bool IsCancelled => _cancel.IsCancellationRequested;

    public Action<Connection, ServerMessage>? MessageReceived { get; init; }

    /// <summary>The socket failed or was closed by the server: the close code (if any) and a description.</summary>
    public Action<Connection, int?, string>? Failed { get; init; }

    /// <summary>The product's connector: a <see cref="ClientWebSocket"/> with the request's Authorization header.</summary>
    public static async Task<WebSocket> ConnectClientAsync(ConnectRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", request.Authorization);
        try
        {
            await socket.ConnectAsync(request.Uri, cancellationToken).ConfigureAwait(false);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    public void MarkReady(DateTimeOffset at)
    {
        IsReady = true;
        ReadyAt = at;
    }

    public void Start() => _ = RunAsync();

    /// <summary>Queues a message; one that can no longer go out is returned to the pool.</summary>
    public void Send(OutgoingMessage message)
    {
        if (IsCancelled || !_outgoing.Writer.TryWrite(message))
        {
            message.Return();
        }
    }

    /// <summary>Drops the socket without reporting a failure.</summary>
    public void Cancel()
    {
        Interlocked.Exchange(ref _ended, 1);
        _outgoing.Writer.TryComplete();
        _cancel.Cancel();
    }

    private async Task RunAsync()
    {
        WebSocket? socket = null;
        var sending = Task.CompletedTask;
        using var stopSending = CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token);
        try
        {
            socket = await connect(request, _cancel.Token).ConfigureAwait(false);
            sending = SendLoopAsync(socket, stopSending.Token);
            var (code, description) = await ReceiveLoopAsync(socket).ConfigureAwait(false);
            _outgoing.Writer.TryComplete();
            await sending.ConfigureAwait(false);
            await CloseQuietlyAsync(socket).ConfigureAwait(false);
            Fail(code, description);
        }
        catch (Exception e)
        {
            Fail(socket?.CloseStatus is { } status ? (int)status : null, e.Message);
        }
        finally
        {
            // The socket is done with either way: the send loop ends before what it left is returned.
            _outgoing.Writer.TryComplete();
            await stopSending.CancelAsync().ConfigureAwait(false);
            await sending.ConfigureAwait(false);
            socket?.Dispose();
            while (_outgoing.Reader.TryRead(out var left))
            {
                left.Return();
            }
        }
    }

    private async Task<(int? Code, string Description)> ReceiveLoopAsync(WebSocket socket)
    {
        var message = new ArrayBufferWriter<byte>(16 * 1024);
        while (true)
        {
            var result = await socket.ReceiveAsync(message.GetMemory(16 * 1024), _cancel.Token).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                var code = (int?)socket.CloseStatus;
                return (code, socket.CloseStatusDescription is { Length: > 0 } text ? text : "closed by the server");
            }

            message.Advance(result.Count);
            if (!result.EndOfMessage)
            {
                continue;
            }

            if (result.MessageType == WebSocketMessageType.Text && WireProtocol.Parse(message.WrittenSpan) is { } parsed)
            {
                MessageReceived?.Invoke(this, parsed);
            }
            message.ResetWrittenCount();
        }
    }

    private async Task SendLoopAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var message in _outgoing.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                try
                {
                    await socket.SendAsync(message.Memory, WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    message.Return();
                }
            }
        }
        catch (Exception e) when (e is WebSocketException or InvalidOperationException or OperationCanceledException or ObjectDisposedException)
        {
            // The receive side sees the same end and reports it.
        }
    }

    private async Task CloseQuietlyAsync(WebSocket socket)
    {
        try
        {
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, _cancel.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is WebSocketException or InvalidOperationException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    private void Fail(int? code, string description)
    {
        if (Interlocked.Exchange(ref _ended, 1) == 0)
        {
            Failed?.Invoke(this, code, description);
        }
    }
}
