using System.Globalization;
using Dorlatix.Core;

namespace Dorlatix.App.Services;

/// <summary>
/// The app's strings are chosen once, at launch. When the language picked since then calls for other
/// strings, the main window is not shown in the old ones: the app reopens in the new language instead.
/// </summary>
public sealed class LanguageRelaunch(SettingsStore settings)
{
    private readonly SettingsStore _settings = settings ?? throw new ArgumentNullException(nameof(settings));

    /// <summary>Asks the app to reopen, which it does by starting a new copy and quitting.</summary>
    public event EventHandler? RelaunchRequested;

    /// <summary>The language the strings would be in if the app opened now.</summary>
    public string Next => AppLanguage.Resolve(_settings.Current.MyLanguage, CultureInfo.CurrentUICulture);

    /// <summary>Reopens in the new language when one was chosen; otherwise runs <paramref name="show"/>.</summary>
    public void ReopenOrShow(Action show)
    {
        ArgumentNullException.ThrowIfNull(show);
        if (!AppLanguage.NeedsRelaunch(_settings.Current.MyLanguage, CultureInfo.CurrentUICulture, L10n.Language))
        {
            show();
            return;
        }
        Log.Info($"strings in {L10n.Language}, language now {Next}: reopening");
        RelaunchRequested?.Invoke(this, EventArgs.Empty);
    }
}
