using System;

namespace Dorlatix.Core.Translation;

/// <summary>
/// An event raised by the translator.
/// </summary>
public abstract record TranslatorEvent
{
	/// <summary>
	/// The constructor is private, so types outside this record cannot derive through it. The
	/// nested records below can still call it, because nested types can use the private members of
	/// the type that contains them. A new event kind therefore belongs here as another nested
	/// record. Code that switches over these types still needs a default arm, since the compiler
	/// does not treat this set of event kinds as closed.
	/// </summary>
	private TranslatorEvent()
	{
	}

	/// <summary>
	/// Indicates the translator has changed state.
	/// </summary>
	/// <param name="State">New state the translator is in.</param>
	/// <param name="Message">Status or error message.</param>
	public sealed record StateChanged(TranslatorState State, string? Message) : TranslatorEvent;

	/// <summary>
	/// Indicates a transcript line. A given utterance may fire multiple times;
	/// upstream clients simply overwrite the text.
	/// </summary>
	/// <param name="Direction">Direction the transcript represents.</param>
	/// <param name="Kind">Transcript stream.</param>
	/// <param name="Text">Transcript text.</param>
	public sealed record Transcript(Direction Direction, TranscriptKind Kind, string Text) : TranslatorEvent;

	/// <summary>
	/// Indicates our balance has changed. Note that we don't currently pay attention to
	/// this except for displaying it.
	/// </summary>
	/// <param name="SecondsRemaining">Balance in seconds.</param>
	public sealed record Balance(int SecondsRemaining) : TranslatorEvent;

	/// <summary>
	/// Fires when either party is retranslating a buffer.
	/// </summary>
	/// <param name="Direction">Direction being handled.</param>
	/// <param name="Waiting">True if waiting.</param>
	public sealed record WaitingForTranslation(Direction Direction, bool Waiting) : TranslatorEvent;

	/// <summary>
	/// Fires when the API signs us out. Intentionally does not include a message for this
	/// as is undocumented/.
	/// </summary>
	public sealed record SignedOut : TranslatorEvent;

	/// <summary>
	/// Fires when we receive our first audio event on a session.
	/// </summary>
	/// <param name="Direction">Direction receiving.</param>
	/// <param name="Latency">Time between starting the call and receiving the first audio.</param>
	public sealed record FirstAudio(Direction Direction, TimeSpan Latency) : TranslatorEvent;

	/// <summary>
	/// Fires when the device is unplugged or removed out from under us.
	/// </summary>
	/// <param name="Direction">Direction being handled.</param>
	public sealed record DeviceLost(Direction Direction) : TranslatorEvent;

	/// <summary>
	/// Fires when a device has reconnected and we've set things back up.
	/// </summary>
	/// <param name="Direction">Direction being handled.</param>
	public sealed record DeviceRestarted(Direction Direction) : TranslatorEvent;

	/// <summary>
	/// Fires on session start/stop. Reports which virtual devices are currently not
	/// routed to anything (no other app's capture/output device is set to them).
	/// Direction values aren't enough, since "Output" doesn't say whether it's
	/// a physical speaker or a virtual cable.
	/// </summary>
	/// <param name="Microphone">True if the virtual microphone is unrouted.</param>
	/// <param name="Speaker">True if the virtual speaker cable is unrouted.</param>
	public sealed record VirtualDevicesUnused(bool Microphone, bool Speaker) : TranslatorEvent;
}
