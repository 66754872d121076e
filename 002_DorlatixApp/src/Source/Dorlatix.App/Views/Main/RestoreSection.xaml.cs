namespace Dorlatix.App.Views.Main;

using Microsoft.UI.Xaml;

public sealed partial class RestoreSection
{
    public RestoreSection()
    {
        InitializeComponent();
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
