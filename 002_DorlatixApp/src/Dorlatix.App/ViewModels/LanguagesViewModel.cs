using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dorlatix.App.Services;
using Dorlatix.Core.Translation;

namespace Dorlatix.App.ViewModels;

/// <summary>
/// The language pair that drives a translation session: the language you speak, and the
/// language the other person speaks. Backed by <see cref="SettingsStore"/> so the
/// choice is remembered across launches.
/// </summary>
public sealed partial class LanguagesViewModel : ObservableObject
{
    /// <summary>Every supported output language.</summary>
    public static IReadOnlyList<LanguageOption> All { get; } =
        TranslationOptions.SupportedOutputLanguages
            .Select(pair => LanguageOption.For(pair.Key, pair.Value))
            .ToList();

    private readonly SettingsStore _settings;

    public LanguagesViewModel(SettingsStore settings)
    {
        _settings = settings ?? throw new System.ArgumentNullException(nameof(settings));
    }

    /// <summary>Same list for both pickers. ComboBox binds <see cref="SelectedItem"/> by reference.</summary>
    public IReadOnlyList<LanguageOption> Languages => All;

    /// <summary>The language you speak. Two-way bound to the "My language" ComboBox.</summary>
    public LanguageOption MyLanguage
    {
        // An unknown or stale stored code reads back as the first language, so the getter never
        // returns null; it throws if All is empty.
        get => Find(_settings.Current.MyLanguage);
        set => Choose(value, (s, code) => s with { MyLanguage = code });
    }

    /// <summary>The language the other person speaks. Two-way bound to the "Their language" ComboBox.</summary>
    public LanguageOption TheirLanguage
    {
        get => Find(_settings.Current.TheirLanguage);
        set => Choose(value, (s, code) => s with { TheirLanguage = code });
    }

    /// <summary>Swaps the pair.</summary>
    [RelayCommand]
    private void Swap()
    {
        // Both codes come from the same snapshot s, so the swap needs no temporary.
        _settings.Update(s => s with { MyLanguage = s.TheirLanguage, TheirLanguage = s.MyLanguage });
        // Settings changed underneath both properties, so both pickers must re-read.
        OnPropertyChanged(nameof(MyLanguage));
        OnPropertyChanged(nameof(TheirLanguage));
    }

    /// <summary>Resolves a stored language code back to a picker item, falling back to the first language.</summary>
    private static LanguageOption Find(string code) =>
        All.FirstOrDefault(l => l.Code == code) ?? All[0];

    private void Choose(LanguageOption? value, System.Func<AppSettings, string, AppSettings> apply)
    {
        // A null selection means the ComboBox briefly holds no value — ignore it rather than
        // writing "null" into settings.
        if (value is null)
        {
            return;
        }

        // This snapshot is compared with the settings afterwards, so an unchanged selection raises
        // no notification.
        var before = _settings.Current;
        _settings.Update(s => apply(s, value.Code));

        // Only notify when something moved, so a picker re-selecting the identity item
        // cannot bounce the setter back and forth.
        if (_settings.Current == before)
        {
            return;
        }

        // Both properties read the current settings, so raising both keeps the two pickers in
        // step.
        OnPropertyChanged(nameof(MyLanguage));
        OnPropertyChanged(nameof(TheirLanguage));
    }
}
