using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Dorlatix.App.Views.Main;

/// <summary>
/// A stack of controls that screen readers announce as one group, under the name its
/// <c>AutomationProperties.Name</c> gives it. Radio buttons in it choose among themselves.
/// </summary>
public sealed partial class GroupPanel : StackPanel
{
    protected override AutomationPeer OnCreateAutomationPeer() => new GroupPeer(this);

    private sealed partial class GroupPeer(GroupPanel owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
    }
}
