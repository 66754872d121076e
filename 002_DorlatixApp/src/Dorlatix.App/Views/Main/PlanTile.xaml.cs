/*
 * Code-behind for a XAML-defined element whose construction only loads its markup.
 */
using Microsoft.UI.Xaml;

namespace Dorlatix.App.Views.Main;

public sealed partial class PlanTile
{
    public PlanTile()
    {
        // Builds the elements declared in the paired XAML.
        InitializeComponent();
    }
}
