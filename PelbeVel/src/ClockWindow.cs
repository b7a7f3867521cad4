/*
 * The Clock module: a resizable window showing the local time, updated every second while it is
 * open.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace PelbeVel;

public class ClockWindow : Window
{
    private readonly TextBlock _time = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        FontWeight = FontWeight.Bold,
    };
    /// <summary>
    /// Ticks once a second. The timer starts on Opened and stops on Closed, so a closed window
    /// stops updating.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public ClockWindow()
    {
        Title = "Clock";
        Width = 360;
        Height = 140;
        // The Viewbox scales the time text to fill the resizable window.
        Content = new Viewbox { Child = _time, Margin = new Avalonia.Thickness(8) };
        _timer.Tick += (_, _) => Update();
        Opened += (_, _) => { Update(); _timer.Start(); };
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// Uses the local 24-hour clock, for example 14:05:09.
    /// </summary>
    private void Update() => _time.Text = DateTime.Now.ToString("HH:mm:ss");
}
