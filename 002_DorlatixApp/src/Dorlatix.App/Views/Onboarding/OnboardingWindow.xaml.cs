using System;

namespace Dorlatix.App.Views.Onboarding {
    /// <summary>
    /// The first-run window: a fixed-width column that fits its height to its content.
    /// </summary>
    public sealed partial class OnboardingWindow : global::Microsoft.UI.Xaml.Window {
        /// <summary>
        /// Both sizes are in device-independent units; at scale 1.5 the width becomes 642 pixels.
        /// </summary>
        private const int Width = 428;
        private const int InitialHeight = 760;

        /// <summary>
        /// Builds the welcome window over the shared view model and sizes it to its own content.
        /// </summary>
        public OnboardingWindow(ViewModels.OnboardingViewModel viewModel) {
            ViewModel = viewModel ?? throw new global::System.ArgumentNullException(nameof(viewModel));

            InitializeComponent();
            Title = Services.L10n.Get("Welcome to Dorlatix");

            WindowIcon.Apply(this);
            // A welcome window is not a workspace: no maximize and no resize.
            global::Microsoft.UI.Windowing.OverlappedPresenter presenter =
                global::Microsoft.UI.Windowing.OverlappedPresenter.Create();
            presenter.IsMaximizable = false;
            presenter.IsResizable = false;
            AppWindow.SetPresenter(presenter);

            // Open at the initial height, in this monitor's scale, and from then on follow the content.
            double scale = WindowScale.For(this);
            AppWindow.ResizeClient(new global::Windows.Graphics.SizeInt32(
                (int)(Width * scale), (int)(InitialHeight * scale)));
            Body.SizeChanged += (_, e) => FitHeight(e.NewSize.Height);
        }

        /// <summary>The shared first-run state this window turns into controls.</summary>
        public ViewModels.OnboardingViewModel ViewModel { get; }

        /// <summary>
        /// Whether <paramref name="tone"/> says anything at all.
        /// </summary>
        public static Microsoft.UI.Xaml.Visibility HasNotice(ViewModels.NoticeTone tone) =>
            Palette.Show(tone != ViewModels.NoticeTone.None);

        /// <summary>
        /// Which notice glyph to show: the blocked-microphone mark when the microphone is blocked,
        /// otherwise one by tone.
        /// </summary>
        public static string NoticeGlyph(ViewModels.NoticeTone tone, bool microphoneBlocked) =>
            microphoneBlocked ? "\uf781"
                : tone == ViewModels.NoticeTone.Caution ? "\ue7f6" : "\ue783";

        /// <summary>
        /// The color of a tone's mark: the warning brush for a caution, the system critical brush
        /// otherwise.
        /// </summary>
        public static Microsoft.UI.Xaml.Media.Brush NoticeBrush(ViewModels.NoticeTone tone) =>
            Palette.Resource(tone == ViewModels.NoticeTone.Caution
                ? "DorlatixWarningBrush" : "SystemFillColorCriticalBrush");

        /// <summary>
        /// Follows the content: shave whatever is left below it, never grow past the monitor's work
        /// area — if the content somehow outgrows the screen, the body scrolls instead.
        /// </summary>
        private void FitHeight(double height) {
            // The rasterization scale exists only once the content has a XamlRoot; until then the
            // monitor's scale stands in.
            double scale = Root.XamlRoot?.RasterizationScale ?? WindowScale.For(this);
            // Work-area height covers the whole outer window, so subtract the title bar and
            // borders to get the largest client height that fits; a 1040-pixel work area with 32
            // pixels of chrome caps the client at 1008.
            int chrome = AppWindow.Size.Height - AppWindow.ClientSize.Height;
            int workArea = global::Microsoft.UI.Windowing.DisplayArea
                .GetFromWindowId(AppWindow.Id, global::Microsoft.UI.Windowing.DisplayAreaFallback.Primary)
                .WorkArea.Height - chrome;
            // Round up so a fractional pixel of content is never cut off; 481.3 units at scale
            // 1.25 gives 602 pixels.
            var size = new global::Windows.Graphics.SizeInt32(
                (int)Math.Ceiling(Width * scale),
                Math.Min((int)Math.Ceiling(height * scale), workArea));
            // Skip an unchanged size so a repeated SizeChanged does not issue another resize.
            if (size != AppWindow.ClientSize) AppWindow.ResizeClient(size);
        }
    }
}
