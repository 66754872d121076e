/*
 * WinUI user control that requires the main view model in its constructor and keeps it as a
 * read-only property.
 */
using System;
using Microsoft.UI.Xaml.Controls;
using Dorlatix.App.ViewModels;

namespace Dorlatix.App.Views.Main
{
    public sealed partial class ReferralBanners : UserControl
    {
        public ReferralBanners(MainViewModel viewModel)
        {
            // Null is rejected, and the view model is set before InitializeComponent so it already
            // exists while the markup loads.
            ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            InitializeComponent();
        }

        public MainViewModel ViewModel { get; }
    }
}
