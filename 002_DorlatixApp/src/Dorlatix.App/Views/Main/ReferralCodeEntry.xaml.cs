using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using System;
using System.ComponentModel;
using Dorlatix.App.Services;
using Dorlatix.App.ViewModels;
using VirtualKey = Windows.System.VirtualKey;

namespace Dorlatix.App.Views.Main;

// Menu-bar entry point for a referral code: a link that opens a flyout with the code-entry form.
public sealed partial class ReferralCodeEntry : UserControl
{
    public ReferralCodeEntry(MainViewModel viewModel)
    {
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();

        // Listen to the referral state only while loaded, so focus can follow it
        // while the flyout is open.
        Loaded += (_, _) =>
        {
            // Remove before adding, so a control that is loaded again after being unloaded, or
            // gets Loaded more than once, never holds two subscriptions.
            ViewModel.Referrals.PropertyChanged -= OnReferralsChanged;
            ViewModel.Referrals.PropertyChanged += OnReferralsChanged;
        };
        Unloaded += (_, _) => ViewModel.Referrals.PropertyChanged -= OnReferralsChanged;
    }

    public MainViewModel ViewModel { get; }

    private void OnLinkClick(object sender, RoutedEventArgs e) =>
        FlyoutBase.ShowAttachedFlyout((FrameworkElement)sender);

    private void OnCodeKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter submits.
        if (e.Key != VirtualKey.Enter) return;
        // Enter is marked handled even when the command cannot run, so the key never goes on to
        // other handlers.
        e.Handled = true;
        if (ViewModel.Referrals.ApplyCodeCommand.CanExecute(null))
            ViewModel.Referrals.ApplyCodeCommand.Execute(null);
    }

    private void OnApplyClick(object sender, RoutedEventArgs e) => CodeBox.Focus(FocusState.Programmatic);

    // The Remove button collapses with the applied panel, so move focus back to the
    // code box inside the flyout instead of letting it fall back to the window.
    private void OnRemoveClick(object sender, RoutedEventArgs e) =>
        DispatcherQueue.TryEnqueue(() => CodeBox.Focus(FocusState.Programmatic));

    /// <summary>
    /// The focus change is queued on the dispatcher instead of made in this handler, so it runs
    /// after the property change has been handled.
    /// </summary>
    private void OnReferralsChanged(object sender, PropertyChangedEventArgs e)
    {
        // Once a code has been applied while the flyout is open, move focus to the
        // Remove button, since the entry form it was in is no longer shown.
        if (e.PropertyName == nameof(ReferralViewModel.HasAppliedCode) &&
            ViewModel.Referrals.HasAppliedCode && CodeFlyout.IsOpen)
            DispatcherQueue.TryEnqueue(() => RemoveButton.Focus(FocusState.Programmatic));
    }
}
