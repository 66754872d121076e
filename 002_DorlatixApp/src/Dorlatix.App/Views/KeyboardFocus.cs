using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Dorlatix.App.Views;

/// <summary>
/// Keyboard navigation and focus return for tray panels.
///
/// Whether to draw a focus ring depends on how the last input arrived.
/// This is tracked at the panel root with handledEventsToo: true. A KeyDown
/// bubbles up from the focused element, but the controls that take focus
/// (buttons, toggle switches) mark keys handled, so the handler is
/// registered with handledEventsToo. A pointer press resets the flag.
/// </summary>
internal sealed class KeyboardFocus
{
    private readonly UIElement _root;

    // False until the first key arrives, so the first ring the user sees
    // comes from a key they pressed.
    private bool _keyboard;

    public KeyboardFocus(UIElement root)
    {
        ArgumentNullException.ThrowIfNull(root);
        _root = root;

        // handledEventsToo: true, because a focused control consumes these
        // and a handler without it would never see the keystroke.
        root.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, _) => _keyboard = true), true);
        root.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => _keyboard = false), true);
    }

    public bool Focus(UIElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // The ring style follows the last input, so pointer users get no ring. If the element
        // refuses focus, nothing is scrolled and false is returned.
        if (!element.Focus(_keyboard ? FocusState.Keyboard : FocusState.Pointer)) return false;
        // Scrolls at once rather than animating, so the element is in view as focus lands.
        element.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
        return true;
    }

    public bool FocusFirst(DependencyObject scope)
    {
        // False when the scope holds nothing focusable, letting callers try a wider scope.
        return FocusManager.FindFirstFocusableElement(scope) is UIElement element && Focus(element);
    }

    public bool FocusTop() => FocusFirst(_root);

    /// <summary>
    /// The focused element, if it lies outside the given panel.
    /// </summary>
    public UIElement FocusedOutside(UIElement panel)
    {
        // XamlRoot is null until the root is in a live tree; then nothing counts as focused.
        XamlRoot xamlRoot = _root.XamlRoot;
        return xamlRoot is not null &&
               FocusManager.GetFocusedElement(xamlRoot) is UIElement focused &&
               !IsWithin(focused, panel)
            ? focused
            : null;
    }

    public void Return(UIElement opener)
    {
        // Measure the tree before handing over keyboard focus, so an element
        // that has just been shown can take it.
        _root.UpdateLayout();

        // Return goes to the opener if it is still shown.
        if (opener is not null)
        {
            if (IsShown(opener) && Focus(opener))
            {
                return;
            }

            // Otherwise, walking up from the opener, the first ancestor still
            // shown with something focusable receives it.
            DependencyObject parent = VisualTreeHelper.GetParent(opener);
            // The walk stops below the root, which the final FocusTop covers. It also stops at the
            // first parent that is not a UIElement.
            while (parent is UIElement ancestor && ancestor != _root)
            {
                if (IsShown(ancestor) && FocusFirst(ancestor)) return;
                parent = VisualTreeHelper.GetParent(ancestor);
            }
        }

        // Reached when there is no opener or nothing along its ancestors took focus; failure here
        // is ignored.
        FocusTop();
    }

    /// <summary>
    /// Whether an element is still shown. Visibility inherits down the tree,
    /// so any collapsed ancestor below the root counts, since the element's
    /// own property is Visible either way.
    /// </summary>
    private bool IsShown(UIElement element)
    {
        // The root's own visibility is never checked. An element outside the root's tree walks up
        // to null and counts as shown.
        for (DependencyObject current = element; current is not null && current != _root;
             current = VisualTreeHelper.GetParent(current))
        {
            if (current is UIElement candidate && candidate.Visibility == Visibility.Collapsed)
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsWithin(DependencyObject element, DependencyObject scope)
    {
        for (DependencyObject current = element; current is not null;
             current = VisualTreeHelper.GetParent(current))
        {
            // An element equal to the scope counts as within it.
            if (current == scope) return true;
        }

        return false;
    }
}
