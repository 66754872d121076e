using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dorlatix.App.ViewModels;

namespace Dorlatix.App.Views.Main;

/// <summary>
/// The OpenAI key page: the box a key is pasted in, checked with OpenAI and kept from; once a key is
/// saved, the choice between it and the included minutes, and its removal. Opening the page moves
/// keyboard focus to the box; closing it hands focus back to the control that had it.
/// </summary>
public sealed partial class ApiKeyPanel : UserControl
{
    private readonly KeyboardFocus _focus;
    private bool _shown;

    // The control focus left when the page opened — where closing returns it.
    private UIElement? _opener;

    internal ApiKeyPanel(MainViewModel viewModel, KeyboardFocus focus)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(focus);
        ViewModel = viewModel;
        _focus = focus;
        InitializeComponent();

        Loaded += (_, _) =>
        {
            ViewModel.PropertyChanged -= OnViewModelChanged;
            ViewModel.PropertyChanged += OnViewModelChanged;
            ViewModel.Account.PropertyChanged -= OnAccountChanged;
            ViewModel.Account.PropertyChanged += OnAccountChanged;
            _shown = ViewModel.ShowApiKeyPanel;
        };
        Unloaded += (_, _) =>
        {
            ViewModel.PropertyChanged -= OnViewModelChanged;
            ViewModel.Account.PropertyChanged -= OnAccountChanged;
        };
    }

    public MainViewModel ViewModel { get; }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.ShowApiKeyPanel) || ViewModel.ShowApiKeyPanel == _shown)
        {
            return;
        }
        _shown = ViewModel.ShowApiKeyPanel;
        if (_shown)
        {
            _opener = _focus.FocusedOutside(this);
            DispatcherQueue.TryEnqueue(() => _focus.Focus(KeyBox));
            return;
        }

        // What was typed is not kept once the page closes.
        KeyBox.Password = string.Empty;
        var opener = _opener;
        _opener = null;
        DispatcherQueue.TryEnqueue(() =>
        {
            if (ViewModel.ShowControls)
            {
                _focus.Return(opener);
            }
        });
    }

    // The button follows the check in progress as well as the box.
    private void OnAccountChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AccountViewModel.KeyBusy))
        {
            SaveButton.IsEnabled = ViewModel.Account.CanSaveKey(KeyBox.Password);
        }
    }

    // While what is typed is not a key, the button is off and the note says why.
    private void OnKeyChanged(object sender, RoutedEventArgs e)
    {
        SaveButton.IsEnabled = ViewModel.Account.CanSaveKey(KeyBox.Password);
        ShowNote(AccountViewModel.KeyShapeWarning(KeyBox.Password));
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        var message = await ViewModel.Account.SaveOpenAiKeyAsync(KeyBox.Password);
        ShowNote(message);
        if (message is null)
        {
            KeyBox.Password = string.Empty;
            ViewModel.EditingKey = false;
        }
    }

    private void OnRemove(object sender, RoutedEventArgs e) => ShowNote(ViewModel.Account.RemoveOpenAiKey());

    private void ShowNote(string? text)
    {
        Note.Text = text ?? string.Empty;
        Note.Visibility = Palette.HasText(text);
    }
}
