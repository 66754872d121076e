/*
 * A user control that requires a main view model and, when its restore button is clicked, queues a
 * focus call on its dispatcher.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dorlatix.App.ViewModels;

namespace Dorlatix.App.Views.Main
{
    public sealed partial class TrialHandOffPanel : UserControl
    {
        public TrialHandOffPanel(MainViewModel viewModel)
        {
            // A null view model throws here, before the component is initialized.
            ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            InitializeComponent();
        }

        public MainViewModel ViewModel { get; }

        private void OnRestoreClick(object sender, RoutedEventArgs e)
        {
            // TryEnqueue runs FocusCode after this click handler returns, not inside it.
            DispatcherQueue.TryEnqueue(Restore.FocusCode);
        }
    }
}
