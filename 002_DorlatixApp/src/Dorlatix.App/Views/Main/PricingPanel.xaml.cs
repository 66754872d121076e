using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dorlatix.App.Services;
using Dorlatix.App.ViewModels;
using Windows.System;
using Windows.UI.Core;

namespace Dorlatix.App.Views.Main;

/// <summary>
/// The pricing panel over the player: the upgrade page with the top-up and Pix
/// top-up buttons and the billing link, plus the paywall host that holds the
/// checkout steps. Opening the panel moves keyboard focus to its first control;
/// closing it hands focus back to the control that had it when it opened.
/// </summary>
public sealed partial class PricingPanel : UserControl
{
    private readonly KeyboardFocus _focus;
    private bool _shown;

    // The control focus left when the panel opened — where closing returns it.
    // Null when there is no account.
    private UIElement? _opener;

    internal PricingPanel(MainViewModel viewModel, KeyboardFocus focus)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(focus);
        ViewModel = viewModel;
        _focus = focus;
        InitializeComponent();

        // The paywall, checkout-waiting and trial panes sit in the paywall host.
        PaywallHost.Children.Add(new PaywallPanel(viewModel, focus));
        PaywallHost.Children.Add(new CheckoutWaitingPanel(viewModel));
        PaywallHost.Children.Add(new TrialHandOffPanel(viewModel));
        PaywallHost.Children.Add(new TrialStartedPanel(viewModel));

        Loaded += (_, _) =>
        {
            // Detaching before attaching keeps one subscription each if the panel is loaded again
            // after an unload, so a change never moves focus twice.
            ViewModel.PropertyChanged -= OnViewModelChanged;
            ViewModel.PropertyChanged += OnViewModelChanged;
            ViewModel.Paywall.PropertyChanged -= OnPaywallChanged;
            ViewModel.Paywall.PropertyChanged += OnPaywallChanged;
            // Taking the current state at load means only later changes count as opening or
            // closing.
            _shown = ViewModel.ShowPricingPanel;
        };
        Unloaded += (_, _) =>
        {
            // Detaching here stops the view model from calling into a panel that is off the tree.
            ViewModel.PropertyChanged -= OnViewModelChanged;
            ViewModel.Paywall.PropertyChanged -= OnPaywallChanged;
        };
    }

    public MainViewModel ViewModel { get; }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other properties and repeated notifications with an unchanged value are ignored, so
        // focus moves only on a real open or close.
        if (e.PropertyName != nameof(MainViewModel.ShowPricingPanel)
            || ViewModel.ShowPricingPanel == _shown)
        {
            return;
        }
        _shown = ViewModel.ShowPricingPanel;
        if (_shown)
        {
            // Remember where focus was, then focus the panel's first control
            // (after the visibility layout pass).
            _opener = ViewModel.Account.HasAccount
                ? _focus.FocusedOutside(this)
                : null;
            DispatcherQueue.TryEnqueue(() => _focus.FocusFirst(this));
        }
        else
        {
            // Hand focus back to the control that opened the panel, but only
            // while the player's controls are showing.
            var opener = _opener;
            // The opener is copied and cleared first, so the queued return uses this close's
            // control even if the panel reopens before the callback runs.
            _opener = null;
            DispatcherQueue.TryEnqueue(() =>
            {
                // ShowControls is read when the callback runs, not when the panel closed.
                if (ViewModel.ShowControls)
                {
                    _focus.Return(opener);
                }
            });
        }
    }

    private void OnPaywallChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Moving between paywall steps focuses the new step's first control.
        if (e.PropertyName == nameof(PaywallViewModel.Phase) && ViewModel.ShowPaywallPanel)
        {
            DispatcherQueue.TryEnqueue(() => _focus.FocusFirst(PaywallHost));
        }
    }
}
