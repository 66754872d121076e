/*
 * Hosts the call panel control around a required MainViewModel, and exposes an IsWide flag whose
 * changes move the control between its Wide and Narrow visual states. A static helper decides
 * which of two caption flags controls caption visibility.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dorlatix.App.ViewModels;

namespace Dorlatix.App.Views.Main
{
    public sealed partial class CallPanel : UserControl
    {
        public static readonly DependencyProperty IsWideProperty = DependencyProperty.Register(
            nameof(IsWide),
            typeof(bool),
            typeof(CallPanel),
            new PropertyMetadata(false, OnIsWideChanged));

        /// <summary>
        /// The view model is required, so a null argument fails here before any markup loads.
        /// </summary>
        public CallPanel(MainViewModel viewModel)
        {
            // Stored before InitializeComponent, so the read-only ViewModel property is set for
            // the whole life of the control.
            ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            InitializeComponent();
        }

        public MainViewModel ViewModel { get; }

        public bool IsWide
        {
            get => (bool)GetValue(IsWideProperty);
            set => SetValue(IsWideProperty, value);
        }

        /// <summary>
        /// Wide layout uses captionsOn and narrow layout uses showCaptions. For example, (true,
        /// false, true) passes false to Palette.Show.
        /// </summary>
        public static Visibility CaptionsVisibility(bool showCaptions, bool captionsOn, bool wide)
        {
            return Palette.Show(wide ? captionsOn : showCaptions);
        }

        /// <summary>
        /// Runs on every IsWide change. Passing false to GoToState switches state without
        /// transitions.
        /// </summary>
        private static void OnIsWideChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            VisualStateManager.GoToState((CallPanel)sender, (bool)e.NewValue ? "Wide" : "Narrow", false);
        }
    }
}
