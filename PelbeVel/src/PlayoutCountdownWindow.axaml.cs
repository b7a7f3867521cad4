/*
 * Shows the on-air clip, time remaining, elapsed over total, progress and the next clip, all read
 * from PlayoutEngine on each redraw. Redraws happen on engine state changes, posted to the UI
 * thread, and on a 250 ms timer that also flips the blink phase. A static field keeps at most one
 * window open through ShowOrActivate and is cleared when the window closes. Key handling tunnels,
 * so F11 and Esc reach the window before any focused child.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace PelbeVel;

/// <summary>
/// PlayoutCountdownWindow — large floating countdown for the on-air clip.
/// </summary>
public partial class PlayoutCountdownWindow : Window
{
    /// <summary>
    /// The single open window, which is reused while set and is cleared on close so the next call
    /// builds a new one.
    /// </summary>
    private static PlayoutCountdownWindow? _current;
    private readonly DispatcherTimer _timer;
    private bool _blinkOn = true;

    public PlayoutCountdownWindow()
    {
        InitializeComponent();
        PlayoutEngine.StateChanged += OnStateChanged;
        // Tunnel routing lets the window see F11 and Esc before a focused child control can handle
        // them.
        AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // Each tick flips the blink phase and redraws, so one blink cycle lasts 500 ms and the
        // countdown keeps moving between engine events.
        _timer.Tick += (_, _) => { _blinkOn = !_blinkOn; UpdateView(); };
        _timer.Start();

        Closed += (_, _) =>
        {
            _timer.Stop();
            // The engine event is static, so without unsubscribing it would keep a reference to
            // the closed window and keep updating it.
            PlayoutEngine.StateChanged -= OnStateChanged;
            _current = null;
        };

        UpdateView();
    }

    public static void ShowOrActivate()
    {
        if (_current != null)
        {
            if (_current.WindowState == WindowState.Minimized)
                _current.WindowState = WindowState.Normal;
            _current.Activate();
            return;
        }

        _current = new PlayoutCountdownWindow();
        _current.Show();
    }

    private void OnStateChanged()
    {
        // Posting queues the redraw on the UI thread, so controls are touched only there, whatever
        // thread raises the event.
        Dispatcher.UIThread.Post(UpdateView);
    }

    private void UpdateView()
    {
        var onAir = PlayoutEngine.OnAir;
        var next = PlayoutEngine.Next;

        OnAirName.Text = onAir?.DisplayName ?? "—";
        NextName.Text = next is null ? "Next: —" : "Next: " + next.DisplayName;

        if (!PlayoutEngine.TryGetProgress(out int elapsed, out int remaining))
        {
            // A clip on air with no progress shows "ACTION"; with nothing on air the placeholders
            // return.
            RemainingText.Text = onAir != null ? "ACTION" : "--:--";
            ElapsedText.Text = "--:-- / --:--";
            ProgressBar.Value = 0;
            PlayoutWindow.SetCountdownClasses(RemainingText, null, _blinkOn);
            return;
        }

        // Example: elapsed 30 and remaining 90 give a total of 120 and a bar at 0.25.
        int total = elapsed + remaining;
        RemainingText.Text = "-" + PlayoutEngine.FormatTime(remaining);
        ElapsedText.Text = PlayoutEngine.FormatTime(elapsed) + " / " + PlayoutEngine.FormatTime(total);
        ProgressBar.Value = total > 0 ? (double)elapsed / total : 0;
        PlayoutWindow.SetCountdownClasses(RemainingText, remaining, _blinkOn);
    }

    private void OnDoubleTapped(object? sender, TappedEventArgs e) => ToggleFullScreen();

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.F11)
        {
            ToggleFullScreen();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && WindowState == WindowState.FullScreen)
        {
            WindowState = WindowState.Normal;
            e.Handled = true;
        }
    }

    private void ToggleFullScreen()
        => WindowState = WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;
}
