/*
 * Panel that takes its view model through the constructor and exposes it read-only for the markup.
 */
namespace Dorlatix.App.Views.Main;

using System;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using Dorlatix.App.ViewModels;

public sealed partial class ControlsPanel : UserControl
{
    public ControlsPanel(MainViewModel viewModel)
    {
        // Assigned before InitializeComponent, so the property is already set while the markup
        // loads; a null argument throws.
        this.ViewModel = viewModel ?? throw new System.ArgumentNullException(nameof(viewModel));

        this.InitializeComponent();
    }

    public MainViewModel ViewModel { get; }
}
