/*
 * A start-translation button whose label, icon and busy spinner follow the BusyTitle property,
 * with Command, ButtonId and IsRunning exposed as bindable dependency properties. Setting
 * BusyTitle fires OnBusyTitleChanged, which calls ShowBusy to swap the label, accessible name,
 * spinner and icon. The constructor runs ShowBusy once after InitializeComponent so the named
 * parts exist and start in the idle state.
 */
using System.Windows.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Dorlatix.App.Services;

namespace Dorlatix.App.Views;

// The start button that flips to a stop affordance while a session runs.
public sealed partial class TranslateButton : UserControl
{
    public static readonly DependencyProperty IsRunningProperty = DependencyProperty.Register(
        nameof(IsRunning), typeof(bool), typeof(TranslateButton), new PropertyMetadata(false));

    /// <summary>
    /// Of the four properties, only this one has a change callback, so it alone updates the
    /// visuals.
    /// </summary>
    public static readonly DependencyProperty BusyTitleProperty = DependencyProperty.Register(
        nameof(BusyTitle), typeof(string), typeof(TranslateButton), new PropertyMetadata(null, OnBusyTitleChanged));

    public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
        nameof(Command), typeof(ICommand), typeof(TranslateButton), new PropertyMetadata(null));

    public static readonly DependencyProperty ButtonIdProperty = DependencyProperty.Register(
        nameof(ButtonId), typeof(string), typeof(TranslateButton), new PropertyMetadata(string.Empty));

    public TranslateButton()
    {
        InitializeComponent();
        // The default null never raises the change callback, so this call applies the localized
        // idle label and idle icon.
        ShowBusy(null);
    }

    public bool IsRunning
    {
        get => (bool)this.GetValue(IsRunningProperty);
        set => this.SetValue(IsRunningProperty, value);
    }

    public string? BusyTitle
    {
        get => (string?)this.GetValue(BusyTitleProperty);
        set => this.SetValue(BusyTitleProperty, value);
    }

    public ICommand? Command
    {
        get => (ICommand?)this.GetValue(CommandProperty);
        set => this.SetValue(CommandProperty, value);
    }

    public string ButtonId
    {
        get => (string)this.GetValue(ButtonIdProperty);
        set => this.SetValue(ButtonIdProperty, value);
    }

    private static void OnBusyTitleChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        ((TranslateButton)sender).ShowBusy((string?)e.NewValue);
    }

    private void ShowBusy(string? busyTitle)
    {
        // Null and empty both mean idle; e.g. "Connecting" gives busy = true, label "Connecting",
        // spinner active and idle icon collapsed.
        bool busy = !string.IsNullOrEmpty(busyTitle);
        string label = busy ? busyTitle! : L10n.Get("Start Translating");
        this.StartText.Text = label;
        // Keeps the accessible name equal to the visible label in both states.
        AutomationProperties.SetName(this.StartButton, label);
        // Blocks pointer clicks while busy without changing IsEnabled.
        this.StartButton.IsHitTestVisible = !busy;
        this.BusyRing.IsActive = busy;
        this.BusyRing.Visibility = Palette.Show(busy);
        this.IdleIcon.Visibility = Palette.Show(!busy);
    }
}
