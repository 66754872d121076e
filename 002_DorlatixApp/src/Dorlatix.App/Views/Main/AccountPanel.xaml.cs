using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Dorlatix.App.Services;
using Dorlatix.App.Views;
using Dorlatix.App.ViewModels;

namespace Dorlatix.App.Views.Main;

/// <summary>
/// The account card: the setup and restart notice, the plan and its minutes,
/// the referral share, the plan actions, the API-key link and sign-out, all
/// bound to the page's MainViewModel.
/// </summary>
public sealed partial class AccountPanel : UserControl
{
    /// <summary>
    /// Set from the click until the dialog closes and any plan start finishes; clicks in between
    /// return at once rather than opening a second dialog.
    /// </summary>
    private bool _confirmingStartPlan;

    public AccountPanel(MainViewModel viewModel)
    {
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();
    }

    public MainViewModel ViewModel { get; }

    private async void OnStartPlan(object sender, RoutedEventArgs e)
    {
        if (_confirmingStartPlan)
        {
            return;
        }
        _confirmingStartPlan = true;
        var title = L10n.Get("Start my plan now");
        // Close is the default, so Enter cancels and starting needs the primary button.
        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = ViewModel.Banners.StartPlanConfirmation,
            PrimaryButtonText = title,
            CloseButtonText = L10n.Get("Cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        AutomationProperties.SetAutomationId(confirm, "StartPlanDialog");
        PropertyChangedEventHandler dismissWhenExpired = (_, args) =>
        {
            // The plan can stop being startable while the confirmation is on
            // screen: the dialog then closes on its own.
            if (args.PropertyName == nameof(ViewModel.ShowAccountStartPlan) && !ViewModel.ShowAccountStartPlan)
            {
                confirm.Hide();
            }
        };
        // Subscribed before showing, so an expiry during display is caught.
        ViewModel.PropertyChanged += dismissWhenExpired;
        try
        {
            if (await confirm.ShowAsync() == ContentDialogResult.Primary)
            {
                await ViewModel.StartPlanFromAccountCardAsync();
            }
        }
        finally
        {
            // This runs on cancel, on expiry and when starting the plan throws, so the handler
            // never outlives the dialog and the button works again.
            ViewModel.PropertyChanged -= dismissWhenExpired;
            _confirmingStartPlan = false;
        }
    }
}
