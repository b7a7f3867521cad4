/*
 * Routes operator input from the PTZ window to the view model. HoldButton makes a
 * button drive only while it is held. Joystick moves are forwarded with the pad's Control state.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using PelbeVel.Controls;

namespace PelbeVel;

/// <summary>
/// The PTZ operator window: camera buttons, joystick pad and presets.
/// </summary>
public partial class PtzWindow : Window
{
    /// <summary>Hold-to-drive: start the camera moving with this button's
    /// command on a left press and stop on release or when the pointer
    /// capture is lost.</summary>
    private static void HoldButton(Button button, Action start, Action stop)
    {
        button.AddHandler(InputElement.PointerPressedEvent, (object? _, PointerPressedEventArgs e) =>
        {
            // Only a left press starts, but any release stops.
            if (e.GetCurrentPoint(button).Properties.IsLeftButtonPressed) start();
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        // Capture loss also stops, so the drive cannot continue without a release; stop may run
        // twice.
        button.PointerReleased       += (_, _) => stop();
        button.PointerCaptureLost    += (_, _) => stop();
    }

    /// <summary>Joystick x/y → the pan/tilt drive, passing along whether
    /// Control is held on the pad.</summary>
    private void OnJoystick(double x, double y)
    {
        _viewModel.SetJoystick(x, y,
            joystick.Modifiers.HasFlag(KeyModifiers.Control));
    }
}
