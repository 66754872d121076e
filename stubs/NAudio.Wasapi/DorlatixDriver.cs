// Stands in for what Windows shows of the Dorlatix Audio driver: the endpoints "Dorlatix Microphone"
// and "Dorlatix Speaker", listed while the driver stand-in serves its pipe, and their streams, which
// carry audio to and from the driver's cables over that pipe.
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace NAudio.Wasapi.StandIn;

/// <summary>The driver's two endpoints and whether the driver serves.</summary>
internal static class DorlatixDriver
{
    public const string PipeName = "DorlatixAudio";
    private static readonly TimeSpan Retry = TimeSpan.FromMilliseconds(500);

    public static readonly StandInEndpoint Microphone = new()
    {
        Id = "{0.0.1.00000000}.{5d0e7a31-9c4b-4f7e-8a21-d0a1a7000001}",
        Name = "Dorlatix Microphone",
        Flow = DataFlow.Capture,
    };

    public static readonly StandInEndpoint Speaker = new()
    {
        Id = "{0.0.0.00000000}.{5d0e7a31-9c4b-4f7e-8a21-d0a1a7000002}",
        Name = "Dorlatix Speaker",
        Flow = DataFlow.Render,
    };

    public static StandInEndpoint[] Endpoints { get; } = [Microphone, Speaker];

    /// <summary>
    /// Whether the driver serves now; from then on <paramref name="serves"/> hears each change. An idle
    /// connection tells when the driver stops; while it is away, it is looked for twice a second.
    /// </summary>
    public static bool Watch(Action<bool> serves)
    {
        var pipe = TryConnect();
        var servesNow = pipe is not null;
        new Thread(() =>
        {
            while (true)
            {
                if (pipe is not null)
                {
                    try
                    {
                        pipe.ReadByte();
                    }
                    catch (IOException)
                    {
                    }
                    pipe.Dispose();
                    serves(false);
                }
                while ((pipe = TryConnect()) is null)
                {
                    Thread.Sleep(Retry);
                }
                serves(true);
            }
        })
        { IsBackground = true, Name = "stand-in Dorlatix driver watch" }.Start();
        return servesNow;
    }

    public static NamedPipeClientStream? TryConnect()
    {
        var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
        try
        {
            pipe.Connect(0);
            return pipe;
        }
        catch (Exception e) when (e is TimeoutException or IOException)
        {
            pipe.Dispose();
            return null;
        }
    }
}

/// <summary>A stream on one of the driver's endpoints, counted by the driver as running until disposed.</summary>
internal sealed class DorlatixDriverStream : IDisposable
{
    private const int DeviceInvalidated = unchecked((int)0x8889_0004);
    private readonly NamedPipeClientStream _pipe;

    private DorlatixDriverStream(byte cable)
    {
        _pipe = DorlatixDriver.TryConnect() ?? throw new AudioDeviceDisconnectedException(DeviceInvalidated);
        Call(5, [cable], []);
    }

    /// <summary>A stream on the endpoint, or null when it is not one of the driver's.</summary>
    public static DorlatixDriverStream? Open(string endpointId) =>
        endpointId == DorlatixDriver.Microphone.Id ? new(0)
        : endpointId == DorlatixDriver.Speaker.Id ? new(1)
        : null;

    /// <summary>Fills the frames with what the channel wrote into the microphone cable.</summary>
    public void Capture(Span<float> frames)
    {
        Span<byte> count = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(count, frames.Length);
        Call(3, count, MemoryMarshal.AsBytes(frames));
    }

    /// <summary>Writes what is played into the speaker cable.</summary>
    public void Render(ReadOnlySpan<float> frames) => Call(2, MemoryMarshal.AsBytes(frames), []);

    public void Dispose() => _pipe.Dispose();

    private void Call(byte operation, ReadOnlySpan<byte> payload, Span<byte> reply)
    {
        Span<byte> header = stackalloc byte[5];
        header[0] = operation;
        BinaryPrimitives.WriteInt32LittleEndian(header[1..], payload.Length);
        try
        {
            _pipe.Write(header);
            _pipe.Write(payload);
            _pipe.ReadExactly(header);
            _pipe.ReadExactly(reply[..BinaryPrimitives.ReadInt32LittleEndian(header[1..])]);
        }
        catch (IOException)
        {
            throw new AudioDeviceDisconnectedException(DeviceInvalidated);
        }
    }
}
