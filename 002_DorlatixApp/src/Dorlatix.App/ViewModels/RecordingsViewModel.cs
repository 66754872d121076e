using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dorlatix.App.Services;
using Dorlatix.Core;
using Dorlatix.Core.Dsp;

namespace Dorlatix.App.ViewModels;

/// <summary>One saved recording as the list shows it.</summary>
public sealed record RecordingItem(RecordingFile File)
{
    public string Path => File.Path;

    /// <summary>The file's name, which is how a confirmation names it.</summary>
    public string Name => System.IO.Path.GetFileName(File.Path);

    public string DateText => L10n.MediumDate(File.Date.ToLocalTime()) + " " + File.Date.ToLocalTime().ToString("t", CultureInfo.CurrentCulture);

    /// <summary>The two languages, when the name holds them, and how long it runs.</summary>
    public string Subtitle => File.Languages is { } languages
        ? L10n.Format("%1$@ · %2$@", languages, Clock.Format(File.Duration))
        : Clock.Format(File.Duration);
}

/// <summary>The recordings folder: what is in it, and playing, showing and deleting what is.</summary>
public sealed partial class RecordingsViewModel(IShell shell, string directory) : ObservableObject
{
    private readonly IShell _shell = shell ?? throw new ArgumentNullException(nameof(shell));
    private readonly string _directory = directory ?? throw new ArgumentNullException(nameof(directory));

    /// <summary>What the files hold.</summary>
    public static string FormatNote => L10n.Get("Each recording is a stereo WAV file: your side on the left channel, theirs on the right.");

    public ObservableCollection<RecordingItem> Items { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty), nameof(CountText))]
    public partial int Count { get; private set; }

    public bool IsEmpty => Count == 0;

    public string CountText => IsEmpty ? string.Empty : Count.ToString(CultureInfo.CurrentCulture);

    /// <summary>Reads the folder again into <see cref="Items"/>, newest first.</summary>
    public void Refresh()
    {
        Items.Clear();
        foreach (var file in Recordings.List(_directory))
        {
            Items.Add(new RecordingItem(file));
        }
        Count = Items.Count;
    }

    /// <summary>Counts the recordings without listing them.</summary>
    public void RefreshCount()
    {
        try
        {
            Count = Directory.Exists(_directory) ? Directory.EnumerateFiles(_directory, "*.wav").Count() : 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"could not count the recordings: {error.Message}");
        }
    }

    public void Reveal(RecordingItem? item) => RevealPath(item?.Path);

    /// <summary>Shows a file in its folder; nothing when there is no file to show.</summary>
    public void RevealPath(string? path)
    {
        if (path is not null)
        {
            _shell.Reveal(path);
        }
    }

    /// <summary>Plays a recording in the player Windows has for WAV files.</summary>
    public void Play(RecordingItem? item)
    {
        if (item is not null)
        {
            _shell.Open(item.Path);
        }
    }

    /// <summary>Deletes a recording for good and takes it off the list.</summary>
    public void Delete(RecordingItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        try
        {
            File.Delete(item.Path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"could not delete {item.Name}: {error.Message}");
            return;
        }
        Items.Remove(item);
        Count = Items.Count;
    }

    [RelayCommand]
    private void OpenFolder()
    {
        Directory.CreateDirectory(_directory);
        _shell.Open(_directory);
    }
}
