using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using Dorlatix.App.Services;
using Dorlatix.Core;
using Dorlatix.Core.Audio;
using Dorlatix.Core.Translation;
namespace Dorlatix.App.ViewModels;
/// <summary>A line of captions: what one speaker said in one turn, and its translation.</summary>
public sealed partial class CaptionLine : ObservableObject
{
    [ObservableProperty] public partial string Heard { get; set; }

    [ObservableProperty] public partial string Said { get; set; }

    public CaptionLine(Direction direction, DateTimeOffset updated)
    {
        Direction = direction;
        Heard = string.Empty;
        Said = string.Empty;
        Updated = updated;
    }

    public Direction Direction { get; }

    public string Speaker => Direction is Direction.Incoming ? "Them".Get() : "You".Get();

    public DateTimeOffset Updated { get; set; }
}
/// <summary>
/// The <see cref="Lines"/> of captions, one speaker's words separate from the other's.
///
/// Text joins the speaker's open turn among the last two lines; a fresh turn is opened when there is
/// none, or when the speaker has been quiet for longer than <see cref="TurnGap"/>. Only the most recent
/// <c>MaxLines</c> lines are kept.
/// </summary>
public sealed class CaptionFeed : ObservableObject
{
    /// <summary>Longest pause between two of a speaker's own words that still read as one turn.</summary>
    public static readonly TimeSpan TurnGap = TimeSpan.FromSeconds(3);

    /// <summary>How many lines are held before the oldest are dropped.</summary>
    const int MaxLines = 200;

    readonly TimeProvider _time;

    public ObservableCollection<CaptionLine> Lines { get; } = [];

    public CaptionFeed(TimeProvider time)
    {
        _time = time ?? throw new ArgumentNullException(nameof(time));
        // Every change raises IsEmpty, including Clear and the trimming in Append.
        Lines.CollectionChanged += delegate { OnPropertyChanged(nameof(IsEmpty)); };
    }

    public bool IsEmpty => Lines.Count == 0;

    /// <summary>How many turns have been opened.</summary>
    public int TurnsStarted { get; private set; }

    public void Append(Direction direction, TranscriptKind kind, string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // One timestamp serves both the open-turn check and the update, so the two cannot
        // disagree.
        var now = _time.GetUtcNow();

        // Continue the speaker's turn if it is still open; otherwise start a new one.
        var open = Open(direction, now);
        if (open is null)
        {
            open = new(direction, now);
            Lines.Add(open);
            TurnsStarted++;
            // The new line is last, so trimming removes only older lines. With 200 held, the 201st
            // turn drops the oldest.
            while (Lines.Count > MaxLines)
                Lines.RemoveAt(0);
        }

        if (kind is TranscriptKind.Heard)
            open.Heard += text;
        else
            open.Said += text;
        // Refreshed on every append, so the gap is measured from the speaker's last words, not
        // from the start of the turn.
        open.Updated = now;
    }

    public void Clear() => Lines.Clear();

    /// <summary>
    /// The speaker's turn among the last two lines that was updated less than <see cref="TurnGap"/> ago,
    /// if there is one.
    /// </summary>
    CaptionLine? Open(Direction direction, DateTimeOffset now) =>
        Lines.Skip(Math.Max(0, Lines.Count - 2))
            .Reverse()
            .FirstOrDefault(line => line.Direction == direction && now - line.Updated < TurnGap);
}
/// <summary>
/// Query is either a device id or the fixed "System default" key. It is what gets saved.
/// </summary>
public sealed record DeviceOption(string Query, string Label)
{
    /// <summary>
    /// Lists show the label.
    /// </summary>
    public override string ToString() => Label;
}
/// <summary>
/// Every microphone and speaker to choose between, and whether the virtual meeting devices are
/// installed.
///
/// Virtual devices are left out of the plain lists.
/// </summary>
public sealed partial class DevicesViewModel : ObservableObject
{
    readonly DeviceLister _listDevices;
    readonly SettingsStore _settings;
    bool _refreshing;

    public DevicesViewModel(DeviceLister listDevices, SettingsStore settings)
    {
        _listDevices = listDevices ?? throw new ArgumentNullException(nameof(listDevices));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        Microphones = [];
        Speakers = [];
        VirtualDevicesStatus = string.Empty;
    }

    public ObservableCollection<DeviceOption> Microphones { get; }

    public ObservableCollection<DeviceOption> Speakers { get; }

    public DeviceOption? SelectedMicrophone
    {
        get => Selected(Microphones, _settings.Current.Microphone);
        set => Choose(Microphones, _settings.Current.Microphone, value, (s, query) => s with { Microphone = query });
    }

    public DeviceOption? SelectedSpeaker
    {
        get => Selected(Speakers, _settings.Current.Speaker);
        set => Choose(Speakers, _settings.Current.Speaker, value, (s, query) => s with { Speaker = query });
    }

    [ObservableProperty] public partial bool VirtualDevicesPresent { get; private set; }

    /// <summary>Whether the Dorlatix Microphone and Dorlatix Speaker devices are both present.</summary>
    [ObservableProperty] public partial bool UsesDriver { get; private set; }

    [ObservableProperty] public partial bool VirtualMicrophonePresent { get; private set; }

    [ObservableProperty] public partial bool VirtualSpeakerPresent { get; private set; }

    [ObservableProperty] public partial string VirtualDevicesStatus { get; private set; }

    public void Refresh()
    {
        IReadOnlyList<AudioDevice> devices;
        // With the audio service unavailable, both lists hold only the system default entry and
        // the status reports both devices missing.
        try { devices = _listDevices(); }
        catch (AudioServiceUnavailableException ex)
        {
            Log.Warn(ex.Message);
            devices = [];
        }

        // Clearing and refilling the lists pushes selection changes through the setters; while
        // this flag is set, Choose ignores them.
        _refreshing = true;
        try
        {
            Fill(Microphones, devices, AudioDeviceKind.Recording);
            Fill(Speakers, devices, AudioDeviceKind.Playback);
        }
        finally { _refreshing = false; }

        // Raised after both lists are filled, so the selection is read again from the saved
        // settings against the new options.
        OnPropertyChanged(nameof(SelectedMicrophone));
        OnPropertyChanged(nameof(SelectedSpeaker));
        UpdateVirtualStatus(devices);
    }

    /// <summary>A device's name, annotated with its default roles so it can be found again.</summary>
    public static string Label(AudioDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return (device.IsDefault, device.IsDefaultForCalls) switch
        {
            (true, true) => L10n.Format("%@ (Default, Default for calls)", device.Name),
            (true, false) => L10n.Format("%@ (Default)", device.Name),
            (false, true) => L10n.Format("%@ (Default for calls)", device.Name),
            _ => device.Name
        };
    }

    static void Fill(ObservableCollection<DeviceOption> options, IReadOnlyList<AudioDevice> devices, AudioDeviceKind kind)
    {
        // Virtual devices are dropped before the fallback is chosen, so the default shown is
        // always a real device.
        var real = devices.Where(d => d.Kind == kind && !d.IsVirtual).ToList();
        var fallback = AudioDevices.RealDefault(real, kind);
        options.Clear();
        // The query "System default" is a fixed key, not a device id. Its label names the real
        // device it currently resolves to, where there is one.
        options.Add(new("System default", fallback is null ? "System default".Get() : L10n.Format("System default · %@", fallback.Name)));
        foreach (var device in real)
            options.Add(new(device.Id, Label(device)));
    }

    static DeviceOption? Selected(ObservableCollection<DeviceOption> options, string query) =>
        options.FirstOrDefault(o => o.Query == query) ?? options.FirstOrDefault();

    static AudioDevice? FindVirtual(IReadOnlyList<AudioDevice> devices, AudioDeviceKind kind, string query)
    {
        // A device that is missing and one that matches more than once both count as absent, so
        // the status reports it as missing instead of throwing.
        try { return AudioDevices.FindVirtual(devices.Where(d => d.Kind == kind).ToList(), query); }
        catch (Exception ex) when (ex is AudioDeviceNotFoundException or AmbiguousAudioDeviceException) { return null; }
    }

    void Choose(ObservableCollection<DeviceOption> options, string saved, DeviceOption? value, Func<AppSettings, string, AppSettings> apply)
    {
        // A list being repopulated clears its selection; that is not a choice worth saving.
        if (_refreshing || value is null)
            return;
        // The getter falls back to the first option when the saved query matches none, such as a
        // device that is now unplugged. When that fallback comes back through the setter, it is
        // not saved, so the saved device is selected again once a later Refresh lists it.
        if (options.All(o => o.Query != saved) && value == options.FirstOrDefault())
            return;
        _settings.Update(s => apply(s, value.Query));
    }

    void UpdateVirtualStatus(IReadOnlyList<AudioDevice> devices)
    {
        UsesDriver = FindVirtual(devices, AudioDeviceKind.Recording, "Dorlatix Microphone") is not null
                     && FindVirtual(devices, AudioDeviceKind.Playback, "Dorlatix Speaker") is not null;

        // The virtual microphone is looked up among playback devices and the virtual speaker among
        // recording devices, the opposite of their names.
        var microphone = FindVirtual(devices, AudioDeviceKind.Playback, "CABLE Input");
        var speaker = FindVirtual(devices, AudioDeviceKind.Recording, "Hi-Fi Cable Output");
        VirtualMicrophonePresent = microphone is not null;
        VirtualSpeakerPresent = speaker is not null;
        // Either the driver pair or both cable devices count as present.
        VirtualDevicesPresent = UsesDriver || (microphone is not null && speaker is not null);
        VirtualDevicesStatus = UsesDriver
            ? L10n.ForCallApp("In Zoom → Audio: Microphone **Dorlatix Microphone**, Speaker **Dorlatix Speaker**", true)
            : (microphone, speaker) switch
            {
                (null, null) => "Dorlatix Microphone and Dorlatix Speaker are missing.".Get(),
                (null, _) => "Dorlatix Microphone is missing.".Get(),
                (_, null) => "Dorlatix Speaker is missing.".Get(),
                _ => L10n.ForCallApp("In Zoom → Audio: Microphone **Dorlatix Microphone**, Speaker **Dorlatix Speaker**", false)
            };
    }
}
/// <summary>One choice of translation language.</summary>
/// <param name="Code">Which ISO 639 language it is — what gets stored and handed to the service.</param>
/// <param name="NativeName">Said in that language, so it can still be found from inside one.</param>
/// <param name="LocalizedName">Said in the app's language, or in English where the app has no name for it.</param>
public sealed record LanguageOption(string Code, string NativeName, string LocalizedName)
{
    /// <summary>
    /// The language's own name, followed by its name in the app's language where the two differ.
    /// </summary>
    public string Display => NativeName == LocalizedName ? NativeName : $"{NativeName}  ·  {LocalizedName}";

    /// <summary>The name in the app's language, or the language code where it is the same as the
    /// native name.</summary>
    public string Subtitle => NativeName == LocalizedName ? Code.ToUpperInvariant() : LocalizedName;

    /// <summary>The name as set into a sentence.</summary>
    public string InSentence => L10n.InSentence(LocalizedName);

    public override string ToString() => Display;

    public static LanguageOption For(string code, string englishName) =>
        new(code, AppLanguage.DisplayName(code), LocalizedNameOf(code) ?? englishName);

    /// <summary>A language's own name in this app's language, where there is one here at all.</summary>
    static string? LocalizedNameOf(string code) => code switch
    {
        "en" => "English".Get(),
        "es" => "Spanish".Get(),
        "pt" => "Portuguese".Get(),
        "fr" => "French".Get(),
        "de" => "German".Get(),
        "it" => "Italian".Get(),
        "ja" => "Japanese".Get(),
        "ko" => "Korean".Get(),
        "zh" => "Chinese".Get(),
        "ru" => "Russian".Get(),
        "hi" => "Hindi".Get(),
        "id" => "Indonesian".Get(),
        "vi" => "Vietnamese".Get(),
        _ => null
    };
}
/// <summary>
/// A saved call recording and how long it runs.
/// </summary>
public sealed record SavedRecording(string Path, TimeSpan Duration)
{
    public string Text => L10n.Format("Saved recording · %@", Clock.Format(Duration));
}
