using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Dorlatix.App.Views;

// Resource dictionary loaded from its XAML file.
public sealed partial class PrimaryPlanRow : ResourceDictionary
{
    /// <summary>
    /// Without InitializeComponent the XAML resources never load, leaving this dictionary empty.
    /// </summary>
    public PrimaryPlanRow() => InitializeComponent();
}
