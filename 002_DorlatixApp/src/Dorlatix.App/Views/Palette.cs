/*
 * Converts view-model enums and flags into brushes, visibilities and info-bar severities, so views
 * get colour and show/hide decisions from one place. Every brush method picks a resource key and
 * passes it to Resource. Resource reads the application's resource dictionary at call time, so the
 * result depends on the resources loaded then. The visibility, severity and boolean helpers are
 * plain conversions with no shared state.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Dorlatix.App.ViewModels;
using Dorlatix.Core.Translation;

namespace Dorlatix.App.Views;

// Maps semantic states and facts to named theme resources, keeping colour decisions out of views.
internal static class Palette
{
    /// <summary>
    /// Busy and OutOfMinutes share one brush, and any tone not listed gets the off brush.
    /// </summary>
    public static Brush Tone(StateTone tone) => Resource(tone switch
    {
        StateTone.Busy or StateTone.OutOfMinutes => "DorlatixBusyBrush",
        StateTone.Live => "DorlatixLiveBrush",
        StateTone.Direct => "DorlatixDirectBrush",
        StateTone.Failed => "DorlatixFailedBrush",
        _ => "DorlatixOffBrush"
    });

    /// <summary>
    /// Only Outgoing counts as the local speaker; every other direction gets the other party's
    /// brush.
    /// </summary>
    public static Brush Speaker(Direction direction) => Resource(direction == Direction.Outgoing ? "DorlatixYouBrush" : "DorlatixThemBrush");

    public static Brush BannerTint(bool warning) => Resource(warning ? "DorlatixOrangeTintBrush" : "DorlatixPinkTintBrush");

    public static Brush BannerAccent(bool warning) => Resource(warning ? "DorlatixWarningBrush" : "AccentTextFillColorPrimaryBrush");

    public static Brush Minutes(bool warning) => Resource(warning ? "DorlatixWarningBrush" : "TextFillColorSecondaryBrush");

    /// <summary>
    /// Hints share the minutes colouring, so changing Minutes also changes hints.
    /// </summary>
    public static Brush Hint(bool warning) => Minutes(warning);

    public static Brush PlanStartMessage(bool critical) => Resource(critical ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");

    public static Brush Dot(bool current) => Resource(current ? "AccentFillColorDefaultBrush" : "ControlStrongFillColorDisabledBrush");

    public static Brush Record(bool recording) => Resource(recording ? "DorlatixRecordingBrush" : "TextFillColorSecondaryBrush");

    public static Brush OnBrand() => Resource("DorlatixOnBrandBrush");

    public static Visibility Show(bool value) => value ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Visible when at least one flag is true, e.g. (false, true) gives Visible and (false, false)
    /// gives Collapsed.
    /// </summary>
    public static Visibility ShowEither(bool first, bool second) => Show(first || second);

    public static Visibility Hide(bool value) => value ? Visibility.Collapsed : Visibility.Visible;

    public static InfoBarSeverity Severity(bool ok) => ok ? InfoBarSeverity.Success : InfoBarSeverity.Warning;

    public static InfoBarSeverity UpdateSeverity(bool failed) => failed ? InfoBarSeverity.Error : InfoBarSeverity.Informational;

    public static bool Not(bool value) => !value;

    /// <summary>
    /// Null and empty text both collapse, while whitespace-only text stays visible.
    /// </summary>
    public static Visibility HasText(string? text) => string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The key must exist and hold a Brush. A missing key or a value of another type yields a new
    /// gray SolidColorBrush on each call instead of an exception.
    /// </summary>
    public static Brush Resource(string key) => Application.Current.Resources.TryGetValue(key, out object? value) && value is Brush brush ? brush : new SolidColorBrush(Colors.Gray);
}
