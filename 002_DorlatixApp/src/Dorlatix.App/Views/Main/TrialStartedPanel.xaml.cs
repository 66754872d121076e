/*
 * User control exposing the main view model it is given, refusing null, then building its markup.
 */
namespace Dorlatix.App.Views.Main
{
    public sealed partial class TrialStartedPanel : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        public TrialStartedPanel(global::Dorlatix.App.ViewModels.MainViewModel viewModel)
        {
            // Assigned before InitializeComponent, so ViewModel is already set while the markup
            // loads.
            ViewModel = viewModel ?? throw new global::System.ArgumentNullException(nameof(viewModel));
            this.InitializeComponent();
        }

        public global::Dorlatix.App.ViewModels.MainViewModel ViewModel { get; }
    }
}
