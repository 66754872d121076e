using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Dorlatix.App.Services;
using Dorlatix.App.ViewModels;

namespace Dorlatix.App.Views.Main;

// Shows the free week as a timeline: the day it ends, the reminder, and today.
public sealed partial class TrialTimeline : UserControl
{
    /// <summary>
    /// Assigning a new view model calls Bindings.Update so the x:Bind bindings re-read its dates;
    /// one-time bindings would otherwise keep the old values.
    /// </summary>
    public static readonly DependencyProperty PaywallProperty =
        DependencyProperty.Register(nameof(Paywall), typeof(PaywallViewModel), typeof(TrialTimeline),
            new PropertyMetadata(null, (d, _) => ((TrialTimeline)d).Bindings.Update()));

    // The view model whose dates the timeline reads.
    public PaywallViewModel? Paywall
    {
        get => (PaywallViewModel?)GetValue(PaywallProperty);
        set => SetValue(PaywallProperty, value);
    }

    public TrialTimeline() => InitializeComponent();
}
