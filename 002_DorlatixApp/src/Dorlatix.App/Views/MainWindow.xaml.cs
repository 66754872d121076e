/*
 * Code-behind for the main window: it fills the XAML host containers with panels built from the
 * view model, sizes and places the window, and persists its bounds. It places the window from
 * saved bounds or from the display's work area, then switches the visual-state triggers from the
 * root width and two view-model flags. Position and size are captured in `_bounds` on each move or
 * resize and written to settings when the window closes. `InitializeComponent` must run before the
 * hosts are filled, and `Place` runs before the handlers are attached. Each activation refreshes
 * account, banners and referrals.
 */
using System;
using System.ComponentModel;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dorlatix.App.Services;
using Dorlatix.App.ViewModels;
using Dorlatix.App.Views.Main;

namespace Dorlatix.App.Views;

/// <summary>Dorlatix' single window: status banner and API key field, update banner and status footer, and the call console. <c>{x:Bind}</c> with a compiled code-behind lets the markup reach the internal view models.</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Sizes are in view-space units. `Place` multiplies them by the display scale before use.
    /// </summary>
    const int MinWidth = 440;
    const int MinHeight = 700;
    const int WideWidth = 880;
    const int WideHeight = 720;
    const int NarrowHeight = 1040;

    readonly SettingsStore _settings;
    readonly CallPanel _callPanel;
    readonly RecordingsPanel _recordingsPanel;
    /// <summary>
    /// Holds the last bounds seen while the window was visible and restored. It stays null until
    /// such a move or resize happens, and then `SaveBounds` writes nothing.
    /// </summary>
    WindowBounds? _bounds;
    
    public MainWindow(MainViewModel viewModel, SettingsStore settings)
    {
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));

        InitializeComponent();
        Title = L10n.Get("Dorlatix");
        WindowIcon.Apply(this);

        // One `KeyboardFocus` instance is shared by the referral, pricing and API key panels.
        var focus = new KeyboardFocus(Root);
        UpdateHost.Children.Add(new UpdatePanel(viewModel.Update));
        PlanBannersHost.Children.Add(new PlanBanners(viewModel));
        PlanBannersHost.Children.Add(new ReferralBanners(viewModel));
        // Kept in a field, like `_callPanel`, because `ApplyLayout` sets its layout flag on every
        // layout change.
        _recordingsPanel = new RecordingsPanel(viewModel);
        RecordingsHost.Children.Add(_recordingsPanel);
        ReferralHost.Children.Add(new ReferralPanel(viewModel, focus));
        PricingHost.Children.Add(new PricingPanel(viewModel, focus));
        ApiKeyHost.Children.Add(new ApiKeyPanel(viewModel, focus));
        ControlsHost.Children.Add(new ControlsPanel(viewModel));
        _callPanel = new CallPanel(viewModel);
        CallHost.Children.Add(_callPanel);
        AccountHost.Children.Add(new AccountPanel(viewModel));

        // Runs before `AppWindow.Changed` is subscribed, so the initial `MoveAndResize` is not
        // recorded into `_bounds`.
        Place();
        Root.SizeChanged += (_, _) => ApplyLayout();
        ViewModel.PropertyChanged += OnViewModelChanged;
        AppWindow.Changed += OnAppWindowChanged;
        // Both `Closing` and `Closed` save. A second call writes the same `_bounds` again.
        AppWindow.Closing += (_, _) => SaveBounds();
        Closed += (_, _) => SaveBounds();
        Activated += OnActivated;
    }

    public MainViewModel ViewModel { get; }
   

    public event EventHandler? QuitRequested;

    /// <summary>Restore the saved bounds, or size the window for its display area, in view-space units scaled by the display factor.</summary>
    void Place()
    {
        WindowBounds? saved = _settings.Current.MainWindow;
        // With saved bounds, the display nearest the saved rectangle is used. Otherwise the
        // display holding the window is used, falling back to the primary display.
        var area = (saved is null
            ? DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary)
            : DisplayArea.GetFromRect(new Windows.Graphics.RectInt32(saved.X, saved.Y, saved.Width, saved.Height), DisplayAreaFallback.Nearest))
            .WorkArea;
        WindowBounds workArea = new(area.X, area.Y, area.Width, area.Height);
        double scale = WindowScale.For(this);

        WindowBounds minimumSize = Scaled(MinWidth, MinHeight, scale);
        OverlappedPresenter presenter = OverlappedPresenter.Create();
        // The minimum is capped at the work area so a small display never forces the window larger
        // than it.
        presenter.PreferredMinimumWidth = Math.Min(minimumSize.Width, workArea.Width);
        presenter.PreferredMinimumHeight = Math.Min(minimumSize.Height, workArea.Height);
        AppWindow.SetPresenter(presenter);

        // Defaults are 880×720 for wide and 440×1040 for narrow, each scaled.
        // `WindowPlacement.Restore` chooses between them and the saved bounds.
        WindowBounds placed = WindowPlacement.Restore(saved, workArea, minimumSize, Scaled(WideWidth, WideHeight, scale), Scaled(MinWidth, NarrowHeight, scale));
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(placed.X, placed.Y, placed.Width, placed.Height));
    }

    /// <summary>
    /// Rounds up to whole pixels, so a scaled size never falls below the unscaled target. For
    /// example, at scale 1.25, 440×700 becomes 550×875.
    /// </summary>
    static WindowBounds Scaled(int width, int height, double scale) => new(0, 0, (int)Math.Ceiling(width * scale), (int)Math.Ceiling(height * scale));

    void ApplyLayout()
    {
        MainLayoutMode mode = MainLayout.For(Root.ActualWidth, ViewModel.ShowControls, ViewModel.ShowRecordingsPanel);
        NarrowTrigger.IsActive = mode == MainLayoutMode.Narrow;
        WideTrigger.IsActive = mode == MainLayoutMode.Wide;
        WidePanelTrigger.IsActive = mode == MainLayoutMode.WidePanel;
        WideRecordingsTrigger.IsActive = mode == MainLayoutMode.WideRecordings;
        _callPanel.IsWide = mode != MainLayoutMode.Narrow;
        _recordingsPanel.FillsHeight = mode == MainLayoutMode.WideRecordings;
    }

    void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name means all properties changed, so layout is recomputed then too.
        if (e.PropertyName is nameof(MainViewModel.ShowControls) or nameof(MainViewModel.ShowRecordingsPanel) or null)
            ApplyLayout();
    }

    void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        if (!args.DidPositionChange && !args.DidSizeChange) return;
        // Maximized or minimized states are skipped, so the saved bounds keep the normal window
        // size.
        if (sender.IsVisible && sender.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Restored })
            _bounds = new WindowBounds(sender.Position.X, sender.Position.Y, sender.Size.Width, sender.Size.Height);
    }

    void SaveBounds()
    {
        var bounds = _bounds;
        if (bounds is not null)
            _settings.Update(settings => settings with { MainWindow = bounds });
    }

    void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        // Any activation state other than `Deactivated` triggers the refreshes.
        if (args.WindowActivationState == WindowActivationState.Deactivated) return;
        ViewModel.Account.RefreshOnActivation();
        ViewModel.Banners.Refresh();
        ViewModel.Referrals.Refresh();
    }

    void OnQuit(object sender, RoutedEventArgs e) => QuitRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// The tooltip shows the full text only while it is trimmed. Passing null removes the tooltip.
    /// </summary>
    void OnVersionTrimmedChanged(TextBlock sender, IsTextTrimmedChangedEventArgs args) => ToolTipService.SetToolTip(sender, sender.IsTextTrimmed ? sender.Text : null);
}
