/*
 * Adds a bottom-bar module record and the handler for automatic device search to the main window.
 * While each network wait runs, the handler disables its button, and afterwards re-enables it only
 * if the client is not connected. No result or a single result goes straight into the address box.
 * Several results first get their names queried, then the user picks one in a modal dialog.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Controls.Primitives;
using FlashCap;
using Melanchall.DryWetMidi.Core;
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.Loader;
using System.Text.Json;
using System.Threading.Channels;

namespace PelbeVel
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Besides display data, each module carries two delegates: Open runs its action and IsOpen
        /// reports its current state.
        /// </summary>
        private sealed record BottomBarModule(
            string Title,
            string ShortName,
            string Group,
            string IconData,
            double ClassicMinWidth,
            bool NeedsConnection,
            Action Open,
            Func<bool> IsOpen);

        /// <summary>
        /// Searches the network for devices. A single result is filled in directly; with several
        /// results their names are queried and the user picks one in a selection dialog.
        /// </summary>
        private async void AutoIpButton_Click(object? sender, RoutedEventArgs e)
        {
            AutoIpButton.IsEnabled = false;
            List<DiscoveredDevice> devices;
            try
            {
                devices = await DeviceDiscovery.DiscoverAsync(TimeSpan.FromSeconds(2), false);
            }
            finally
            {
                // The finally block restores the button even if discovery throws, but leaves it
                // disabled while a connection is active.
                AutoIpButton.IsEnabled = !client.IsConnected;
            }

            if (devices.Count == 0)
            {
                // With no devices, a status message replaces whatever address the box held.
                IpTextBox.Text = "No devices found.";
                return;
            }

            if (devices.Count == 1)
            {
                IpTextBox.Text = devices[0].DisplayName;
                return;
            }

            // Disabled again so a second click cannot start another search during the name query.
            AutoIpButton.IsEnabled = false;
            try
            {
                await DeviceDiscovery.QueryNamesAsync(devices, TimeSpan.FromMilliseconds(1500));
            }
            finally
            {
                AutoIpButton.IsEnabled = !client.IsConnected;
            }

            IpSelectionWindow selectionWindow = new(devices);
            await selectionWindow.ShowDialog(this);
            // A null selection leaves the address box unchanged.
            if (selectionWindow.SelectedDevice != null)
            {
                IpTextBox.Text = selectionWindow.SelectedDevice.DisplayName;
            }
        }
    }
}
