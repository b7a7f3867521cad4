/*
 * Binds the Replay window's controls to the static ReplayController. Handlers pass user choices to
 * the controller, and Refresh copies its state, transition settings, messages and remaining-use
 * count back into the controls. Refresh runs on every StateChanged event and on a 250 ms timer, so
 * the window stays current even when no event fires. The _syncing flag is set while Refresh writes
 * values into the toggle and the rate box, so their handlers do not send those values back as user
 * input. Opening the window captures the rates; closing it unsubscribes, stops the timer and
 * restores the rates.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using PelbeVel.Controls;

namespace PelbeVel;

/// <summary>
/// The Replay floating window: Replay ON/OFF toggle (while it is on, the normal recording is
/// locked out), the transition settings of the Replay Auto (Mix / Dip / Wipe + rate), the
/// Replay IN / OUT button (with a recording lamp in it), the Abort button, the state message
/// line, and the per-app-start no-activation counter.
/// </summary>
public partial class ReplayWindow : Window
{
    private static readonly IBrush DimBrush    = new SolidColorBrush(Color.Parse("#6F6F6F"));
    private static readonly IBrush TextBrush   = new SolidColorBrush(Color.Parse("#E6E8EC"));
    private static readonly IBrush RecBrush    = new SolidColorBrush(Color.Parse("#D97777"));
    private static readonly IBrush OnAirBrush  = new SolidColorBrush(Color.Parse("#22D3EE"));
    private static readonly IBrush MutedBrush  = new SolidColorBrush(Color.Parse("#A0A0A0"));

    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// True only while Refresh writes EnableToggle or RateBox; their Click and ValueChanged
    /// handlers return early then, so a programmatic update is not taken as a user action.
    /// </summary>
    private bool _syncing;

    public ReplayWindow()
    {
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };

        InitializeComponent();

        EnableToggle.Click += async (_, _) =>
        {
            if (_syncing) return;
            // IsChecked has already flipped when Click fires, so checked means the user asked for
            // on; the Refresh that follows sets the toggle back to ReplayController.State whatever
            // the click did.
            if (EnableToggle.IsChecked == true)
                await ReplayController.EnableAsync(this);
            else
                await ReplayController.DisableAsync();
            Refresh();
        };

        // Transition settings (apply to the Replay Auto between the replay and the live picture).
        AutoModeButton.Click += (_, _) => ReplayController.SetTransitionMode("Auto");
        CutModeButton.Click  += (_, _) => ReplayController.SetTransitionMode("Cut");
        foreach (var b in new[] { MixButton, DipButton, WipeButton })
            b.Click += (s, _) => ReplayController.SetTransitionStyle((s as Button)?.Tag as string ?? "Mix");
        RateBox.Value = (decimal)ReplayController.TransitionRate;
        // Tunnel routing runs this handler before bubbling handlers, and it marks the event
        // handled, so they do not also step the value.
        RateBox.AddHandler(InputElement.PointerWheelChangedEvent, OnRateWheelChanged,
            Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: false);
        RateBox.ValueChanged += (_, e) =>
        {
            if (!_syncing && e.NewValue is decimal v) ReplayController.SetTransitionRate((double)v);
        };

        DeleteOnCloseToggle.IsChecked = ReplayController.DeleteClipsOnClose;
        // These toggles have no _syncing guard because the code sets them from the controller only
        // once, before the handler is attached.
        DeleteOnCloseToggle.PropertyChanged += (_, e) =>
        {
            if (e.Property == CustomToggle.IsCheckedProperty)
                ReplayController.SetDeleteClipsOnClose(DeleteOnCloseToggle.IsChecked);
        };
        DskOffToggle.IsChecked = ReplayController.DskOffDuringReplay;
        DskOffToggle.PropertyChanged += (_, e) =>
        {
            if (e.Property == CustomToggle.IsCheckedProperty)
                ReplayController.SetDskOffDuringReplay(DskOffToggle.IsChecked);
        };

        InOutButton.Click  += async (_, _) => await ReplayController.InOutAsync();
        AbortButton.Click  += async (_, _) => await ReplayController.AbortAsync();

        ReplayController.StateChanged += Refresh;
        _refreshTimer.Tick += (_, _) => Refresh();
        _refreshTimer.Start();
        ReplayController.WindowOpen = true;
        ReplayController.OnWindowOpened();

        Opened += async (_, _) => await ReplayController.CaptureRatesAsync();
        // The controller is static, so without this unsubscribe it would keep calling Refresh on
        // the closed window and keep that window alive.
        Closed += async (_, _) =>
        {
            ReplayController.StateChanged -= Refresh;
            _refreshTimer.Stop();
            ReplayController.WindowOpen = false;
            // The transition rates go back, and the Replay clips are deleted when requested.
            ReplayController.OnWindowClosed();
            await ReplayController.RestoreRatesAsync();
        };

        Refresh();
    }

    /// <summary>
    /// Mouse wheel on Rate: 0.1 per notch; with Ctrl held, 0.5; with Shift held, 1.
    /// </summary>
    private void OnRateWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (sender is not NumericUpDown box || !box.IsEnabled)
            return;
        var mods = e.KeyModifiers;
        // Shift is checked first, so Shift+Ctrl gives 10 × Increment; example: Increment 0.1,
        // Value 1.00, Ctrl and one notch up gives 1.50, clamped to Maximum.
        decimal step = (mods.HasFlag(KeyModifiers.Shift) ? 10 : mods.HasFlag(KeyModifiers.Control) ? 5 : 1)
                       * box.Increment;
        // A null Value steps from Minimum.
        decimal current = box.Value ?? box.Minimum;
        // Tilt or horizontal wheels report only Delta.X, and only the sign is used, so one event
        // always moves exactly one step.
        double delta = e.Delta.Y != 0 ? e.Delta.Y : e.Delta.X;
        if (delta > 0) box.Value = Math.Min(current + step, box.Maximum);
        else if (delta < 0) box.Value = Math.Max(current - step, box.Minimum);
        // Set even when the delta is zero, so no other handler reacts to this wheel event.
        e.Handled = true;
    }

    private void Refresh()
    {
        var state = ReplayController.State;
        bool on = state != ReplayState.Off;

        _syncing = true;
        EnableToggle.IsChecked = on;
        EnableToggle.Content = on ? "Replay OFF" : "Replay ON";
        _syncing = false;
        // The toggle works only in Off or Ready, so Replay cannot be switched off while recording
        // or on air.
        EnableToggle.IsEnabled = state is ReplayState.Off or ReplayState.Ready;

        // Transition settings group.
        bool modeAuto = ReplayController.TransitionMode == "Auto";
        AutoModeButton.IsEnabled = on;
        CutModeButton.IsEnabled = on;
        AutoModeButton.Classes.Set("GombAktiv", modeAuto);
        CutModeButton.Classes.Set("GombAktiv", !modeAuto);
        foreach (var b in new[] { MixButton, DipButton, WipeButton })
        {
            b.IsEnabled = on && modeAuto;
            b.Classes.Set("GombAktiv", modeAuto && (b.Tag as string) == ReplayController.TransitionStyle);
        }
        RateBox.IsEnabled = on && modeAuto;
        // Show the stored value, unless the user is just typing in it.
        if (!RateBox.IsFocused && !RateBox.IsKeyboardFocusWithin)
        {
            _syncing = true;
            RateBox.Value = (decimal)ReplayController.TransitionRate;
            _syncing = false;
        }

        if (state == ReplayState.Recording)
        {
            InOutButton.IsEnabled = true;
            InOutButton.Classes.Set("Recording", true);
            InOutButton.Classes.Set("GombAktiv", true);
            InOutText.Text = "Replay OUT";
        }
        else
        {
            // Replay IN is offered only in Ready and while the free-use limit is not reached;
            // while recording, the same button ends the clip.
            InOutButton.IsEnabled = state == ReplayState.Ready && !ReplayController.LimitReached;
            InOutButton.Classes.Set("Recording", false);
            InOutButton.Classes.Set("GombAktiv", false);
            InOutText.Text = "Replay IN";
        }

        AbortButton.IsEnabled = state is ReplayState.Recording or ReplayState.OnAir
                                  or ReplayState.Loaded or ReplayState.Playing;

        StatusText.Text = ReplayController.StatusText;
        StatusText.Foreground = state switch
        {
            ReplayState.Off       => DimBrush,
            ReplayState.Recording => RecBrush,
            ReplayState.OnAir     => OnAirBrush,
            _                     => TextBrush
        };
        // An empty Message falls back to the start hint.
        MessageText.Text = ReplayController.Message.Length > 0 ? ReplayController.Message
                                                               : "Turn Replay on to start.";
        MessageText.Foreground = ReplayController.MessageIsError ? RecBrush : MutedBrush;

        int? left = ReplayController.RemainingFreeReplays;
        // A null count hides the hint completely; a count of 0 or less shows the used-up text.
        LicenseHint.IsVisible = left.HasValue;
        if (left.HasValue)
        {
            int n = left.Value;
            LicenseHint.Text = n > 0
                ? $"Without activation {5} replays per start of the application — {n} left. "
                  + "Activate FENVONEX GoStream Controller for unlimited replays."
                : $"The {5} replays without activation have been used. "
                  + "Restart the application, or activate FENVONEX GoStream Controller for unlimited replays.";
        }
    }
}
