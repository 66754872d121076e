/*
 * Builds a user control around a main view model that is passed in at construction and exposed
 * read-only.
 */
using System;
using Microsoft.UI.Xaml.Controls;
using Dorlatix.App.ViewModels;
namespace Dorlatix.App.Views.Main
{
    public sealed partial class PlanBanners : UserControl
    {
        /// <summary>
        /// Rejects a null view model before loading the markup, so ViewModel is never null once
        /// construction succeeds.
        /// </summary>
        public PlanBanners(MainViewModel viewModel) { ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel)); this.InitializeComponent(); }
        public MainViewModel ViewModel { get; }
    }
}
