/*
 * When the window closes while the switcher client is connected, sends a JSON set command with id
 * "live", then moves focus to the status text.
 */
using PelbeVel.Controls;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;

using Avalonia.Media.Imaging;
using Avalonia.Media;
using Avalonia.Interactivity;

namespace PelbeVel;
public partial class MainWindow : Window
{
    private bool liveSentOnClose;

    private async void OnWindowClosing(object? sender,
        WindowClosingEventArgs e)
    {
        if (client.IsConnected && !liveSentOnClose)
        {
            // Closing is held back while the send runs, then the window is closed again.
            e.Cancel = true;
            await client.SendJsonAsync("{\"id\":\"live\",\"type\":\"set\"}");

            StatusText.Focus();
            liveSentOnClose = true;
            Close();
        }
    }
}
