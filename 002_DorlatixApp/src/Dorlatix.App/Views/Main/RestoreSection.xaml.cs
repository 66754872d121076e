/*
 * Code-behind for a restore-purchase section. It exposes an Account view model and a LinkId
 * automation id as dependency properties, and the compiled bindings read both. Its click handlers
 * move keyboard focus to the email or code box.
 */
namespace Dorlatix.App.Views.Main;

using Microsoft.UI.Xaml;
using Dorlatix.App.ViewModels;

public sealed partial class RestoreSection
{
    public static readonly DependencyProperty AccountProperty = DependencyProperty.Register(
        nameof(Account),
        typeof(AccountViewModel),
        typeof(RestoreSection),
        new PropertyMetadata(null, (d, _) => ((RestoreSection)d).Bindings.Update()));

    public static readonly DependencyProperty LinkIdProperty = DependencyProperty.Register(
        nameof(LinkId),
        typeof(string),
        typeof(RestoreSection),
        new PropertyMetadata("Restore.Open"));

    public RestoreSection()
    {
        // Loads the markup, fills EmailBox and CodeBox, and attaches the click handlers.
        InitializeComponent();
    }

    /// <summary>The account whose purchase the section restores.</summary>
    public AccountViewModel? Account
    {
        get => (AccountViewModel?)GetValue(AccountProperty);
        set => SetValue(AccountProperty, value);
    }

    /// <summary>The automation id of the "Restore my purchase" link.</summary>
    public string LinkId
    {
        get => (string)GetValue(LinkIdProperty);
        set => SetValue(LinkIdProperty, value);
    }

    public void FocusCode()
    {
        CodeBox.Focus(FocusState.Programmatic);
    }

    private void OnRestoreClick(object sender, RoutedEventArgs e)
    {
        CodeBox.Focus(FocusState.Programmatic);
    }

    private void OnSendClick(object sender, RoutedEventArgs e)
    {
        EmailBox.Focus(FocusState.Programmatic);
    }
}
