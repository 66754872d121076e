/*
 * A XAML user control that keeps the update view model it is given as a read-only property for its
 * markup to bind to.
 */
namespace Dorlatix.App.Views.Main;

using System;
using CommunityToolkit.Mvvm.Input;
using global::Dorlatix.App.Services;
using global::Dorlatix.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Windows.UI;

/// <summary>Banner + distraction-free progress panel for updates.</summary>
public sealed partial class UpdatePanel : UserControl
{
    public UpdatePanel(UpdateViewModel update)
    {
        // Set before InitializeComponent, so Update is populated when the markup loads; a null
        // argument throws instead.
        Update = update ?? throw new ArgumentNullException(nameof(update));
        this.InitializeComponent();
    }

    public UpdateViewModel Update { get; }
}
