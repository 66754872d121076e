using System.Buffers.Binary;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace Dorlatix.Core.Audio;

/// <summary>
/// The channel to the Dorlatix Audio driver over its pipe. Each call is one request and its reply:
/// a request is an operation byte, a 32-bit little-endian length and that many bytes; a reply is a
/// result byte, a length and the bytes. Frames travel as 32-bit floats. Calls from several threads
/// are taken one at a time; a broken pipe surfaces as <see cref="IOException"/>.
/// </summary>
public sealed class DorlatixAudioDriverChannel : IDorlatixAudioChannel
{
    private const byte OpenRequest = 1;
    private const byte WriteRequest = 2;
    private const byte ReadRequest = 3;
    private const byte StatusRequest = 4;
    private const byte InUse = 1;
    private const int CableStatusSize = 32;

    private readonly NamedPipeClientStream _pipe;
    private readonly Lock _lock = new();

    internal DorlatixAudioDriverChannel(NamedPipeClientStream pipe)
    {
        _pipe = pipe;
        Span<byte> rate = stackalloc byte[4];
        Call(OpenRequest, [], rate);
        SampleRate = BinaryPrimitives.ReadInt32LittleEndian(rate);
    }

    /// <inheritdoc />
    public int SampleRate { get; }

    /// <inheritdoc />
    public DorlatixAudioStatus GetStatus()
    {
        Span<byte> reply = stackalloc byte[4 + (2 * CableStatusSize)];
        Call(StatusRequest, [], reply);
        return new DorlatixAudioStatus(
            BinaryPrimitives.ReadUInt32LittleEndian(reply),
            Cable(reply.Slice(4, CableStatusSize)),
            Cable(reply.Slice(4 + CableStatusSize, CableStatusSize)));
    }

    /// <inheritdoc />
    public void WriteMicrophone(ReadOnlySpan<float> frames) => Call(WriteRequest, MemoryMarshal.AsBytes(frames), []);

    /// <inheritdoc />
    public void ReadSpeaker(Span<float> frames)
    {
        Span<byte> count = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(count, frames.Length);
        Call(ReadRequest, count, MemoryMarshal.AsBytes(frames));
    }

    /// <summary>Closes the channel, freeing it for another program.</summary>
    public void Dispose() => _pipe.Dispose();

    private static DorlatixAudioCableStatus Cable(ReadOnlySpan<byte> bytes) => new(
        BinaryPrimitives.ReadUInt64LittleEndian(bytes),
        BinaryPrimitives.ReadUInt64LittleEndian(bytes[8..]),
        BinaryPrimitives.ReadUInt32LittleEndian(bytes[16..]),
        BinaryPrimitives.ReadUInt32LittleEndian(bytes[20..]),
        BinaryPrimitives.ReadUInt32LittleEndian(bytes[24..]),
        BinaryPrimitives.ReadUInt32LittleEndian(bytes[28..]));

    // Sends one request and reads its reply into the start of the given span.
    private void Call(byte operation, ReadOnlySpan<byte> payload, Span<byte> reply)
    {
        Span<byte> header = stackalloc byte[5];
        using (_lock.EnterScope())
        {
            header[0] = operation;
            BinaryPrimitives.WriteInt32LittleEndian(header[1..], payload.Length);
            _pipe.Write(header);
            _pipe.Write(payload);
            _pipe.ReadExactly(header);
            var length = BinaryPrimitives.ReadInt32LittleEndian(header[1..]);
            if (header[0] == InUse)
            {
                throw new UnauthorizedAccessException("the Dorlatix Audio driver is in use by another program");
            }
            if (length > reply.Length)
            {
                throw new InvalidDataException($"the Dorlatix Audio driver answered {length} bytes where {reply.Length} fit");
            }
            _pipe.ReadExactly(reply[..length]);
        }
    }
}
