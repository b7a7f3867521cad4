/*
 * Routes operator input from the PTZ window to the view model. A right-click on a preset opens a
 * rename flyout, which writes the name for the camera selected in lbMain. HoldButton makes a
 * button drive only while it is held. Joystick moves are forwarded with the pad's Control state.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using System;
using PelbeVel.Controls;
using PelbeVel.Models;

namespace PelbeVel;

/// <summary>
/// The PTZ operator window: camera buttons, joystick pad and presets.
/// </summary>
public partial class PtzWindow : Window
{
    /// <summary>Preset rename: a right-click on a preset button opens a flyout with
    /// a name box. Enter or Save applies the name; Escape closes without saving.</summary>
    private void OnPresetRenameRequested(object? sender, ContextRequestedEventArgs e)
    {
        // Bad tags or out-of-range indexes return early and leave the event unhandled.
        if (sender is not Control c || c.Tag is not int preset
            || preset < 0 || preset >= _viewModel.PresetButtons.Count) return;
        if (lbMain.SelectedItem is not CamViewInfo cam) return;
        // The camera index is captured here, so changing the selection while the flyout is open
        // does not change which camera gets the name.
        int camera = cam.Index;

        var box = new TextBox();
        var save = new Button { Content = "Save" };
        var row = new StackPanel();
        row.Classes.Add("flyoutRow");
        row.Children.Add(box);
        row.Children.Add(save);
        var flyout = new Flyout { Content = row };

        void Apply()
        {
            // Null text is saved as an empty name.
            _viewModel.SetPresetName(camera, preset, box.Text ?? "");
            flyout.Hide();
        }

        save.Click += (_, _) => Apply();
        box.KeyDown += (_, ke) =>
        {
            if (ke.Key == Key.Enter)
            {
                Apply();
                ke.Handled = true;
                return;
            }
            if (ke.Key == Key.Escape)
            {
                flyout.Hide();
                ke.Handled = true;
            }
        };
        // Focus and select-all are posted so they run after the Opened event returns.
        flyout.Opened += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            box.Focus();
            box.SelectAll();
        });

        flyout.ShowAt(c);
        e.Handled = true;
    }

    /// <summary>Hold-to-drive: start the camera moving with this button's
    /// command on a left press and stop on release or when the pointer
    /// capture is lost.</summary>
    private static void HoldButton(Button button, Action start, Action stop)
    {
        button.PointerPressed += (_, e) =>
        {
            // Only a left press starts, but any release stops.
            if (e.GetCurrentPoint(button).Properties.IsLeftButtonPressed) start();
        };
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
