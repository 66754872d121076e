/*
 * Moves keyboard focus into the panel when the view model's ShowReferralPanel turns true, and
 * hands it back to the element focused beforehand when it turns false. The handler is attached
 * only while loaded, and _shown filters out notifications that repeat the current value.
 */
namespace Dorlatix.App.Views.Main
{
    public sealed partial class ReferralPanel : global::Microsoft.UI.Xaml.Controls.UserControl
    {

        private readonly global::Dorlatix.App.Views.KeyboardFocus _focus;
        private bool _shown;
        private global::Microsoft.UI.Xaml.UIElement _opener;

        internal ReferralPanel(global::Dorlatix.App.ViewModels.MainViewModel viewModel, global::Dorlatix.App.Views.KeyboardFocus focus)
        {
            global::System.ArgumentNullException.ThrowIfNull(viewModel);
            global::System.ArgumentNullException.ThrowIfNull(focus);
            ViewModel = viewModel;
            _focus = focus;
            InitializeComponent();
            // Detaching first keeps a repeated Loaded from adding a second handler; syncing _shown
            // stops an already visible panel from grabbing focus.
            Loaded += delegate { ViewModel.PropertyChanged -= OnViewModelChanged; ViewModel.PropertyChanged += OnViewModelChanged; _shown = ViewModel.ShowReferralPanel; };
            Unloaded += delegate { ViewModel.PropertyChanged -= OnViewModelChanged; };
        }

        public global::Dorlatix.App.ViewModels.MainViewModel ViewModel { get; }

        void OnViewModelChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(global::Dorlatix.App.ViewModels.MainViewModel.ShowReferralPanel) || ViewModel.ShowReferralPanel == _shown)
                return;
            _shown = ViewModel.ShowReferralPanel;
            if (_shown)
            {
                // Record the outside focus before moving focus into the panel.
                _opener = _focus.FocusedOutside(this);
                DispatcherQueue.TryEnqueue(() => _focus.FocusFirst(this));
                return;
            }
            // Copying and clearing lets the queued callback use this opener while the next opening
            // records a fresh one.
            var opener = _opener;
            _opener = null;
            // Focus returns only if ShowControls is still true when the queued callback runs.
            DispatcherQueue.TryEnqueue(() => { if (ViewModel.ShowControls) _focus.Return(opener); });
        }
    }
}
