/*
 * Encodes outgoing JSON frames and decodes incoming ones. Append, SessionUpdate and SessionClose
 * each return an OutgoingMessage whose buffer is rented from the shared ArrayPool, so the caller
 * owns it and must return it. Parse turns one UTF-8 frame into a ServerMessage, filling fields
 * chosen by its "type". Malformed JSON, a missing type or wrongly typed values give null or empty
 * fields instead of an exception.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Text.Json;

namespace Dorlatix.Core.Translation;

internal sealed record ServerMessage(string Type)
{
	public string? SessionId { get; init; }
	public double? ExpiresAt { get; init; }
	public string? Delta { get; init; }
	public byte[]? Audio { get; init; }
	public int? SecondsRemaining { get; init; }
	public string? ErrorMessage { get; init; }
}

// The audio encoder takes a span and writes directly into a pooled buffer — no
// intermediate byte[] round-trip and no string materialization on the hot path.
internal static class WireProtocol
{
	// The literal bytes that bracket the base64 payload in every append frame.
	private static ReadOnlySpan<byte> AppendPrefix
		=> "{\"type\":\"session.input_audio_buffer.append\",\"audio\":\""u8;

	private static ReadOnlySpan<byte> AppendSuffix => "\"}"u8;

	/// <summary>
	/// The size is an upper bound; for example, 4800 PCM bytes encode to 6400 base64 bytes, plus
	/// the prefix and 2 suffix bytes. Rent may hand back a larger array, so Length records the real
	/// end.
	/// </summary>
	public static OutgoingMessage Append(ReadOnlySpan<byte> pcm16)
	{
		// Encode straight into the buffer that is rented — no intermediate
		// byte[] blob.
		int maximum = AppendPrefix.Length
			+ Base64.GetMaxEncodedToUtf8Length(pcm16.Length)
			+ AppendSuffix.Length;
		byte[] buffer = ArrayPool<byte>.Shared.Rent(maximum);
		AppendPrefix.CopyTo(buffer);
		// Final-block encoding writes padding, and `written` is the exact encoded length used to
		// place the suffix.
		Base64.EncodeToUtf8(pcm16,
			buffer.AsSpan(AppendPrefix.Length),
			out _, out int written);
		int end = AppendPrefix.Length + written;
		AppendSuffix.CopyTo(buffer.AsSpan(end));
		return new OutgoingMessage(buffer, end + AppendSuffix.Length);
	}

	public static OutgoingMessage SessionUpdate(TranslationOptions options)
		=> Write(writer =>
		{
			writer.WriteString("type", "session.update");
			writer.WriteStartObject("session");
			writer.WriteStartObject("audio");
			writer.WriteStartObject("input");
			string? noiseReduction = options.NoiseReduction;
			if (noiseReduction is not null)
			{
				writer.WriteStartObject("noise_reduction");
				writer.WriteString("type", noiseReduction);
				writer.WriteEndObject();
			}
			else
			{
				// A null option is sent as an explicit JSON null rather than omitted.
				writer.WriteNull("noise_reduction");
			}
			if (options.TranscribeInput)
			{
				writer.WriteStartObject("transcription");
				writer.WriteString("model", "gpt-realtime-whisper");
				writer.WriteEndObject();
			}
			// Closes "input". After "output", the two remaining closes end "audio" and "session".
			// Write adds the outer object.
			writer.WriteEndObject();
			writer.WriteStartObject("output");
			writer.WriteString("language", options.TargetLanguage);
			writer.WriteEndObject();
			writer.WriteEndObject();
			writer.WriteEndObject();
		});

	public static OutgoingMessage SessionClose()
		=> Write(writer => writer.WriteString("type", "session.close"));

	// ── Inbound ────────────────────────────────────────────────────────────────

	public static ServerMessage? Parse(ReadOnlySpan<byte> utf8)
	{
		try
		{
			Utf8JsonReader reader = new(utf8);
			using JsonDocument document = JsonDocument.ParseValue(ref reader);
			JsonElement root = document.RootElement;
			// If "type" is JSON null, GetString returns null and the frame is rejected. If it is
			// not a string, GetString throws InvalidOperationException, which the filter below
			// turns into null.
			if (root.ValueKind != JsonValueKind.Object
				|| !root.TryGetProperty("type", out JsonElement typeElement)
				|| typeElement.GetString() is not { } type)
			{
				return null;
			}
			// Unknown types fall through to the default arm, which keeps only a string "delta" if
			// present.
			return type switch
			{
				"session.created" => ParseCreated(type, root),
				"session.output_audio.delta" => new ServerMessage(type)
				{
					Audio = Base64Delta(root),
				},
				"dorlatix.balance" => new ServerMessage(type)
				{
					SecondsRemaining = Integer(root, "seconds_remaining"),
				},
				"error" => new ServerMessage(type)
				{
					ErrorMessage = ErrorText(root),
				},
				_ => new ServerMessage(type)
				{
					Delta = String(root, "delta"),
				},
			};
		}
		catch (Exception exception) when (exception is JsonException or InvalidOperationException)
		{
			return null;
		}
	}

	private static ServerMessage ParseCreated(string type, JsonElement root)
	{
		if (!root.TryGetProperty("session", out JsonElement session)
			|| session.ValueKind != JsonValueKind.Object)
		{
			// A created message without a session object still returns, carrying only its type.
			return new ServerMessage(type);
		}
		double? expiresAt = session.TryGetProperty("expires_at", out JsonElement expiresElement)
			&& expiresElement.ValueKind == JsonValueKind.Number
			? expiresElement.GetDouble()
			: null;
		return new ServerMessage(type)
		{
			SessionId = String(session, "id"),
			ExpiresAt = expiresAt,
		};
	}

	private static byte[]? Base64Delta(JsonElement root)
	{
		// Invalid base64 yields null instead of throwing.
		return root.TryGetProperty("delta", out JsonElement element)
			&& element.ValueKind == JsonValueKind.String
			&& element.TryGetBytesFromBase64(out byte[]? bytes)
				? bytes
				: null;
	}

	private static string? String(JsonElement element, string name)
		=> element.TryGetProperty(name, out JsonElement value)
			&& value.ValueKind == JsonValueKind.String
				? value.GetString()
				: null;

	/// <summary>
	/// A string such as "42" becomes 42. A non-integral number such as 12.7 becomes 12, and -3.9
	/// becomes -3.
	/// </summary>
	private static int? Integer(JsonElement element, string name)
		=> element.TryGetProperty(name, out JsonElement value)
			? value.ValueKind switch
			{
				JsonValueKind.String => int.TryParse(value.GetString(), out int number) ? number : null,
				// Numbers that are not exact integers are truncated.
				JsonValueKind.Number => value.TryGetInt32(out int number) ? number : (int)value.GetDouble(),
				_ => null,
			}
			: null;

	private static string? ErrorText(JsonElement root)
	{
		// Without an error object holding a string message, the whole raw frame becomes the error
		// text.
		return root.TryGetProperty("error", out JsonElement error)
			&& error.ValueKind == JsonValueKind.Object
			&& String(error, "message") is { } message
				? message
				: root.GetRawText();
	}

	private static OutgoingMessage Write(Action<Utf8JsonWriter> body)
	{
		ArrayBufferWriter<byte> output = new(256);
		// Disposing the writer flushes it; WrittenCount is read only after that, so no bytes are
		// lost.
		using (Utf8JsonWriter writer = new(output))
		{
			writer.WriteStartObject();
			body(writer);
			writer.WriteEndObject();
		}
		// The growable writer's bytes are copied into a pooled array so every outgoing frame has
		// the same rent/return ownership.
		byte[] buffer = ArrayPool<byte>.Shared.Rent(output.WrittenCount);
		output.WrittenSpan.CopyTo(buffer);
		return new OutgoingMessage(buffer, output.WrittenCount);
	}
}
