/*
 * Declares the exception for translator setup failures and the pooled outgoing frame. Memory
 * exposes only the first Length bytes of the rented buffer. Return gives the array back, after
 * which neither Buffer nor Memory should be used.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;

namespace Dorlatix.Core.Translation;
public sealed class TranslatorSetupException(string message) : Exception(message);

// An outgoing frame; Buffer is pooled and Return()s to pool.
internal readonly record struct OutgoingMessage(byte[] Buffer, int Length)
{
	public ReadOnlyMemory<byte> Memory => Buffer.AsMemory(0, Length);
	public void Return() => ArrayPool<byte>.Shared.Return(Buffer);
}
