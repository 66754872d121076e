using Dorlatix.App.Services;
using Dorlatix.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Dorlatix.App.Views.Main;

/// <summary>
/// The Recordings collection. It lists every recording on disk.
/// </summary>
public sealed partial class RecordingsPanel : UserControl
{
    private const double NarrowListHeight = 300;

    /// <param name="viewModel">
    /// The app's view model. The panel reads its
    /// <see cref="MainViewModel.Recordings"/> and its hide command.
    /// </param>
    public RecordingsPanel(MainViewModel viewModel)
    {
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();
    }

    public MainViewModel ViewModel { get; }

    public bool FillsHeight
    {
        // The getter reads the cap back from the list, so it is true only while MaxHeight is
        // infinite; any finite cap, not just NarrowListHeight, reads as false.
        get => double.IsPositiveInfinity(List.MaxHeight);
        set => List.MaxHeight = value ? double.PositiveInfinity : NarrowListHeight;
    }

    // Every per-row button carries the row's own item in its Tag; the
    // header-level ones (HideRecordingsCommand, Recordings.OpenFolderCommand)
    // are bound directly in the XAML instead.
    private static RecordingItem? ItemOf(object sender) => (sender as FrameworkElement)?.Tag as RecordingItem;

    private void OnReveal(object sender, RoutedEventArgs e) => ViewModel.Recordings.Reveal(ItemOf(sender));

    private void OnPlay(object sender, RoutedEventArgs e) => ViewModel.Recordings.Play(ItemOf(sender));

    private async void OnDelete(object sender, RoutedEventArgs e)
    {
        var item = ItemOf(sender);
        // A sender without a RecordingItem in its Tag shows no dialog and deletes nothing.
        if (item is null) return;

        // A real, unrecoverable action on one row gets a confirmation naming
        // the exact item, so a stray click can't take it out.
        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = L10n.Get("Delete this recording?"),
            Content = L10n.Format("%@ will be deleted permanently.", item.Name),
            PrimaryButtonText = L10n.Get("Delete"),
            CloseButtonText = L10n.Get("Cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        // Only the Delete button deletes. Cancel, Escape or any other dismissal leaves the
        // recording in place.
        if (await confirm.ShowAsync() == ContentDialogResult.Primary)
            ViewModel.Recordings.Delete(item);
    }
}
