using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Dorlatix.App.Services;

namespace Dorlatix.App.Views.Main;

/// <summary>
/// The trust strip shown before payment: "Secure checkout by Stripe" and the payment marks.
/// The Pix mark shows only when <see cref="ShowsPix"/> is set; otherwise the set is card only.
/// </summary>
public sealed partial class CheckoutTrust : UserControl
{
    /// <summary>
    /// Default false, so the strip shows the card-only mark set until ShowsPix is set.
    /// </summary>
    public static readonly DependencyProperty ShowsPixProperty =
        DependencyProperty.Register(nameof(ShowsPix), typeof(bool), typeof(CheckoutTrust), new PropertyMetadata(false));

    public CheckoutTrust() => InitializeComponent();

    public bool ShowsPix
    {
        // The unboxing cast relies on the property being registered as bool with a bool default.
        get => (bool)GetValue(ShowsPixProperty);
        set => SetValue(ShowsPixProperty, value);
    }

    /// <summary>The screen reader description of the mark set (the marks themselves are brand names).</summary>
    internal static string MarksName(bool pix) => pix
        ? "Pix, Visa, Mastercard, American Express"
        : "Visa, Mastercard, American Express";
}
