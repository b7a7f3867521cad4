/*
 * Keyboard movement between the value fields of a settings window. Attach hooks Tab on the window
 * before any control sees it: while a text field has focus, Tab moves to the next visible, enabled
 * text field in the window (Shift+Tab to the previous one, wrapping at the ends), so the sliders,
 * switches and buttons in between are skipped. Elsewhere Tab keeps its normal behaviour.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace PelbeVel.Controls
{
    public static class FieldNavigation
    {
        public static void Attach(Window window) =>
            window.AddHandler(InputElement.KeyDownEvent, (_, e) => OnKeyDown(window, e), RoutingStrategies.Tunnel);

        private static void OnKeyDown(Window window, KeyEventArgs e)
        {
            if (e.Key != Key.Tab || window.FocusManager?.GetFocusedElement() is not TextBox current)
                return;
            // Visual tree order is the order the fields appear in; the text box inside a numeric
            // box counts as that box's field.
            var fields = window.GetVisualDescendants().OfType<TextBox>()
                .Where(t => t.IsEffectivelyVisible && t.IsEffectivelyEnabled && !t.IsReadOnly).ToList();
            int at = fields.IndexOf(current);
            if (at < 0 || fields.Count < 2)
                return;
            int step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1;
            var next = fields[(at + step + fields.Count) % fields.Count];
            next.Focus(NavigationMethod.Tab);
            next.SelectAll();
            e.Handled = true;
        }
    }
}
