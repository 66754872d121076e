/*
 * Builds a panel over the given view model, hosts a referral code entry, and moves keyboard focus
 * to the checkout button after a payment click.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dorlatix.App.ViewModels;

namespace Dorlatix.App.Views.Main;

public sealed partial class PaywallPanel : UserControl
{
    private readonly KeyboardFocus _focus;

    internal PaywallPanel(MainViewModel viewModel, KeyboardFocus focus)
    {
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _focus = focus ?? throw new ArgumentNullException(nameof(focus));
        InitializeComponent();
        // ReferralCodeHost exists only once InitializeComponent has run.
        ReferralCodeHost.Children.Add(new ReferralCodeEntry(viewModel));
    }

    public MainViewModel ViewModel { get; }

    /// <summary>
    /// Queued so focus moves after this click handler returns.
    /// </summary>
    private void OnPaymentClick(object sender, RoutedEventArgs e) =>
        DispatcherQueue.TryEnqueue(() => _focus.Focus(CheckoutButton));
}
