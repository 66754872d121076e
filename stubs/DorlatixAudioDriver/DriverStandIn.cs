// Stands in for the Dorlatix Audio driver: serves its private channel on the driver's pipe,
// carries what the channel writes to the "Dorlatix Microphone" endpoint's streams and what the
// "Dorlatix Speaker" endpoint's streams play back to the channel, and keeps the cables' counters.
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace Dorlatix.AudioDriver;

/// <summary>
/// The driver's pipe and two cables, served until disposed. A connection either opens the channel
/// (one at a time: a second is answered "in use") or runs a stream on one of the two endpoints
/// (what the Windows-audio stand-in does while a program records "Dorlatix Microphone" or plays
/// into "Dorlatix Speaker"); any connection may ask for the status. Requests are an operation
/// byte, a 32-bit little-endian length and that many bytes; replies a result byte, a length and
/// the bytes; frames are 32-bit float mono at <see cref="SampleRate"/>.
/// </summary>
public sealed class DriverStandIn : IDisposable
{
    public const string PipeName = "DorlatixAudio";
    public const uint Version = 1;
    public const int SampleRate = 48000;

    private const byte OpenRequest = 1;
    private const byte WriteRequest = 2;
    private const byte ReadRequest = 3;
    private const byte StatusRequest = 4;
    private const byte StreamRequest = 5;
    private const byte Ok = 0;
    private const byte InUse = 1;

    private readonly Lock _lock = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly List<NamedPipeServerStream> _pipes = [];
    private readonly Cable _microphone = new(SampleRate);
    private readonly Cable _speaker = new(SampleRate);
    private readonly TextWriter _log;
    private readonly Task _accepting;
    private bool _channelOpen;

    private DriverStandIn(TextWriter? log)
    {
        _log = log ?? TextWriter.Null;
        _accepting = AcceptAsync(Listen());
    }

    /// <summary>Starts serving; the pipe is there when this returns.</summary>
    public static DriverStandIn Start(TextWriter? log = null) => new(log);

    /// <summary>Stops serving and ends every connection.</summary>
    public void Dispose()
    {
        using (_lock.EnterScope())
        {
            _stop.Cancel();
            foreach (var pipe in _pipes)
            {
                pipe.Dispose();
            }
            _pipes.Clear();
        }
        try
        {
            _accepting.Wait();
        }
        catch (AggregateException)
        {
        }
    }

    private NamedPipeServerStream Listen()
    {
        using (_lock.EnterScope())
        {
            _stop.Token.ThrowIfCancellationRequested();
            var pipe = new NamedPipeServerStream(
                PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            _pipes.Add(pipe);
            return pipe;
        }
    }

    private async Task AcceptAsync(NamedPipeServerStream pipe)
    {
        while (true)
        {
            await pipe.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
            var connected = pipe;
            pipe = Listen();
            new Thread(() => Serve(connected)) { IsBackground = true, Name = "driver stand-in connection" }.Start();
        }
    }

    private void Serve(NamedPipeServerStream pipe)
    {
        var channel = false;
        Cable? stream = null;
        var header = new byte[5];
        var request = new byte[4096];
        var reply = new byte[4096];
        try
        {
            while (true)
            {
                pipe.ReadExactly(header);
                var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(1));
                if (request.Length < length)
                {
                    request = new byte[length];
                }
                pipe.ReadExactly(request, 0, length);
                var frames = MemoryMarshal.Cast<byte, float>(request.AsSpan(0, length));
                var replied = 0;
                using (_lock.EnterScope())
                {
                    switch (header[0])
                    {
                        case OpenRequest when !channel && stream is null:
                            if (_channelOpen)
                            {
                                Reply(pipe, InUse, []);
                                return;
                            }
                            _channelOpen = channel = true;
                            BinaryPrimitives.WriteInt32LittleEndian(reply, SampleRate);
                            replied = 4;
                            break;
                        case StreamRequest when !channel && stream is null:
                            stream = request[0] == 0 ? _microphone : _speaker;
                            stream.Streams++;
                            break;
                        case WriteRequest when channel:
                            _microphone.Write(frames, _microphone.Streams > 0);
                            break;
                        case WriteRequest when stream == _speaker:
                            _speaker.Write(frames, _channelOpen);
                            break;
                        case ReadRequest when channel || stream == _microphone:
                            replied = BinaryPrimitives.ReadInt32LittleEndian(request) * sizeof(float);
                            if (reply.Length < replied)
                            {
                                reply = new byte[replied];
                            }
                            (channel ? _speaker : _microphone).Read(MemoryMarshal.Cast<byte, float>(reply.AsSpan(0, replied)));
                            break;
                        case StatusRequest:
                            BinaryPrimitives.WriteUInt32LittleEndian(reply, Version);
                            _microphone.WriteStatus(reply.AsSpan(4));
                            _speaker.WriteStatus(reply.AsSpan(4 + Cable.StatusSize));
                            replied = 4 + (2 * Cable.StatusSize);
                            break;
                        default:
                            return;
                    }
                }
                if (header[0] is OpenRequest or StreamRequest)
                {
                    _log.WriteLine(channel ? "channel opened" : $"stream started on {Endpoint(stream)}");
                }
                Reply(pipe, Ok, reply.AsSpan(0, replied));
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            // The other side closed the connection, or the driver stopped serving.
        }
        finally
        {
            using (_lock.EnterScope())
            {
                if (channel)
                {
                    _channelOpen = false;
                    _speaker.Clear();
                }
                if (stream is not null && --stream.Streams == 0 && stream == _microphone)
                {
                    _microphone.Clear();
                }
                _pipes.Remove(pipe);
            }
            pipe.Dispose();
            if (channel || stream is not null)
            {
                _log.WriteLine(channel ? "channel closed" : $"stream stopped on {Endpoint(stream)}");
            }
        }
    }

    private string Endpoint(Cable? cable) => cable == _microphone ? "Dorlatix Microphone" : "Dorlatix Speaker";

    private static void Reply(NamedPipeServerStream pipe, byte result, ReadOnlySpan<byte> payload)
    {
        Span<byte> header = stackalloc byte[5];
        header[0] = result;
        BinaryPrimitives.WriteInt32LittleEndian(header[1..], payload.Length);
        pipe.Write(header);
        pipe.Write(payload);
    }
}
