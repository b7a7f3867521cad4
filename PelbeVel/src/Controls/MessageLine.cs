/*
 * One-line status text for short confirmations ("Preset name saved."): Show puts the text up and
 * clears it again after a few seconds; a newer message restarts the wait.
 */
using System;
using Avalonia.Controls;
using Avalonia.Threading;

namespace PelbeVel.Controls;

public class MessageLine : TextBlock
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(4) };

    public MessageLine()
    {
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            Text = "";
        };
    }

    protected override Type StyleKeyOverride => typeof(TextBlock);

    public void Show(string message)
    {
        Text = message;
        _timer.Stop();
        _timer.Start();
    }
}
