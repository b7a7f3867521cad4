/*
 * The licence activation dialog: shows whether this copy is activated, takes a serial number and
 * sends it through VuLicense.ActivateAsync. The answer's message is shown as it comes, so a refused
 * activation says why; only a successful one tells the listeners and closes the window.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace PelbeVel;

public class ActivationWindow : Window
{
    /// <summary>
    /// Gets the cached activation state at once, then the answer of VuLicense.CheckAsync replaces
    /// it once the window has opened.
    /// </summary>
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBox _serial = new() { Watermark = "Serial number", MinWidth = 260 };
    /// <summary>
    /// IsDefault lets Enter in the serial box start an activation.
    /// </summary>
    private readonly Button _activate = new() { Content = "Activate", IsDefault = true };
    private readonly TextBlock _result = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Orange };

    public ActivationWindow()
    {
        Title = "Activation";
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // IsCancel lets Escape close the window too. Leaving this way does not call
        // NotifyStateChanged.
        var later = new Button { Content = "Continue in limited mode", IsCancel = true };
        later.Click += (_, _) => Close();
        _activate.Click += async (_, _) => await ActivateAsync();

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 12,
            Children =
            {
                _status,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _serial, _activate } },
                _result,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { later } },
            },
        };
        // The check runs on Opened, not in the constructor, so the window is already showing while
        // the check is awaited.
        Opened += async (_, _) => await ShowStatusAsync();
    }

    private async Task ShowStatusAsync()
    {
        // The cached state fills the text until CheckAsync answers. If the check throws, this text
        // stays and the exception message is added below it.
        _status.Text = VuLicense.IsActivated ? "This copy is activated." : "Not activated (limited mode).";
        try
        {
            var status = await VuLicense.CheckAsync();
            _status.Text = (status.IsActivated ? "This copy is activated." : "Not activated (limited mode).")
                + (string.IsNullOrWhiteSpace(status.Message) ? "" : "\n" + status.Message);
        }
        catch (Exception ex)
        {
            _status.Text += "\n" + ex.Message;
        }
    }

    private async Task ActivateAsync()
    {
        // A null box counts as empty, and a serial of only spaces is trimmed to nothing, so
        // nothing is sent for it.
        string serial = (_serial.Text ?? "").Trim();
        if (serial.Length == 0)
        {
            _result.Text = "Enter the serial number first.";
            return;
        }

        // The button is disabled so another click or Enter cannot start a second activation while
        // one is awaited. The finally block turns it back on after every path, including success
        // and exceptions.
        _activate.IsEnabled = false;
        _result.Text = "Activating…";
        try
        {
            var result = await VuLicense.ActivateAsync(serial);
            if (result.Success)
            {
                // Listeners hear of the change before the window closes, and only when the
                // activation succeeded.
                VuLicense.NotifyStateChanged();
                Close();
                return;
            }
            // When the answer has no message, VuLicense.LastError gives the reason instead.
            _result.Text = "Activation failed: " + (string.IsNullOrWhiteSpace(result.Message) ? VuLicense.LastError : result.Message);
        }
        catch (Exception ex)
        {
            _result.Text = "Activation failed: " + ex.Message;
        }
        finally
        {
            _activate.IsEnabled = true;
        }
    }
}
