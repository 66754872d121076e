/*
 * Exposes the stored preferences as bindable properties for the Options page. Each getter reads
 * the current snapshot from the SettingsStore. Each setter passes a `with` copy through Set, which
 * updates the store and raises change notifications only when the stored snapshot changes. Numeric
 * levels are clamped and rounded before they are stored, and the voice-over direction is mapped
 * between a list index and a stored string.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Dorlatix.App.Services;

namespace Dorlatix.App.ViewModels;

/// <summary>
/// Backs the Options page: toggles and levels over the stored preferences.
/// </summary>
public sealed class OptionsViewModel : ObservableObject
{
    /// <summary>
    /// Stored values for VoiceOverFor. Their order must match VoiceOverForChoices, because the same
    /// index selects both.
    /// </summary>
    private static readonly string[] VoiceOverDirections = ["both", "incoming", "outgoing"];

    private readonly SettingsStore _settings;

    public OptionsViewModel(SettingsStore settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        VoiceOverForChoices =
        [
            L10n.Get("On both sides"),
            L10n.Get("Only in what you hear"),
            L10n.Get("Only in what they hear"),
        ];
    }

    public bool VoiceOver
    {
        get => _settings.Current.VoiceOver;
        set => Set(s => s with { VoiceOver = value }, dependent: nameof(DuckLevelVisible));
    }

    public IReadOnlyList<string> VoiceOverForChoices { get; }

    public int VoiceOverForIndex
    {
        // An unknown stored value makes IndexOf return -1, which Math.Max turns into 0, so the
        // picker shows "both".
        get => Math.Max(0, Array.IndexOf(VoiceOverDirections, _settings.Current.VoiceOverFor));
        set
        {
            // Out-of-range indices, such as -1 when a picker clears its selection, are ignored
            // rather than stored.
            if (value >= 0 && value < VoiceOverDirections.Length)
            {
                Set(s => s with { VoiceOverFor = VoiceOverDirections[value] });
            }
        }
    }

    public double VoiceOverLevel
    {
        get => _settings.Current.VoiceOverLevel;
        // The value is clamped before it is rounded, so -30.4 becomes -24 and -3.6 becomes -4.
        // Only whole decibels are stored.
        set => Set(s => s with { VoiceOverLevel = Math.Round(Math.Clamp(value, -24, 0)) }, dependent: nameof(VoiceOverLevelText));
    }

    public string VoiceOverLevelText => Decibels(VoiceOverLevel);

    public bool Ducking
    {
        get => _settings.Current.Ducking;
        set => Set(s => s with { Ducking = value }, dependent: nameof(DuckLevelVisible));
    }

    public double DuckLevel
    {
        get => _settings.Current.DuckLevel;
        // This follows the same pattern with a range of -40 to -6, so -2 is stored as -6.
        set => Set(s => s with { DuckLevel = Math.Round(Math.Clamp(value, -40, -6)) }, dependent: nameof(DuckLevelText));
    }

    public string DuckLevelText => Decibels(DuckLevel);

    /// <summary>
    /// This depends on two settings, so the VoiceOver and Ducking setters both name it as their
    /// dependent.
    /// </summary>
    public bool DuckLevelVisible => VoiceOver && Ducking;

    public bool EchoCancellation
    {
        get => _settings.Current.EchoCancellation;
        set => Set(s => s with { EchoCancellation = value });
    }

    public bool Captions
    {
        get => _settings.Current.Captions;
        set => Set(s => s with { Captions = value });
    }

    public bool RoomMicrophone
    {
        get => _settings.Current.RoomMicrophone;
        set => Set(s => s with { RoomMicrophone = value });
    }

    public bool GroupCall
    {
        get => _settings.Current.GroupCall;
        set => Set(s => s with { GroupCall = value });
    }

    public bool RecordCalls
    {
        get => _settings.Current.RecordCalls;
        set => Set(s => s with { RecordCalls = value });
    }

    public static string EchoCancellationSubtitle => L10n.Get("Stops your speakers' output from being translated back");

    public static string RecordCallsSubtitle => L10n.Get("Save every call as a WAV file in Music\\Dorlatix Recordings");

    /// <summary>
    /// Invariant culture with format "0" makes -12 show as "-12 dB" in any locale.
    /// </summary>
    private static string Decibels(double value) => $"{value.ToString("0", System.Globalization.CultureInfo.InvariantCulture)} dB";

    /// <summary>
    /// CallerMemberName fills name with the calling property's name.
    /// </summary>
    private void Set(Func<AppSettings, AppSettings> change, string? dependent = null, [CallerMemberName] string? name = null)
    {
        var before = _settings.Current;
        _settings.Update(change);
        // An update that leaves the snapshot equal to before raises no notifications, for example
        // when the same value is set again or a clamped value equals the stored one.
        if (_settings.Current == before)
        {
            return;
        }

        OnPropertyChanged(name);
        if (dependent is not null)
        {
            OnPropertyChanged(dependent);
        }
    }
}
