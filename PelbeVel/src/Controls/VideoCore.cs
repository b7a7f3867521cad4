/*
 * Attached settings the PTZ window's markup puts on its camera list (lbMain): whether picking an
 * item selects its control window, the default control container and the default layout name.
 * They are stored on the element; nothing in this program reads them back.
 */
using Avalonia;
using Avalonia.Controls;

namespace PelbeVel.Controls;

public sealed class VideoCore
{
    private VideoCore() { }

    public static readonly AttachedProperty<bool> AutoSelectControlWindowProperty =
        AvaloniaProperty.RegisterAttached<VideoCore, Control, bool>("AutoSelectControlWindow");

    public static readonly AttachedProperty<string> DefaultControlContainerProperty =
        AvaloniaProperty.RegisterAttached<VideoCore, Control, string>("DefaultControlContainer", "");

    public static readonly AttachedProperty<string> DefaultLayoutProperty =
        AvaloniaProperty.RegisterAttached<VideoCore, Control, string>("DefaultLayout", "");

    public static bool GetAutoSelectControlWindow(Control element) => element.GetValue(AutoSelectControlWindowProperty);
    public static void SetAutoSelectControlWindow(Control element, bool value) => element.SetValue(AutoSelectControlWindowProperty, value);

    public static string GetDefaultControlContainer(Control element) => element.GetValue(DefaultControlContainerProperty);
    public static void SetDefaultControlContainer(Control element, string value) => element.SetValue(DefaultControlContainerProperty, value);

    public static string GetDefaultLayout(Control element) => element.GetValue(DefaultLayoutProperty);
    public static void SetDefaultLayout(Control element, string value) => element.SetValue(DefaultLayoutProperty, value);
}
