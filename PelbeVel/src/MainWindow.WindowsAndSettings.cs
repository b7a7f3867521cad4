using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace PelbeVel
{
    public partial class MainWindow : Window
    {
        #region File browser
        private async void OnFilesClick(object? sender, RoutedEventArgs e)
        {
            // The device host is only looked up when the window has to be created;
            // an already open window is just brought to the front.
            var deviceHostShare = _downloadWindow is null ? await GetDeviceHostAsync() : null;
            if (_downloadWindow is not null)
            {
                if (_downloadWindow.WindowState == WindowState.Minimized)
                    _downloadWindow.WindowState = WindowState.Normal;
                _downloadWindow.Activate();
                return;
            }

            var deviceHost = deviceHostShare ?? await GetDeviceHostAsync();
            var deviceAlias = viewModel.StatusText ?? "GoStream";
            _downloadWindow = new DownloadWindow(deviceHost, deviceAlias, viewModel);
            _downloadWindow.Topmost = viewModel.IsAlwaysOnTop;
            _downloadWindow.Closed += (_, _) => _downloadWindow = null;
            _downloadWindow.Show();
        }

        #endregion

        #region Still memory

        public void OpenStillsMemory() => OnStillsMemoryClick(null, new RoutedEventArgs());

        private async void OnStillsMemoryClick(object? sender, RoutedEventArgs e)
        {
            // See OnFilesClick: the host is only looked up when the window has to be created.
            var deviceHostShare = _stillsMemoryWindow is null ? await GetDeviceHostAsync() : null;
            if (_stillsMemoryWindow is not null)
            {
                if (_stillsMemoryWindow.WindowState == WindowState.Minimized)
                    _stillsMemoryWindow.WindowState = WindowState.Normal;
                _stillsMemoryWindow.Activate();
                return;
            }

            var deviceHost = deviceHostShare ?? await GetDeviceHostAsync();
            _stillsMemoryWindow = new StillsMemoryWindow(deviceHost, viewModel);
            _stillsMemoryWindow.Topmost = viewModel.IsAlwaysOnTop;
            _stillsMemoryWindow.Closed += (_, _) => _stillsMemoryWindow = null;
            _stillsMemoryWindow.Show();
        }

        #endregion

        #region Multisource Animation
        private void OnMultisourceAnimationClick(object? sender, RoutedEventArgs e)
        {
            if (_multisourceAnimationWindow is not null)
            {
                if (_multisourceAnimationWindow.WindowState == WindowState.Minimized)
                    _multisourceAnimationWindow.WindowState = WindowState.Normal;
                _multisourceAnimationWindow.Activate();
                return;
            }

            _multisourceAnimationWindow = new MultisourceAnimationWindow(commandBridge, viewModel);
            _multisourceAnimationWindow.Topmost = viewModel.IsAlwaysOnTop;
            _multisourceAnimationWindow.Closed += (_, _) =>
            {
                _multisourceAnimationWindow = null;
                SaveSettings();
            };
            _multisourceAnimationWindow.Show();
        }
        #endregion

        #region Switcher Control
        private void OnSwitcherControlClick(object? sender, RoutedEventArgs e)
        {
            if (_switcherControlWindow is not null)
            {
                if (_switcherControlWindow.WindowState == WindowState.Minimized)
                    _switcherControlWindow.WindowState = WindowState.Normal;
                _switcherControlWindow.Activate();
                return;
            }

            _switcherControlWindow = new SwitcherControlWindow(viewModel);
            _switcherControlWindow.Topmost = viewModel.IsAlwaysOnTop;
            _switcherControlWindow.Closed += (_, _) => _switcherControlWindow = null;
            _switcherControlWindow.Show();
        }
        #endregion

        #region DSK
        private void OnDskClick(object? sender, RoutedEventArgs e)
        {
            if (_dskWindow is not null)
            {
                if (_dskWindow.WindowState == WindowState.Minimized)
                    _dskWindow.WindowState = WindowState.Normal;
                _dskWindow.Activate();
                return;
            }

            _dskWindow = new DskWindow(viewModel) { Topmost = viewModel.IsAlwaysOnTop };
            _dskWindow.Closed += (_, _) => _dskWindow = null;
            _dskWindow.Show();
        }
        #endregion

        #region KEY
        // The KEY PIP tab is the KEY editor with its panel switched to PIP — opening
        // it shows the same window and lands on PIP.
        public void OpenKeyPip()
        {
            OnKeyClick(null, new RoutedEventArgs());
            _keyWindow?.SelectPipTab();
        }

        public void OpenMultiSourceEditor() => OnMultisourceClick(null, new RoutedEventArgs());

        private void OnKeyClick(object? sender, RoutedEventArgs e)
        {
            if (_keyWindow is not null)
            {
                if (_keyWindow.WindowState == WindowState.Minimized)
                    _keyWindow.WindowState = WindowState.Normal;
                _keyWindow.Activate();
                return;
            }

            _keyWindow = new KeyWindow(viewModel) { Topmost = viewModel.IsAlwaysOnTop };
            _keyWindow.Closed += (_, _) => _keyWindow = null;
            _keyWindow.Show();
        }

        #endregion

        #region Playout
        public void OpenPlayer() => OnPlayerClick(null, new RoutedEventArgs());

        private void OnPlayoutClick(object? sender, RoutedEventArgs e)
        {
            if (_playoutWindow is not null)
            {
                if (_playoutWindow.WindowState == WindowState.Minimized)
                    _playoutWindow.WindowState = WindowState.Normal;
                _playoutWindow.Activate();
                return;
            }

            if (viewModel.IsConnected)
                PlayerStateStore.RequestPlayGroupsAsync();

            _playoutWindow = new PlayoutWindow(viewModel) { Topmost = viewModel.IsAlwaysOnTop };
            _playoutWindow.Closed += (_, _) => _playoutWindow = null;
            _playoutWindow.Show();
        }

        private void OnReplayClick(object? sender, RoutedEventArgs e)
        {
            if (_replayWindow is not null)
            {
                if (_replayWindow.WindowState == WindowState.Minimized)
                    _replayWindow.WindowState = WindowState.Normal;
                _replayWindow.Activate();
                return;
            }

            _replayWindow = new ReplayWindow { Topmost = viewModel.IsAlwaysOnTop };
            _replayWindow.Closed += (_, _) => _replayWindow = null;
            _replayWindow.Show();
        }

        private void OnPlayerClick(object? sender, RoutedEventArgs e)
        {
            if (_playerWindow is not null)
            {
                if (_playerWindow.WindowState == WindowState.Minimized)
                    _playerWindow.WindowState = WindowState.Normal;
                _playerWindow.Activate();
                return;
            }

            _playerWindow = new PlayerWindow(viewModel);
            _playerWindow.Topmost = viewModel.IsAlwaysOnTop;
            _playerWindow.Closed += (_, _) => _playerWindow = null;
            _playerWindow.Show();
        }

        private void OnSnapshotClick(object? sender, RoutedEventArgs e)
        {
            if (_snapshotWindow is not null)
            {
                if (_snapshotWindow.WindowState == WindowState.Minimized)
                    _snapshotWindow.WindowState = WindowState.Normal;
                _snapshotWindow.Activate();
                return;
            }

            _snapshotWindow = new SnapshotWindow();
            _snapshotWindow.Topmost = viewModel.IsAlwaysOnTop;
            _snapshotWindow.Closed += (_, _) => _snapshotWindow = null;
            _snapshotWindow.Show();
        }
        #endregion

        #region Triggers

        private void OnTriggersClick(object? sender, RoutedEventArgs e)
        {
            if (_triggersWindow is not null)
            {
                if (_triggersWindow.WindowState == WindowState.Minimized)
                    _triggersWindow.WindowState = WindowState.Normal;
                _triggersWindow.Activate();
                return;
            }

            _triggersWindow = new TriggersWindow(viewModel) { Topmost = viewModel.IsAlwaysOnTop };
            _triggersWindow.Closed += (_, _) => _triggersWindow = null;
            _triggersWindow.Show();
        }
        #endregion

        #region Audio mixer

        private void OnAudioMixerClick(object? sender, RoutedEventArgs e)
        {
            if (_audioMixerWindow is not null)
            {
                if (_audioMixerWindow.WindowState == WindowState.Minimized)
                    _audioMixerWindow.WindowState = WindowState.Normal;
                _audioMixerWindow.Activate();
                return;
            }

            _audioMixerWindow = new AudioMixerWindow { DataContext = viewModel };
            _audioMixerWindow.Topmost = viewModel.IsAlwaysOnTop;
            _audioMixerWindow.Closed += (_, _) =>
            {
                SaveSettings();
                _audioMixerWindow = null;
                UpdateAudioMeterPolling();
            };
            _audioMixerWindow.Show();
            UpdateAudioMeterPolling();
        }

        /// <summary>
        /// Requests the MultiSource source list, then every MultiSource value
        /// for each window the device has.
        /// </summary>
        private async Task MultiSourceAdatokLekerese()
        {
            if (!viewModel.IsConnected)
                return;

            await client.SendJsonAsync(
                "{\"id\":\"multiSourceWindowSourceList\",\"type\":\"get\"}");

            var ids = new[]
            {
                "multiSourcePlaceIn", "multiSourceFillSourceList",
                "multiSourceFillSource", "multiSourceWindowEnable",
                "multiSourceWindowSource", "multiSourceWindowXPosition",
                "multiSourceWindowYPosition", "multiSourceWindowSize",
                "multiSourceWindowCropLeft", "multiSourceWindowCropRight",
                "multiSourceWindowCropTop", "multiSourceWindowCropBottom",
                "multiSourceWindowCornerRadius", "multiSourceWindowBorderWidth",
                "multiSourceWindowBorderHue", "multiSourceWindowBorderSaturation",
                "multiSourceWindowBorderBrightness",
            };
            int windowCount = DeviceCapabilities.Current.MultiSourceWindowCount;
            for (int w = 0; w < windowCount; w++)
            {
                foreach (var id in ids)
                    await client.SendJsonAsync(
                        $"{{\"id\":\"{id}\",\"type\":\"get\",\"value\":[{w}]}}");
            }
        }

        private void UpdateAudioMeterPolling()
        {
            if (!viewModel.IsConnected || !client.IsConnected)
                return;

            viewModel.VuEnabled = viewModel.IsAudioMeterEnabled;
            if (!viewModel.IsAudioMeterEnabled)
                viewModel.ResetVuLevels();

            // Poll while the VU meter is on, the mixer window is open or a web
            // client is listening — the mixer needs the meter data even with the
            // VU-meter toggle off.
            bool active = viewModel.IsAudioMeterEnabled || _audioMixerWindow is not null
                || WebApiHost.HasClients;
            viewModel.AudioMeterPollingActive = active;
            if (active)
            {
                _audioMeterPoller ??= new AudioMeterPoller(client, TimeSpan.FromMilliseconds(InputButtonWidth));
                _audioMeterPoller.Start();
            }
            else
            {
                _audioMeterPoller?.Stop();
            }
        }
        #endregion

        #region Load / Save Settings
        internal void SaveSettings()
        {
            try
            {
                string dataDir = AppPaths.DataDirectory;
                string filePath = Path.Combine(dataDir, SettingsFileName);

                // Fader mapping is per GSD device: keep other devices' entries in the
                // file (they may be connected again between other switchers), replace
                // this one's.
                var faderList = LoadExistingFaderMappings(filePath);
                MergeCurrentDeviceFaderMappings(faderList);

                var settings = new AppSettings
                {
                    Version = "1.0",
                    General = new GeneralSettings
                    {
                        IpAddress = IpTextBox.Text ?? "192.168.188.8",
                        OnTop = viewModel.IsAlwaysOnTop,
                        PgmWithTransitions = viewModel.PGMwithTransition,
                        AudioMeterEnabled = viewModel.IsAudioMeterEnabled,
                        BuiltInApcControl = MidiMappingStore.BuiltInApcControlEnabled,
                        MidiMappingAutoListen = MidiMappingStore.AutoListenAfterMode,
                        RecordLogEnabled = VUWriteTimetoLog.LogPgm,
                        RecordLogMarkers = VUWriteTimetoLog.LogMarkers,
                        ActivationPromptShown = _activationPromptShown,
                        BottomBarStyle = BottomBarStyleName(viewModel.BottomBarStyleIndex),
                        // Which modules show on the bottom bar: the visible ones in
                        // their current order, plus the hidden ones.
                        BottomBarSettingsItems = viewModel.BottomBarSettingsItems
                            .Where(i => i.IsShown).Select(i => i.Title).ToList(),
                        BottomBarHiddenItems = viewModel.BottomBarOtherGroups
                            .SelectMany(g => g.Items).Where(i => !i.IsShown)
                            .Select(i => i.Title).ToList(),
                        DiscoveryAddresses = DeviceDiscovery.ProbeAddresses,
                        UpdateCheckUrl = _updateCheckUrl
                    },
                    VideoDownload = new VideoDownloadSettings
                    {
                        DownloadDir = DownloadDir
                    },
                    MultiSource = new MultiSourceSettings
                    {
                        PresetBrowserPath = PresetBrowserPath,
                        AnimationDuration = AnimationDuration,
                        AnimationListPath = AnimationListPath,
                        AnimationApplySources = MultiSourceAnimationService.IncludeSourceValues
                    },
                    AudioMixer = new AudioMixerSettings
                    {
                        PgmFadeSeconds = viewModel.PgmFadeSeconds
                    },
                    Player = PlayerStateStore.BuildSettings(),
                    FaderMappings = faderList.Count > 0 ? faderList : null,
                    Buttons = viewModel.BuildButtonOrderSettings()
                        ?? LoadExistingButtonOrder(filePath),
                    Remote = RemoteControl.Build(),
                    RecordSchedule = RecordScheduler.Build(),
                    Replay = ReplayController.Build()
                };

                string json = JsonSerializer.Serialize(settings, AppJsonContext.Default.AppSettings);
                File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
#if DEBUG
                Console.WriteLine($"Settings save error: {ex.Message}");
#endif
            }
        }

        private static List<FaderMappingEntry> LoadExistingFaderMappings(string path)
        {
            try
            {
                if (!File.Exists(path)) return new List<FaderMappingEntry>();
                var s = JsonSerializer.Deserialize<AppSettings>(
                    File.ReadAllText(path), AppJsonContext.Default.AppSettings);
                return s?.FaderMappings ?? new List<FaderMappingEntry>();
            }
            catch { return new List<FaderMappingEntry>(); }
        }

        private static ButtonOrderSettings? LoadExistingButtonOrder(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var s = JsonSerializer.Deserialize<AppSettings>(
                    File.ReadAllText(path), AppJsonContext.Default.AppSettings);
                return s?.Buttons;
            }
            catch { return null; }
        }

        private static string FaderMappingDeviceKey(string deviceId)
            => string.IsNullOrEmpty(deviceId) ? string.Empty
             : deviceId.Length > 6 ? deviceId.Substring(0, 6) : deviceId;

        /// Drop the connected device's stale entry, then append the live mapping.
        private void MergeCurrentDeviceFaderMappings(List<FaderMappingEntry> list)
        {
            var key = FaderMappingDeviceKey(viewModel.DeviceId);
            if (string.IsNullOrEmpty(key)) return;
            list.RemoveAll(e => string.Equals(e.DeviceId, key, StringComparison.Ordinal));
            var faders = viewModel.ExportFaderMappings();
            if (faders.Count == 0) return;
            list.Add(new FaderMappingEntry { DeviceId = key, Faders = faders });
        }

        /// Saved fader mapping for the connected GSD device, or null.
        internal Dictionary<int, int>? LoadFaderMappingsForCurrentDevice()
        {
            try
            {
                var key = FaderMappingDeviceKey(viewModel.DeviceId);
                if (string.IsNullOrEmpty(key)) return null;
                var path = Path.Combine(AppPaths.DataDirectory, SettingsFileName);
                return LoadExistingFaderMappings(path)
                    .FirstOrDefault(e => string.Equals(e.DeviceId, key, StringComparison.Ordinal))
                    ?.Faders;
            }
            catch (Exception ex)
            {
#if DEBUG
                Console.WriteLine($"Fader mapping read error: {ex.Message}");
#endif
                return null;
            }
        }

        private void LoadSettings()
        {
            try
            {
                string dataDir = AppPaths.DataDirectory;
                string filePath = Path.Combine(dataDir, SettingsFileName);
                if (!File.Exists(filePath)) return;

                string json = File.ReadAllText(filePath);
                var settings = JsonSerializer.Deserialize<AppSettings>(json, AppJsonContext.Default.AppSettings);
                if (settings is null || string.IsNullOrEmpty(settings.Version)) return;
                if (settings.General is null) return;

                if (!string.IsNullOrEmpty(settings.General.IpAddress))
                    IpTextBox.Text = settings.General.IpAddress!;
                viewModel.IsAlwaysOnTop = settings.General.OnTop;
                viewModel.PGMwithTransition = settings.General.PgmWithTransitions;
                viewModel.IsAudioMeterEnabled = settings.General.AudioMeterEnabled;
                MidiMappingStore.SetBuiltInApcControlEnabled(settings.General.BuiltInApcControl);
                MidiMappingStore.AutoListenAfterMode = settings.General.MidiMappingAutoListen;
                // Record log cells, both on by default: PGM per take start/stop,
                // MARKER on every marker button press.
                VUWriteTimetoLog.LogPgm = settings.General.RecordLogEnabled ?? true;
                VUWriteTimetoLog.LogMarkers = settings.General.RecordLogMarkers ?? true;
                _activationPromptShown = settings.General.ActivationPromptShown;
                if (settings.General.DiscoveryAddresses is { Count: > 0 } addresses)
                    DeviceDiscovery.ProbeAddresses = addresses;
                _updateCheckUrl = settings.General.UpdateCheckUrl ?? string.Empty;
                RemoteControl.Apply(settings.Remote);
                RecordScheduler.Apply(settings.RecordSchedule);
                ReplayController.Apply(settings.Replay);
                viewModel.BottomBarStyleIndex = BottomBarStyleIndexOf(settings.General.BottomBarStyle);
                ApplySavedBottomBarSettingsItems(settings.General.BottomBarSettingsItems,
                    settings.General.BottomBarHiddenItems);

                if (settings.VideoDownload is not null && !string.IsNullOrEmpty(settings.VideoDownload.DownloadDir))
                    DownloadDir = settings.VideoDownload.DownloadDir!;

                if (settings.MultiSource is not null)
                {
                    if (!string.IsNullOrEmpty(settings.MultiSource.PresetBrowserPath)
                        && Directory.Exists(settings.MultiSource.PresetBrowserPath))
                        PresetBrowserPath = settings.MultiSource.PresetBrowserPath!;
                    if (settings.MultiSource.AnimationDuration > 0)
                        AnimationDuration = Math.Clamp(settings.MultiSource.AnimationDuration, 100, 3000);
                    if (!string.IsNullOrEmpty(settings.MultiSource.AnimationListPath)
                        && File.Exists(settings.MultiSource.AnimationListPath))
                        AnimationListPath = settings.MultiSource.AnimationListPath!;
                    MultiSourceAnimationService.IncludeSourceValues = settings.MultiSource.AnimationApplySources;
                }

                if (settings.AudioMixer is not null)
                    viewModel.PgmFadeSeconds = Math.Clamp(settings.AudioMixer.PgmFadeSeconds, 0.1, 5.0);

                PlayerStateStore.LoadSettings(settings.Player);
                viewModel.SavedButtonOrder = settings.Buttons;
            }
            catch (Exception)
            {
                AppPaths.KeepUnreadable(Path.Combine(AppPaths.DataDirectory, SettingsFileName));
            }
        }

        #endregion

        #region Bottom bar modules

        /// <summary>
        /// Bar groups sorted by title, ignoring case.
        /// </summary>
        private static IEnumerable<(string Title, string Group)> SortedBottomBarGroups
            => BottomBarGroups.OrderBy(g => g.Item1, StringComparer.CurrentCultureIgnoreCase);

        /// <summary>Every module the bottom bar can show (see <see cref="BottomBarModule"/>).</summary>
        private List<BottomBarModule> CreateBottomBarModules()
        {
            var none = new Avalonia.Interactivity.RoutedEventArgs();
            return new()
            {
                new("Macros", "Macros", "Automation", IconMacros, 70, true,
                    () => OnMacrosClick(null, none), () => macrosWindow != null),
                new("Triggers", "Triggers", "Automation", IconTriggers, 75, true,
                    () => OnTriggersClick(null, none), () => _triggersWindow != null),
                new("Web Panel", "Web", "Remote", IconWeb, 85, true,
                    () => OnOpenWebPanelClick(null, none), () => false),
                new("QR Code", "QR Code", "Remote", IconQr, 70, true,
                    () => OnOpenWebPanelQrClick(null, none), () => _webPanelQrWindow != null),
                new("MultiSource", "MultiSrc", "Video", IconMultiSource, 90, true,
                    () => OnMultisourceClick(null, none),
                    () => multiSourceWindow != null || multiSourceWindowDeck != null),
                new("Files", "Files", "Media", IconFiles, 55, true,
                    () => OnFilesClick(null, none), () => _downloadWindow != null),
                new("Player", "Player", "Media", IconPlayer, 60, true,
                    () => OnPlayerClick(null, none), () => _playerWindow != null),
                new("Replay", "Replay", "Media", IconReplay, 65, true,
                    () => OnReplayClick(null, none), () => _replayWindow != null),
                new("Playout", "Playout", "Media", IconPlayout, 70, true,
                    () => OnPlayoutClick(null, none), () => _playoutWindow != null),
                new("Snapshot", "Snapshot", "Media", IconSnapshot, 75, false,
                    () => OnSnapshotClick(null, none), () => _snapshotWindow != null),
                new("Audio", "Audio", "Audio", IconAudio, 60, true,
                    () => OnAudioMixerClick(null, none), () => _audioMixerWindow != null),
                new("Stills memory", "Stills", "Media", IconStills, 100, true,
                    () => OnStillsMemoryClick(null, none), () => _stillsMemoryWindow != null),
                new("Multisource Animation", "MS Anim", "Video", IconAnimation, 150, true,
                    () => OnMultisourceAnimationClick(null, none), () => _multisourceAnimationWindow != null),
                new("Switcher Control", "Switcher", "Video", IconSwitcher, 115, true,
                    () => OnSwitcherControlClick(null, none), () => _switcherControlWindow != null),
                new("DSK", "DSK", "Video", IconDsk, 55, true,
                    () => OnDskClick(null, none), () => _dskWindow != null),
                new("KEY", "KEY", "Video", IconKey, 55, true,
                    () => OnKeyClick(null, none), () => _keyWindow != null),
                new("PTZ & ROI Control", "PTZ", "PTZ", IconPtz, 55, true,
                    () => OnPtzClick(null, none), () => _ptzWindow != null),
                new("Transitions", "Transit.", "Settings", IconTransitions, 90, true,
                    () => OpenSettingsTab("Transitions"), () => false),
                new("Colors", "Colors", "Settings", IconColors, 60, true,
                    () => OpenSettingsTab("Colors"), () => false),
                new("Auto Switching", "Auto Sw", "Settings", IconAutoSwitching, 110, true,
                    () => OpenSettingsTab("Auto Switching"), () => false),
                new("Multiview", "Multiview", "Settings", IconMultiview, 80, true,
                    () => OnMultiviewClick(null, none), () => _multiviewWindow != null),
                new("I/O Setup", "I/O", "Settings", IconIoSetup, 80, true,
                    () => OnIoSetupClick(null, none), () => _ioSetupWindow != null),
                new("Device", "Device", "Settings", IconDevice, 70, true,
                    () => OpenSettingsTab("Device"), () => false),
                new("NDI", "NDI", "Settings", IconNdi, 55, true,
                    () => OpenSettingsTab("NDI"), () => false),
                new("Buttons", "Buttons", "Settings", IconButtons, 70, true,
                    () => OpenSettingsTab("Buttons"), () => false),
                new("Media Player", "M. Player", "Settings", IconMediaPlayer, 105, true,
                    () => OpenSettingsTab("Media Player"), () => false),
                new("MIDI", "MIDI", "Settings", IconMidi, 55, true,
                    () => OpenSettingsTab("MIDI"), () => false),
                new("Record", "Record", "Settings", IconRecord, 70, true,
                    () => OpenSettingsTab("Record"), () => false),
                new("Remote", "Remote", "Settings", IconRemote, 70, true,
                    () => OpenSettingsTab("Remote"), () => false),
                new("Stream", "Stream", "Settings", IconStream, 70, true,
                    () => OpenSettingsTab("Stream"), () => false),
                new("About", "About", "Settings", IconAbout, 60, true,
                    () => OpenSettingsTab("About"), () => false),
            };
        }

        #endregion
    }
}
