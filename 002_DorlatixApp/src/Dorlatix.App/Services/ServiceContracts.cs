using Dorlatix.Core.Audio;
using Dorlatix.Core.Translation;

namespace Dorlatix.App.Services;

/// <summary>Lists the audio devices present now.</summary>
public delegate IReadOnlyList<AudioDevice> DeviceLister();

/// <summary>Checks whether the app may use the microphone.</summary>
public delegate Task<MicrophoneAccess> MicrophoneProbe();

/// <summary>Checks a key with the translation service.</summary>
public delegate Task<OpenAiKeyVerdict> OpenAiKeyProbe(string key, CancellationToken cancellationToken);

/// <summary>Builds translators.</summary>
public delegate Translator TranslatorFactory(TranslatorConfig config);

/// <summary>Why something did not work.</summary>
public enum FailureReason
{
    Unknown = 0,
    Offline = 1,
    ServerError = 2,
    RateLimited = 3,
    TrialUnavailable = 4,
    CodeNotRecognized = 5,
    SignedOut = 6,
    KeyRejected = 7,
    DorlatixMicrophoneMissing = 8,
    DorlatixSpeakerMissing = 9,
    SameDevice = 10,
    CableLoop = 11,
    DeviceNotFound = 12,
    DeviceAmbiguous = 13,
    AudioService = 14,
    DeviceBusy = 15,
    MicrophoneDenied = 16,
    DeviceLost = 17,
    UnsupportedFormat = 18,
}

/// <summary>What the microphone probe found.</summary>
public enum MicrophoneAccess
{
    Unknown = 0,
    Allowed = 1,
    Denied = 2,
    NoMicrophone = 3,
}

/// <summary>Secrets kept for the signed-in person.</summary>
public interface ISecretStore
{
    string? Read(string item);

    void Write(string item, string secret);

    void Delete(string item);
}

/// <summary>Product analytics.</summary>
public interface ITelemetry
{
    void Track(string name, IReadOnlyDictionary<string, object>? properties = null);

    void Screen(string name);

    void SetUserId(string id);
}
