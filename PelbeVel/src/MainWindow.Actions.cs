/*
 * Handles the main window's user actions for the switcher: connecting and disconnecting, auto and
 * cut transitions, keyboard hotkeys, marker logging and the child windows. Commands go to the
 * device as JSON strings through the shared `client`. The `viewModel` holds the connection, button
 * and recording state that the handlers read. Each child window is kept in one field and opened
 * once: a later click restores it if minimised and activates it, and its Closed handler clears the
 * field so the next click builds a new one. Two teardown paths reset everything that depends on
 * the connection: a user disconnect and window closing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Collections;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ValsaRo.Licensing;

namespace PelbeVel
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Awaits the same `RunAutoAsync` that the numpad minus hotkey uses, so the button and the
        /// key take one path.
        /// </summary>
        async void OnAuto(object? sender, RoutedEventArgs e)
        {
            await RunAutoAsync();
        }

        /// <summary>
        /// Passes the autoTransition set message to `ButtonActionGate.RunAsync` under the Auto
        /// trigger and returns its task, which lets the hotkey path discard it without awaiting.
        /// </summary>
        private Task RunAutoAsync()
        {
            return ButtonActionGate.RunAsync(ButtonActionTrigger.Auto, null, () => client.SendJsonAsync(
"{\"id\":\"autoTransition\",\"type\":\"set\"}"));
        }

        /// <summary>
        /// Mirrors `OnAuto` for the cut transition, through the shared `RunCutAsync`.
        /// </summary>
        async void OnCut(object? sender, RoutedEventArgs e)
        {
            await RunCutAsync();
        }

        /// <summary>
        /// The toggle has already flipped when Click fires, so its new IsChecked value says whether
        /// the user asked to connect or to disconnect.
        /// </summary>
        async void OnConnectToggleClick(object? sender, RoutedEventArgs e)
        {
            bool wantConnect = ConnectToggle.IsChecked == true;

            if (wantConnect)
            {
                // The toggle is unchecked before the dialog is awaited, so it never shows
                // connected while the duplicate warning is open.
                if (await IsAnotherInstanceRunningForCurrentHardwareAsync(IpTextBox.Text))
                {
                    ConnectToggle.IsChecked = false;
                    await ShowDuplicateStreamSwitchingAsync();
                    return;
                }

                ConnectToggle.Content = "Connecting...";

                string? host = await GetDeviceHostAsync();
                if (host is null)
                {
                    ConnectToggle.Content = "Connect";
                    ConnectToggle.IsChecked = false;
                    return;
                }
                // The resolved host is written back to the text box and to `_connectedHost`, so
                // later calls to `GetDeviceHostAsync` reuse it while the client stays connected.
                IpTextBox.Text = host;
                _connectedHost = host;
                viewModel.SignOn.DeviceHost = host;
                await ApplyOnConnect(host);
            }
            else
            {
                // The shared disconnect reset runs first, then the button display is refreshed
                // from the state it leaves behind.
                HandleUserDisconnect();
                UpdateConnectButtonDisplay();
            }
        }

        async void OnHelpClick(object? sender, RoutedEventArgs e)
        {
            // Only a non-null string from `ManualService.Open` leads to a message dialog; a null
            // return ends the handler silently.
            string? result = ValsaRo.Manual.ManualService.Open(
                "PelbeVel_UserGuide.md",
                "VU GoStream Controller - User Guide");
            if (result is null)
                return;

            await ConfirmWindow.ShowMessageAsync(this, "User Guide", result);
        }

        void OnOpenWebPanelClick(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm)
                return;

            // Shell execution hands the URL to the operating system's default handler. The handler
            // does nothing unless DataContext is a MainViewModel.
            string url = vm.WebPanelUrl;

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                // Browser nem indult el – nem kritikus hiba, csak eldobjuk
            }
        }

        /// <summary>
        /// The preferred IP is chosen only when the QR window is first created. Reactivating an
        /// existing window keeps the address chosen at that time.
        /// </summary>
        void OnOpenWebPanelQrClick(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm) return;

            if (_webPanelQrWindow is not null)
            {
                if (_webPanelQrWindow.WindowState == WindowState.Minimized)
                    _webPanelQrWindow.WindowState = WindowState.Normal;
                _webPanelQrWindow.Activate();
                return;
            }

            string? preferredIp = GetMatchingSubnetIp();
            vm.SetPreferredWebPanelIp(preferredIp);

            // The QR window shares the main view model, so the preferred IP set just above is what
            // it binds to.
            _webPanelQrWindow = new WebPanelQrWindow
            {
                DataContext = vm,
            };

            _webPanelQrWindow.Closed += (_, _) => _webPanelQrWindow = null;
            _webPanelQrWindow.Show();
        }

        string? GetMatchingSubnetIp()
        {
            string? ip = IpTextBox.Text?.Trim();
            if (string.IsNullOrEmpty(ip)) return null;

            string[] parts = ip.Split('.');
            if (parts.Length != 4) return null;
            string prefix = $"{parts[0]}.{parts[1]}.{parts[2]}";

            try
            {
                // Minden hálózati interfészből gyűjtjük az IPv4 címeket
                foreach (var addr in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                {
                    // IPv6 addresses are skipped because only dotted four-part prefixes are
                    // compared.
                    if (addr.AddressFamily != AddressFamily.InterNetwork) continue;

                    string localIp = addr.ToString();
                    string[] localParts = localIp.Split('.');
                    if (localParts.Length != 4) continue;

                    if ($"{localParts[0]}.{localParts[1]}.{localParts[2]}" == prefix)
                        return localIp;
                }
            }
            catch (Exception)
            {
                // DNS lekérés hiba esetén fallback null
            }

            return null;
        }

        void OnMarkerClick(object? sender, RoutedEventArgs e)
        {
            VUWriteTimetoLog.WriteMarker();
            FlashMarkerButton();
        }

        /// <summary>
        /// The timer is created once and reused. Stop followed by Start restarts the 500 ms
        /// countdown, so pressing quickly several times keeps the highlight on until 500 ms after
        /// the last press. The Tick handler stops the timer itself, which makes each run fire once.
        /// </summary>
        private void FlashMarkerButton()
        {
            if (_markerFlashTimer is null)
            {
                _markerFlashTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                _markerFlashTimer.Tick += (_, _) =>
                {
                    _markerFlashTimer.Stop();
                    MarkerButton.Classes.Remove("preview");
                };
            }
            MarkerButton.Classes.Set("preview", true);
            _markerFlashTimer.Stop();
            _markerFlashTimer.Start();
        }

        async void OnLiveClick(object? sender, RoutedEventArgs e)
        {
            // The log call is chosen from `IsRecording` as read at click time: true finalises the
            // time log, false initialises it.
            if (viewModel.IsRecording)
                await VUWriteTimetoLog.WriteTimeFinalise();
            else
                await VUWriteTimetoLog.WriteTimeInitialise();
        }

        void OnRecButtonClick(object? sender, RoutedEventArgs e)
        {
            // Ne maradjon focus a gombon
            StatusText.Focus();
        }

        void OnIsoRecButtonClick(object? sender, RoutedEventArgs e)
        {
            // Ne maradjon focus a gombon
            StatusText.Focus();
        }

        void OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Keys are ignored while disconnected. The three interval boxes keep their keystrokes,
            // so digits typed there are not taken as bus hotkeys.
            if (!viewModel.IsConnected)
                return;

            // Ha épp szövegmező van fókuszban, ne kapja el – hagyja, hogy
            // a beírandó karakter elérjen a TextBox-hoz.
            if (AutoCutIntervalTextbox.IsFocused ||
                AutoCutIntervalTextbox2.IsFocused ||
                AutoCutIntervalTextbox3.IsFocused)
                return;

            // Minden más esetben a főablak vegye át a fókuszt, hogy a
            // következő gombnyomást ő kapja el.
            if (StatusText.Focusable)
                StatusText.Focus();

            // The key is marked handled only when `HandleSwitchingHotkey` recognises it, so other
            // keys keep their normal routing.
            if (HandleSwitchingHotkey(e.Key, e.KeyModifiers))
                e.Handled = true;
        }

        /// <summary>
        /// Global hotkeys: numpad - auto, numpad + cut, numpad * marker,
        /// 1-9 / numpad 1-9 program bus, Ctrl+1-9 / Ctrl+numpad 1-9 preview bus.
        /// </summary>
        internal bool HandleSwitchingHotkey(Key key, KeyModifiers modifiers)
        {
            // Returns false while disconnected, so callers leave the key unhandled. The transition
            // tasks are started and discarded, so the key handler does not wait for the device.
            if (!viewModel.IsConnected)
                return false;

            if (key == Key.Subtract)
            {
                _ = RunAutoAsync();
                return true;
            }

            if (key == Key.Add)
            {
                _ = RunCutAsync();
                return true;
            }

            if (key == Key.Multiply)
            {
                VUWriteTimetoLog.WriteMarker();
                FlashMarkerButton();
                return true;
            }

            // Top-row digits and numpad digits map to the same button positions 1 to 9. Every
            // other key falls through as unhandled.
            int? buttonIndex = key switch
            {
                Key.D1 or Key.NumPad1 => 1,
                Key.D2 or Key.NumPad2 => 2,
                Key.D3 or Key.NumPad3 => 3,
                Key.D4 or Key.NumPad4 => 4,
                Key.D5 or Key.NumPad5 => 5,
                Key.D6 or Key.NumPad6 => 6,
                Key.D7 or Key.NumPad7 => 7,
                Key.D8 or Key.NumPad8 => 8,
                Key.D9 or Key.NumPad9 => 9,
                _ => null
            };

            if (buttonIndex is null)
                return false;

            // The digit is a position in `DeviceButtonOrder`, not a device value. Example:
            // pressing 3 reads `order[2].Value`, and the program or preview button with that Value
            // is then looked up. If the order holds only two entries, pressing 3 returns false.
            var order = viewModel.DeviceButtonOrder;
            if (buttonIndex.Value > order.Count)
                return false;

            int value = order[buttonIndex.Value - 1].Value;
            // Only Control selects the preview bus. Other modifiers are ignored, so Shift+1 still
            // switches program.
            bool preview = modifiers.HasFlag(KeyModifiers.Control);

            var vm = DataContext as MainViewModel;
            if (preview)
            {
                var pvwBtn = vm?.PreviewButtons.FirstOrDefault(b => b.Value == value);
                // The button is looked up now and its command is posted to the UI thread. When no
                // button matches the value, nothing executes, but the key still counts as handled.
                Dispatcher.UIThread.Post(() =>
                {
                    pvwBtn?.Command.Execute(pvwBtn);
                });
            }
            else
            {
                var pgmBtn = vm?.ProgramButtons.FirstOrDefault(b => b.Value == value);
                Dispatcher.UIThread.Post(() =>
                {
                    pgmBtn?.Command.Execute(pgmBtn);
                });
            }
            return true;
        }

        /// <summary>
        /// Enter commits the value and then moves focus to `StatusText`. Focus has to leave the box
        /// because `OnKeyDown` ignores hotkeys while an interval box is focused.
        /// </summary>
        void IntervalKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                NormalizeIntervalValue(sender);
                e.Handled = true;
                StatusText.Focus();
            }
        }

        /// <summary>
        /// Leaving the box without pressing Enter applies the same clamping, so the box never keeps
        /// a value outside 1 to 60.
        /// </summary>
        void IntervalLostFocus(object? sender, FocusChangedEventArgs e)
        {
            NormalizeIntervalValue(sender);
        }

        /// <summary>
        /// Clamps the text to a whole number from 1 to 60. Examples: "abc" or empty becomes 1, "0"
        /// becomes 1, "-5" becomes 1, and "75" becomes 60. The caret then moves to the end of the
        /// rewritten text.
        /// </summary>
        private void NormalizeIntervalValue(object? sender)
        {
            if (sender is not TextBox tb)
                return;

            // Üres vagy érvénytelen → 1
            if (!int.TryParse(tb.Text, out int val))
                val = 1;

            // Alsó és felső határok
            if (val < 1) val = 1;
            if (val > 60) val = 60;

            tb.Text = val.ToString();
            tb.CaretIndex = tb.Text?.Length ?? 0;
        }

        async void OnAutoIpClick(object? sender, RoutedEventArgs e)
        {
            // Every open ConfirmWindow is closed before discovery starts. When the lifetime is not
            // a classic desktop one, the loop runs over an empty array.
            foreach (Window window in Application.Current!
                .ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
                    ? desktop.Windows
                    : Array.Empty<Window>())
            {
                if (window is ConfirmWindow)
                    window.Close();
            }

            AutoIpButton.Content = "Searching...";

            // The button label shows "Searching..." only while discovery is awaited, and it is
            // restored whether or not a device was found.
            var (found, targetIp) = await DeviceDiscovery.SimpleDiscoverDevicesAsync(this);

            AutoIpButton.Content = "Auto Search";

            if (!found || string.IsNullOrEmpty(targetIp))
                return;

            // Setting IsChecked in code does not raise Click, so the connect handler is called
            // directly with the toggle already checked.
            IpTextBox.Text = targetIp;
            _connectedHost = targetIp;
            ConnectToggle.IsChecked = true;
            OnConnectToggleClick(ConnectToggle, new RoutedEventArgs());
        }

        private async Task<string?> GetDeviceHostAsync()
        {
            if (client.IsConnected && !string.IsNullOrEmpty(_connectedHost))
                return _connectedHost;

            string trimmedHost = IpTextBox.Text ?? "";
            return await DeviceDiscovery.ResolveHostAsync(trimmedHost)
                ?? trimmedHost.Trim();
        }

        void IpTextBox_KeyDown(object? sender, KeyEventArgs e)
        {
            // Enter in the IP box behaves like a click on Connect.
            if (e.Key == Key.Enter)
            {
                ConnectToggle.IsChecked = true;
                OnConnectToggleClick(ConnectToggle, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        void OnBlockSettingsClick(object? sender, RoutedEventArgs e)
        {
            // The clicked control's Tag string names the settings tab to open; a control without a
            // string Tag does nothing.
            if (sender is Control control && control.Tag is string tab)
            {
                OpenSettingsTab(tab);
            }
        }

        /// <summary>
        /// `OnOpenSettingsClick` assigns `settingsWindow` before its first await, so the field is
        /// already set when the tab is selected, whether the window is new or reused.
        /// </summary>
        public void OpenSettingsTab(string tab)
        {
            OnOpenSettingsClick(null, new RoutedEventArgs());
            settingsWindow?.SelectTab(tab);
        }

        void OnMultiviewClick(object? sender, RoutedEventArgs e)
        {
            if (_multiviewWindow is not null)
            {
                if (_multiviewWindow.WindowState == WindowState.Minimized)
                    _multiviewWindow.WindowState = WindowState.Normal;
                _multiviewWindow.Activate();
                return;
            }

            // Topmost is copied from `IsAlwaysOnTop` only at creation; an open window does not
            // follow later changes of that setting.
            _multiviewWindow = new MultiviewWindow(viewModel)
            {
                Topmost = viewModel.IsAlwaysOnTop
            };
            _multiviewWindow.Closed += (_, _) => _multiviewWindow = null;
            _multiviewWindow.Show();
        }

        /// <summary>
        /// Lets other code open the I/O setup window through the same single-instance path as the
        /// button.
        /// </summary>
        public void OpenIoSetup()
        {
            OnIoSetupClick(null, new RoutedEventArgs());
        }

        void OnPtzClick(object? sender, RoutedEventArgs e)
        {
            if (_ptzWindow is not null)
            {
                if (_ptzWindow.WindowState == WindowState.Minimized)
                    _ptzWindow.WindowState = WindowState.Normal;
                _ptzWindow.Activate();
                return;
            }

            _ptzWindow = new PtzWindow(viewModel)
            {
                Topmost = viewModel.IsAlwaysOnTop
            };
            _ptzWindow.Closed += (_, _) => _ptzWindow = null;
            _ptzWindow.Show();
        }

        void OnIoSetupClick(object? sender, RoutedEventArgs e)
        {
            if (_ioSetupWindow is not null)
            {
                if (_ioSetupWindow.WindowState == WindowState.Minimized)
                    _ioSetupWindow.WindowState = WindowState.Normal;
                _ioSetupWindow.Activate();
                return;
            }

            _ioSetupWindow = new IoSetupWindow(viewModel)
            {
                Topmost = viewModel.IsAlwaysOnTop
            };
            _ioSetupWindow.Closed += (_, _) => _ioSetupWindow = null;
            _ioSetupWindow.Show();
        }

        /// <summary>
        /// The window is shown before any request is sent, so it opens with whatever values the
        /// view model already holds. ISO channel states are requested only when channels are
        /// configured, and the storage device lists only while connected.
        /// </summary>
        async void OnOpenSettingsClick(object? sender, RoutedEventArgs e)
        {
            if (settingsWindow is not null)
            {
                if (settingsWindow.WindowState == WindowState.Minimized)
                    settingsWindow.WindowState = WindowState.Normal;
                settingsWindow.Activate();
                return;
            }

            settingsWindow = new SettingsWindow(viewModel, SaveSettings,
                LoadFaderMappingsForCurrentDevice);
            settingsWindow.Topmost = viewModel.IsAlwaysOnTop;
            settingsWindow.Closed += (_, _) => settingsWindow = null;
            settingsWindow.Show();

            if (viewModel.IsConnected && viewModel.Settings.IsoChannels.Any())
            {
                viewModel.RequestIsoChannelStates(viewModel.Settings.GetIsoChannelIds());
            }

            if (viewModel.IsConnected && client != null)
            {
                await client.SendJsonAsync("{\"id\":\"validStorageDeviceList\",\"type\":\"get\"}");
                await client.SendJsonAsync("{\"id\":\"validISOStorageDeviceList\",\"type\":\"get\"}");
                await client.SendJsonAsync("{\"id\":\"otherStorageDevice\",\"type\":\"get\"}");
                await client.SendJsonAsync("{\"id\":\"ISORecordStorageDevice\",\"type\":\"get\"}");
            }
        }

        void OnClockClick(object? sender, RoutedEventArgs e)
        {
            if (_clockWindow is not null)
            {
                if (_clockWindow.WindowState == WindowState.Minimized)
                    _clockWindow.WindowState = WindowState.Normal;
                _clockWindow.Activate();
                return;
            }

            _clockWindow = new ClockWindow();
            _clockWindow.Topmost = viewModel.IsAlwaysOnTop;

            // On Windows the clock draws into the title bar area with a border-only frame; on
            // other platforms it keeps full system decorations.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                _clockWindow.ExtendClientAreaToDecorationsHint = true;
                _clockWindow.ExtendClientAreaTitleBarHeightHint = -1;
                _clockWindow.WindowDecorations = WindowDecorations.BorderOnly;
            }
            else
            {
                _clockWindow.ExtendClientAreaToDecorationsHint = false;
                _clockWindow.WindowDecorations = WindowDecorations.Full;
            }

            _clockWindow.Closed += (_, _) => _clockWindow = null;
            _clockWindow.Show();
        }

        async void OnMacrosClick(object? sender, RoutedEventArgs e)
        {
            // Macros need a live device. Without one, only the status text changes and no window
            // opens.
            if (!client.IsConnected)
            {
                viewModel.StatusText = "GoStream not connected";
                return;
            }

            if (macrosWindow is not null)
            {
                if (macrosWindow.WindowState == WindowState.Minimized)
                    macrosWindow.WindowState = WindowState.Normal;
                macrosWindow.Activate();
                return;
            }

            // These requests run only when the window is first created; reactivating an existing
            // window does not refresh macro data. The fixed 50 ms pause is the only wait before
            // `ApplyRunningMacroToAll`; no specific reply is awaited.
            await client.SendJsonAsync("{\"id\":\"macroInfos\",\"type\":\"get\"}");
            await client.SendJsonAsync("{\"id\":\"macroRunIndex\",\"type\":\"get\"}");
            await client.SendJsonAsync("{\"id\":\"macroRecordIndex\",\"type\":\"get\"}");
            await Task.Delay(50);
            viewModel.ApplyRunningMacroToAll();
            await RequestMacroLoopStateAsync();

            macrosWindow = new MacrosWindow(viewModel);
            macrosWindow.Topmost = viewModel.IsAlwaysOnTop;
            macrosWindow.Closed += (_, _) => macrosWindow = null;
            macrosWindow.Show();
        }

        /// <summary>
        /// Each wheel notch moves the value by 1, or by 10 with Shift held, and the result is
        /// clamped to 1 to 60. Examples: 55 with Shift and wheel up gives 65, clamped to 60;
        /// unparsable text starts at 1, so wheel up gives 2. A zero vertical delta leaves the value
        /// unchanged but still rewrites the text.
        /// </summary>
        void IntervalPointerWheel(object? sender, PointerWheelEventArgs e)
        {
            if (sender is not TextBox tb) return;

            if (!int.TryParse(tb.Text, out int val))
                val = 1;

            // If user is holding shift, increments of 10 work better.
            int step = (e.KeyModifiers & KeyModifiers.Shift) != 0 ? 10 : 1;

            if (e.Delta.Y > 0)
                val += step;
            else if (e.Delta.Y < 0)
                val -= step;

            // Keep the interval between 1 and 60
            if (val < 1) val = 1;
            if (val > 60) val = 60;

            tb.Text = val.ToString();
            tb.CaretIndex = tb.Text?.Length ?? 0;
            e.Handled = true;
        }

        /// <summary>
        /// The teardown order matters: settings and the multi-source list are saved before the
        /// child windows close. The message handler is detached before the client is disposed.
        /// Because the method is async void, closing continues without waiting for
        /// `WebApiHost.StopAsync`. Any exception is swallowed, so a teardown failure never blocks
        /// the close.
        /// </summary>
        protected override async void OnClosing(WindowClosingEventArgs e)
        {
            base.OnClosing(e);
            // A Closing handler that holds the close back closes the window again itself.
            if (e.Cancel) return;

            try
            {
                SaveSettings();

                MultiSourceAnimationService.SaveLastList();

                CloseAllChildWindows();

                _audioMeterPoller?.Dispose();
                _audioMeterPoller = null;

                viewModel.StopAutoCutFromOutside();

                if (!OperatingSystem.IsLinux())
                {
                    MidiService.StopDeviceWatcher();
                    MidiService.DisconnectAll();
                }

                client.MessageReceived -= bejovoJSONUzenetek.Handle;

                client.Dispose();
                await WebApiHost.StopAsync();
            }
            catch
            {
                // Nem szabad miatta akadni a bezárásnak
            }
        }

        private void CloseAllChildWindows()
        {
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // The window list is copied first because closing a window removes it from
                // `desktop.Windows`. Each close is wrapped on its own, so one failure does not
                // stop the rest.
                foreach (var win in desktop.Windows.ToArray())
                {
                    if (win != this)
                    {
                        try { win.Close(); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// The meter poller stops and the client disconnects before the UI reset. On platforms
        /// other than Linux, the MIDI LEDs are also switched off.
        /// </summary>
        private void HandleUserDisconnect()
        {
            _audioMeterPoller?.Stop();
            client.Disconnect();

            if (!OperatingSystem.IsLinux())
            {
                MidiService.SetAllLedsOff();
            }

            HandleDisconnectedUi();
        }

        /// <summary>
        /// Set while `HandleDisconnectedUi` runs, so a call arriving during the reset returns at
        /// once instead of running the reset twice.
        /// </summary>
        private bool isHandlingDisconnect;

        /// <summary>
        /// Resets everything that depends on a live connection to the device, so
        /// the shared UX layer (child windows, macros, button grid state, etc.)
        /// behaves exactly the same whether the user clicked Disconnect or the
        /// socket died underneath us (web-panel client, physical cable, reboot).
        /// </summary>
        private void HandleDisconnectedUi()
        {
            if (isHandlingDisconnect)
                return;
            isHandlingDisconnect = true;
            try
            {
                // Settings are saved first, while the device id and the MIDI and button-action
                // profiles are still active.
                SaveSettings();

                GoStreamEventCapture.ForgetReportedValues();
                MidiMappingStore.SuspendProfile();
                ButtonActionStore.SuspendProfile();
                HardwareSwitchDetector.Reset();

                _webPanelQrWindow?.Close();
                _webPanelQrWindow = null;

                multiSourceWindow?.Close();
                multiSourceWindow = null;

                multiSourceWindowDeck?.Close();
                multiSourceWindowDeck = null;

                _switcherControlWindow?.Close();
                _switcherControlWindow = null;

                _downloadWindow?.Close();
                _downloadWindow = null;

                // The recording macro index is cleared before the macros window closes.
                viewModel.RecordingMacroIndex = -1;

                macrosWindow?.Close();
                macrosWindow = null;

                _playerWindow?.Close();
                _playerWindow = null;

                _stillsMemoryWindow?.Close();
                _stillsMemoryWindow = null;

                // The replay controller is reset before its window closes, as are player and
                // playout state right after the window block.
                ReplayController.Reset();
                _replayWindow?.Close();
                _replayWindow = null;

                _ptzWindow?.Close();
                _ptzWindow = null;

                _ioSetupWindow?.Close();
                _ioSetupWindow = null;

                _multiviewWindow?.Close();
                _multiviewWindow = null;

                _dskWindow?.Close();
                _dskWindow = null;

                _keyWindow?.Close();
                _keyWindow = null;

                _audioMixerWindow?.Close();
                _audioMixerWindow = null;

                PlayerStateStore.ResetPlayback();
                PlayoutEngine.Reset();

                viewModel.IsConnected = false;
                viewModel.VuEnabled = false;
                viewModel.AudioMeterPollingActive = false;
                viewModel.ResetVuLevels();
                viewModel.StopAutoCut();
                viewModel.ResetPgmPvwStates();
                viewModel.ResetRecordIsoState();
                viewModel.ResetLiveState();
                // The device id is cleared before capabilities reset and the default buttons are
                // rebuilt, so the grid no longer reflects the previous device.
                viewModel.DeviceId = string.Empty;

                DeviceCapabilities.Reset();

                viewModel.BuildDefaultButtons();
                viewModel.StatusText = string.Empty;

                // The toggle goes back to its plain look: background override removed, all style
                // classes removed, and unchecked. IP entry and Auto Search become usable again.
                ConnectToggle.Content = "Connect";
                ConnectToggle.ClearValue(TemplatedControl.BackgroundProperty);
                ConnectToggle.Classes.Clear();
                ConnectToggle.IsChecked = false;
                IpTextBox.IsEnabled = true;
                AutoIpButton.IsEnabled = true;
            }
            finally
            {
                // Cleared in finally, so an exception during the reset does not leave later
                // disconnects blocked.
                isHandlingDisconnect = false;
            }
        }

        void OnMultisourceClick(object? sender, RoutedEventArgs e)
        {
            var caps = DeviceCapabilities.Current;
            // Unsupported devices get no window. Deck-style devices take a separate window and
            // request set.
            if (!caps.SupportsMultiSource)
            {
                return;
            }

            if (caps.UsesDeckMultiSourceUi)
            {
                OpenMultiSourceWindowDeck();
                return;
            }

            if (multiSourceWindow is not null)
            {
                if (multiSourceWindow.WindowState == WindowState.Minimized)
                    multiSourceWindow.WindowState = WindowState.Normal;
                multiSourceWindow.Activate();
                // Unlike macros, multi-source data is requested again every time the window is
                // opened or reactivated.
                _ = MultiSourceAdatokLekerese();
                return;
            }
            multiSourceWindow = new MultiSourceWindow(commandBridge);
            multiSourceWindow.Topmost = viewModel.IsAlwaysOnTop;
            multiSourceWindow.Closed += (_, _) => multiSourceWindow = null;
            multiSourceWindow.Show();
            _ = MultiSourceAdatokLekerese();
        }

        private void OpenMultiSourceWindowDeck()
        {
            if (multiSourceWindowDeck is not null)
            {
                if (multiSourceWindowDeck.WindowState == WindowState.Minimized)
                    multiSourceWindowDeck.WindowState = WindowState.Normal;
                multiSourceWindowDeck.Activate();
                _ = MultiSourceDeckAdatokLekerese();
                return;
            }

            multiSourceWindowDeck = new MultiSourceWindowDeck(commandBridge);
            multiSourceWindowDeck.Topmost = viewModel.IsAlwaysOnTop;
            multiSourceWindowDeck.Closed += (_, _) => multiSourceWindowDeck = null;
            multiSourceWindowDeck.Show();
            _ = MultiSourceDeckAdatokLekerese();
        }

        /// <summary>
        /// Returns at once while disconnected. Each request is awaited before the next one, so they
        /// go out in the order written.
        /// </summary>
        private async Task MultiSourceDeckAdatokLekerese()
        {
            if (!viewModel.IsConnected)
                return;

            await client.SendJsonAsync("{\"id\":\"multiSourceEnable\",\"type\":\"get\"}");
            await client.SendJsonAsync("{\"id\":\"multiSourceFillSourceList\",\"type\":\"get\"}");
            await client.SendJsonAsync("{\"id\":\"multiSourceFillSource\",\"type\":\"get\"}");

            // GoStream Deck layout and window geometry
            await client.SendJsonAsync("{\"id\":\"multiSourceControlStyle\",\"type\":\"get\"}");
            await client.SendJsonAsync("{\"id\":\"multiSourceControlYPosition\",\"type\":\"get\"}");
            await client.SendJsonAsync("{\"id\":\"multiSourceWindowSourceList\",\"type\":\"get\"}");
            // The value array selects which window a per-window request targets, 0 or 1. Source,
            // crop and border settings are each requested for both windows.
            await client.SendJsonAsync("{\"id\":\"multiSourceWindowSource\",\"type\":\"get\",\"value\":[0]}");
            await client.SendJsonAsync("{\"id\":\"multiSourceWindowSource\",\"type\":\"get\",\"value\":[1]}");
            await client.SendJsonAsync("{\"id\":\"multiSourceWindowCropLeft\",\"type\":\"get\",\"value\":[0]}");
            await client.SendJsonAsync("{\"id\":\"multiSourceWindowCropRight\",\"type\":\"get\",\"value\":[0]}");
            await client.SendJsonAsync("{\"id\":\"multiSourceWindowCropTop\",\"type\":\"get\",\"value\":[0]}");
            await client.SendJsonAsync("{\"id\":\"multiSourceWindowCropBottom\",\"type\":\"get\",\"value\":[0]}");
            await client.SendJsonAsync("{\"id\":\"multiSourceWindowCropLeft\",\"type\":\"get\",\"value\":[1]}");
            await client.SendJsonAsync("{\"id\":\"multiSourceWindowCropRight\",\"type\":\"get\",\"value\":[1]}");
            await client.SendJsonAsync("{\"id\":\"multiSourceWindowCropTop\",\"type\":\"get\",\"value\":[1]}");
            await client.SendJsonAsync("{\"id\":\"multiSourceWindowCropBottom\",\"type\":\"get\",\"value\":[1]}");
            await client.SendJsonAsync("{\"id\":\"multiSourceWindowBorderWidth\",\"type\":\"get\",\"value\":[0]}");
            await client.SendJsonAsync("{\"id\":\"multiSourceWindowBorderHue\",\"type\":\"get\",\"value\":[0]}");
            await client.SendJsonAsync("{\"id\":\"multiSourceWindowBorderSaturation\",\"type\":\"get\",\"value\":[0]}");
            await client.SendJsonAsync("{\"id\":\"multiSourceWindowBorderBrightness\",\"type\":\"get\",\"value\":[0]}");
            await client.SendJsonAsync("{\"id\":\"multiSourceWindowBorderWidth\",\"type\":\"get\",\"value\":[1]}");
            await client.SendJsonAsync("{\"id\":\"multiSourceWindowBorderHue\",\"type\":\"get\",\"value\":[1]}");
            await client.SendJsonAsync("{\"id\":\"multiSourceWindowBorderSaturation\",\"type\":\"get\",\"value\":[1]}");
            await client.SendJsonAsync("{\"id\":\"multiSourceWindowBorderBrightness\",\"type\":\"get\",\"value\":[1]}");
        }
    }
}
