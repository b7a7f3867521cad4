/*
 * Drives the single connect/disconnect toggle. When checked, it resolves the typed address, opens
 * the client on port 19010 and locks the address controls. It then sends a fixed sequence of "get"
 * requests so the device reports its identity, inputs, program and preview, audio, recording and
 * live-stream state. Only after every request is sent does it start meter polling and try to link
 * the pad controller. A failed connect puts the controls back as they were, and unchecking hands
 * off to HandleUserDisconnect.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.IO;
using System.Net.WebSockets;
using System.Net.Http;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Melanchall.DryWetMidi.Core;

namespace PelbeVel;

public partial class MainWindow : Window
{
    private async void OnConnectToggled(object? sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so an indeterminate (null) state is treated like unchecked
        // and takes the disconnect branch.
        if (ConnectToggle.IsChecked == true)
        {
            // Only a null Text falls back to loopback; an empty string is passed to resolution
            // unchanged.
            var ip = IpTextBox.Text ?? "127.0.0.1";
            // This single button handles every transport (LAN / Local / USB).
            // Resolve the typed value first so we know whether the operator asked for USB.
            var resolvedHost = await DeviceDiscovery.ResolveHostAsync(ip);
            // The status message is set only when a USB label failed to resolve; a failed network
            // resolve leaves the status text as it was.
            if (resolvedHost == null && DeviceDiscovery.IsUsbLabel(ip))
                viewModel.StatusText = "USB device not found";
            // The && short-circuits, so ConnectAsync is never called when resolution returned
            // null.
            var connected = resolvedHost != null && await client.ConnectAsync(resolvedHost, DeviceDiscovery.ControlPort);
            // Cleared on failure so the stored host never outlives a connection that did not
            // succeed.
            _connectedHost = connected ? resolvedHost : null;
            if (connected)
            {
                viewModel.IsConnected = true;
                MidiButtonFeedback.RequestAllDelayed();
                // Caption and colour change only on success, which is why the failure branch below
                // does not need to reset them.
                ConnectToggle.Content = "Disconnect";
                ConnectToggle.Background = Brushes.Red;
                IpTextBox.IsEnabled = false;
                AutoIpButton.IsEnabled = false;
                // Each request is awaited in turn, so they go out in exactly this order; this
                // handler sends queries only and reads none of the replies.
                await client.SendJsonAsync("{\"id\":\"deviceType\",\"type\":\"get\"}");
                await client.SendJsonAsync("{\"id\":\"deviceId\",\"type\":\"get\"}");
                await client.SendJsonAsync("{\"id\":\"deviceName\",\"type\":\"get\"}");
                await client.SendJsonAsync("{\"id\":\"inputList\",\"type\":\"get\"}");
                await client.SendJsonAsync("{\"id\":\"pgmIndex\",\"type\":\"get\"}");
                await client.SendJsonAsync("{\"id\":\"pvwIndex\",\"type\":\"get\"}");
                await client.SendJsonAsync("{\"id\":\"audioMixerInputSourceList\",\"type\":\"get\"}");

                await client.SendJsonAsync("{\"id\":\"audioMeterList\",\"type\":\"get\"}");
                // Unlike the other audio queries, the headphone query carries a value array with a
                // single parameter.
                await client.SendJsonAsync("{\"id\":\"audioMixerHeadphone\",\"type\":\"get\",\"value\":[2301]}");
                await client.SendJsonAsync("{\"id\":\"audioMixerSwitchType\",\"type\":\"get\"}");
                await client.SendJsonAsync("{\"id\":\"audioSeparateStereoSource\",\"type\":\"get\"}");
                await client.SendJsonAsync("{\"id\":\"audioSeparateStereoEnable\",\"type\":\"get\"}");
                // Recording settings — query at startup so the recording views show the device's values.
                await client.SendJsonAsync("{\"id\":\"validStorageDeviceList\",\"type\":\"get\"}");
                await client.SendJsonAsync("{\"id\":\"recordFree\",\"type\":\"get\"}");
                await client.SendJsonAsync("{\"id\":\"ISORecordFree\",\"type\":\"get\"}");
                await client.SendJsonAsync("{\"id\":\"recordStatus\",\"type\":\"get\"}");
                await client.SendJsonAsync("{\"id\":\"recordVideoBitrate\",\"type\":\"get\"}");
                await client.SendJsonAsync("{\"id\":\"recordISOChannelList\",\"type\":\"get\"}");
                await client.SendJsonAsync("{\"id\":\"recordFileName\",\"type\":\"get\"}");
                await client.SendJsonAsync("{\"id\":\"recordFormat\",\"type\":\"get\"}");
                
                // Live Stream settings
                await client.SendJsonAsync("{\"id\":\"liveStreamOutputVideoBitrate\",\"type\":\"get\"}");
                // Each live-stream setting is requested three times, once for each index 0, 1 and
                // 2.
                await client.SendJsonAsync("{\"id\":\"liveStreamOutputServiceName\",\"type\":\"get\",\"value\":[0]}");
                await client.SendJsonAsync("{\"id\":\"liveStreamOutputServiceName\",\"type\":\"get\",\"value\":[1]}");
                await client.SendJsonAsync("{\"id\":\"liveStreamOutputServiceName\",\"type\":\"get\",\"value\":[2]}");
                await client.SendJsonAsync("{\"id\":\"liveStreamOutputEnable\",\"type\":\"get\",\"value\":[0]}");
                await client.SendJsonAsync("{\"id\":\"liveStreamOutputEnable\",\"type\":\"get\",\"value\":[1]}");
                await client.SendJsonAsync("{\"id\":\"liveStreamOutputEnable\",\"type\":\"get\",\"value\":[2]}");
                await client.SendJsonAsync("{\"id\":\"liveStreamOutputStatus\",\"type\":\"get\",\"value\":[0]}");
                await client.SendJsonAsync("{\"id\":\"liveStreamOutputStatus\",\"type\":\"get\",\"value\":[1]}");
                await client.SendJsonAsync("{\"id\":\"liveStreamOutputStatus\",\"type\":\"get\",\"value\":[2]}");
                await client.SendJsonAsync("{\"id\":\"liveStreamOutputUrl\",\"type\":\"get\",\"value\":[0]}");
                await client.SendJsonAsync("{\"id\":\"liveStreamOutputUrl\",\"type\":\"get\",\"value\":[1]}");
                await client.SendJsonAsync("{\"id\":\"liveStreamOutputUrl\",\"type\":\"get\",\"value\":[2]}");
                await client.SendJsonAsync("{\"id\":\"liveStreamOutputKey\",\"type\":\"get\",\"value\":[0]}");
                await client.SendJsonAsync("{\"id\":\"liveStreamOutputKey\",\"type\":\"get\",\"value\":[1]}");
                await client.SendJsonAsync("{\"id\":\"liveStreamOutputKey\",\"type\":\"get\",\"value\":[2]}");

                // Meter polling and the pad controller link start only after the whole query
                // sequence has been sent.
                UpdateAudioMeterPolling(); 
                TryAutoConnectApcMini();
            }
            else
            {
                // Unchecks the toggle and re-enables address entry and auto-detect so the operator
                // can edit the address and retry.
                viewModel.StatusText = $"Could not connect to {ip}";
                ConnectToggle.Content = "Connect";
                ConnectToggle.IsChecked = false;
                IpTextBox.IsEnabled = true;
                AutoIpButton.IsEnabled = true;
            }
        }
        else
        {
            // An operator uncheck is the only path here that tears down an existing session.
            HandleUserDisconnect();
        }
    }
}
