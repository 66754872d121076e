using Dorlatix.Core.Api;
using Dorlatix.Core.Audio;

namespace Dorlatix.App.Services;

/// <summary>
/// How a thrown exception turns into what the person is shown.
///
/// <para><see cref="Text(FailureReason, string)"/> is the only place the
/// sentences live; every caller goes through it, so no two of them can
/// disagree.</para>
/// </summary>
public static class Failure
{
    /// <summary>
    /// The reason for an exception: a typed exception where there is one, the
    /// message's wording otherwise.
    /// </summary>
    /// <param name="error">The failure to classify.</param>
    public static FailureReason Classify(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        // Arms are tried top to bottom, so the status-specific DorlatixApiException arms must stay
        // above the bare one. Status 0 (no response) is Offline, 429 is RateLimited, and anything
        // from 500 up is ServerError. Every other status, such as 400 or 404, is classified by its
        // message. HttpRequestException, TaskCanceledException and TimeoutException all read as
        // Offline. Anything unmatched falls to FromMessage, whose arms are order-sensitive as
        // well. A message naming the virtual audio device is settled there before any later
        // wording is checked, and it counts as the speaker only when the quoted cable output name
        // appears. A new FailureReason needs an arm in Token and Text as well, or it logs as
        // "unknown" and shows the caller's fallback.
        return error switch
        {
            SignedOutException => FailureReason.SignedOut,
            DorlatixApiException { Status: 0 } => FailureReason.Offline,
            DorlatixApiException { Status: 429 } => FailureReason.RateLimited,
            DorlatixApiException { Status: >= 500 } => FailureReason.ServerError,
            DorlatixApiException => FromMessage(error.Message),
            HttpRequestException or TaskCanceledException or TimeoutException => FailureReason.Offline,
            AudioDeviceNotFoundException => FailureReason.DeviceNotFound,
            AmbiguousAudioDeviceException => FailureReason.DeviceAmbiguous,
            AudioServiceUnavailableException => FailureReason.AudioService,
            AudioDeviceBusyException => FailureReason.DeviceBusy,
            MicrophoneAccessDeniedException => FailureReason.MicrophoneDenied,
            AudioDeviceLostException => FailureReason.DeviceLost,
            UnsupportedFormatException => FailureReason.UnsupportedFormat,
            _ => FromMessage(error.Message),
        };
    }

    /// <summary>
    /// The reason a message's wording points to, for failures that arrive as
    /// a message only.
    /// </summary>
    /// <param name="message">The message to match against the platform's wording.</param>
    public static FailureReason FromMessage(string? message) => message switch
    {
        null or "" => FailureReason.Unknown,
        _ when Has(message, "the virtual audio device") =>
            Has(message, "\"Hi-Fi Cable Output\"") ? FailureReason.DorlatixSpeakerMissing : FailureReason.DorlatixMicrophoneMissing,
        _ when Has(message, "cannot be both a Dorlatix virtual device") => FailureReason.SameDevice,
        _ when Has(message, "choose a speaker that is not your microphone's cable") => FailureReason.CableLoop,
        _ when Has(message, "no microphone is connected") || Has(message, "no speakers or headphones are connected")
            => FailureReason.DeviceNotFound,
        _ when Has(message, "OpenAI rejected the API key") => FailureReason.KeyRejected,
        _ when Has(message, "in exclusive mode") => FailureReason.DeviceBusy,
        _ when Has(message, "access to ") && Has(message, "was denied") => FailureReason.MicrophoneDenied,
        _ when Has(message, "could not reopen the") || Has(message, "was disconnected or reconfigured")
            => FailureReason.DeviceLost,
        _ when Has(message, "unsupported audio device format") => FailureReason.UnsupportedFormat,
        _ when Has(message, "the Windows audio service did not answer") => FailureReason.AudioService,
        _ => FailureReason.Unknown,
    };

    /// <summary>
    /// The fixed token for <paramref name="reason"/>, for the log in place of
    /// an exception message that may carry a path with the user name in it.
    /// </summary>
    /// <param name="reason">The classified failure.</param>
    public static string Token(FailureReason reason) => reason switch
    {
        FailureReason.Offline => "offline",
        FailureReason.ServerError => "server error",
        FailureReason.RateLimited => "rate limited",
        FailureReason.TrialUnavailable => "trial unavailable",
        FailureReason.CodeNotRecognized => "code not recognized",
        FailureReason.SignedOut => "signed out",
        FailureReason.KeyRejected => "key rejected",
        FailureReason.DorlatixMicrophoneMissing => "dorlatix microphone missing",
        FailureReason.DorlatixSpeakerMissing => "dorlatix speaker missing",
        FailureReason.SameDevice => "same device",
        FailureReason.CableLoop => "cable loop",
        FailureReason.DeviceNotFound => "device not found",
        FailureReason.DeviceAmbiguous => "device ambiguous",
        FailureReason.AudioService => "audio service",
        FailureReason.DeviceBusy => "device busy",
        FailureReason.MicrophoneDenied => "microphone denied",
        FailureReason.DeviceLost => "device lost",
        FailureReason.UnsupportedFormat => "unsupported format",
        _ => "unknown",
    };

    /// <summary>
    /// The sentence the person is shown, whichever screen is showing it.
    /// </summary>
    /// <param name="reason">The classified failure.</param>
    /// <param name="fallback">What to show when the failure has no sentence of
    /// its own, which is the caller's subject ("The call failed").</param>
    public static string Text(FailureReason reason, string fallback) => reason switch
    {
        FailureReason.Offline => L10n.Get("Dorlatix can’t reach the internet. Check your connection and try again."),
        FailureReason.ServerError => L10n.Get("Dorlatix couldn’t reach its server. Try again in a moment."),
        FailureReason.RateLimited => L10n.Get("Too many tries. Wait a few minutes and try again."),
        FailureReason.TrialUnavailable => L10n.Get("The free trial isn’t available on this network right now."),
        FailureReason.CodeNotRecognized => L10n.Get("Dorlatix doesn’t recognize that code. Check the email we sent you."),
        FailureReason.KeyRejected => L10n.Get("OpenAI did not accept the key."),
        FailureReason.DorlatixMicrophoneMissing => L10n.Get("Dorlatix Microphone is missing."),
        FailureReason.DorlatixSpeakerMissing => L10n.Get("Dorlatix Speaker is missing."),
        FailureReason.SameDevice or FailureReason.CableLoop or FailureReason.UnsupportedFormat
            => L10n.Get("That device can’t be used as your microphone or speaker."),
        FailureReason.DeviceNotFound or FailureReason.DeviceLost
            => L10n.Get("Your microphone or speaker isn’t connected. Choose another and try again."),
        FailureReason.DeviceAmbiguous => L10n.Get("Choose a microphone and speaker, then press Start Translating."),
        FailureReason.AudioService => L10n.Get("The Windows audio service isn’t responding. Restart your PC and try again."),
        FailureReason.DeviceBusy => L10n.Get("Another app has taken over that device. Close it and try again."),
        FailureReason.MicrophoneDenied => L10n.Get(
            "Dorlatix needs your microphone. Turn it on in Settings → Privacy & security → Microphone, then press Start Translating."),
        _ => fallback,
    };

    /// <summary>Text for a failure the phone session shows.</summary>
    /// <param name="reason">The classified failure.</param>
    public static string CallText(FailureReason reason) => Text(reason, L10n.Get("The call failed."));

    /// <summary>Text for a failure the login and key screens show.</summary>
    /// <param name="reason">The classified failure.</param>
    public static string AccountText(FailureReason reason) => Text(reason, L10n.Get("Something went wrong. Try again."));

    /// <summary>A case-insensitive find, for the wording the platform owns.</summary>
    /// <param name="message">The message to search.</param>
    /// <param name="fragment">The wording to find in it.</param>
    private static bool Has(string message, string fragment) =>
        message.Contains(fragment, StringComparison.OrdinalIgnoreCase);
}
