/*
 * Main window code that connects the switcher client and view model to a MIDI pad controller.
 * Program and preview presses become JSON set commands sent through the client. Pad note LEDs
 * mirror the active program and preview inputs, and up to eight faders are mapped to audio mixer
 * sources whose enable state is shown on side LEDs. Several methods only send a get request and
 * rely on the device's later reply to update the view model or LEDs. OnOpened runs the startup
 * sequence in a fixed order: expiry check, settings, update check, service start-up and licence
 * prompts.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Input;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using PelbeVel.Controls;
using Avalonia.Controls.Primitives;
using PelbeVel.WebApi;
using Melanchall.DryWetMidi.Common;
using ValsaRo.Licensing;

namespace PelbeVel
{
    public partial class MainWindow : Window
    {
        private readonly GoStreamClient client;
        private string? _connectedHost = null;
        private readonly MainViewModel viewModel;
        private readonly GoStreamBejovoUzenetek bejovoJSONUzenetek;
        private AudioMeterPoller? _audioMeterPoller;
        private MacrosWindow? macrosWindow;
        private SettingsWindow? settingsWindow;
        private MultiSourceWindow? multiSourceWindow;
        private MultiSourceWindowDeck? multiSourceWindowDeck;
        private WebPanelQrWindow? _webPanelQrWindow;
        private DownloadWindow? _downloadWindow;
        private ClockWindow? _clockWindow;
        private PlayerWindow? _playerWindow;
        private ReplayWindow? _replayWindow;
        private PtzWindow? _ptzWindow;
        private PlayoutWindow? _playoutWindow;
        private StillsMemoryWindow? _stillsMemoryWindow;
        private MultisourceAnimationWindow? _multisourceAnimationWindow;
        private SwitcherControlWindow? _switcherControlWindow;
        private DskWindow? _dskWindow;
        private KeyWindow? _keyWindow;
        private MultiviewWindow? _multiviewWindow;
        private IoSetupWindow? _ioSetupWindow;
        private SnapshotWindow? _snapshotWindow;
        private TriggersWindow? _triggersWindow;
        private AudioMixerWindow? _audioMixerWindow;
        /// <summary>
        /// File name handed to AppPaths.MigrateToDataDirectory in OnOpened before LoadSettings
        /// reads the settings.
        /// </summary>
        private const string SettingsFileName = "settings.vugstini";
        /// <summary>
        /// Once true, ShowActivationWindowOnFirstRun returns at once, so the activation window
        /// opens at most once.
        /// </summary>
        private bool _activationPromptShown;

        public MultiSourceWindow? GetMultiSourceWindow() => multiSourceWindow;
        public MultiSourceWindowDeck? GetMultiSourceWindowDeck() => multiSourceWindowDeck;
        public PlayerWindow? GetPlayerWindow() => _playerWindow;
        public SwitcherControlWindow? GetSwitcherControlWindow() => _switcherControlWindow;

        private GoStreamCommandBridge? commandBridge;
        /// <summary>
        /// Device id whose saved fader mappings are already applied. TryAutoLoadFaderMappings
        /// compares against it, so mappings load once per device, and a different DeviceId loads
        /// them again.
        /// </summary>
        private string? _faderMappingsLoadedForDevice;
        /// <summary>
        /// Source ids with a toggle request sent. HashSet.Add returns false for an id already
        /// present, so repeated presses for the same source send nothing while the id stays in the
        /// set.
        /// </summary>
        private readonly HashSet<int> _pendingAudioMixerToggle = new();
        /// <summary>
        /// Token source of the latest LED refresh request; replacing and cancelling it debounces
        /// bursts of refresh requests.
        /// </summary>
        private CancellationTokenSource? _faderEnableRefreshCts;
        /// <summary>
        /// Sizes used by AdjustWindowWidthToInputs to fit one row of input buttons plus margin,
        /// never narrower than BaseWindowWidth.
        /// </summary>
        private const double InputButtonWidth = 50.0;
        private const double InputButtonSpacing = 5.0;
        private const double ContentHorizontalMargin = 20.0;
        private const double BaseWindowWidth = 620.0;

        private void AdjustWindowWidthToInputs()
        {
            // Width may only be set on the UI thread, so calls from other threads re-post
            // themselves there and return.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(AdjustWindowWidthToInputs);
                return;
            }

            // The width follows the number of program buttons; with none the current width is
            // kept.
            int numberOfInputs = viewModel.ProgramButtons.Count;
            if (numberOfInputs <= 0) return;

            // Example: 12 inputs give 12*50 + 11*5 = 655, plus 20 margin = 675, which beats 620.
            // With 8 inputs, 435 + 20 = 455, so the 620 base width wins.
            double totalButtonWidth = numberOfInputs * InputButtonWidth + (numberOfInputs - 1) * InputButtonSpacing;
            double recommendedWidth = Math.Max(
                BaseWindowWidth,
                Math.Ceiling(totalButtonWidth + ContentHorizontalMargin));

            // Differences under half a pixel are ignored so an unchanged width does not trigger
            // another layout pass.
            if (Math.Abs(Width - recommendedWidth) < 0.5) return;
            Width = recommendedWidth;
        }

        private DispatcherTimer? _markerFlashTimer;

        private bool _applyingBottomBarSettingsItems = false;

        /// <summary>
        /// Vector path data for the bottom bar icons, one constant per module.
        /// </summary>
        private const string IconSwitcher = "M3 5 H21 V19 H3 Z M5.8 8 H9.4 V11.2 H5.8 Z M10.2 8 H13.8 V11.2 H10.2 Z M14.6 8 H18.2 V11.2 H14.6 Z M5.8 12.8 H9.4 V16 H5.8 Z M10.2 12.8 H13.8 V16 H10.2 Z M14.6 12.8 H18.2 V16 H14.6 Z";
        private const string IconMultiSource = "M3 3 H10 V10 H3 Z M14 3 H21 V10 H14 Z M3 14 H10 V21 H3 Z M14 14 H21 V21 H14 Z";
        private const string IconAnimation = "M3 10 H12 V19 H3 Z M7 6 H16 V15 M11 2 H21 V11";
        private const string IconPlayer = "M12 2 A10 10 0 1 1 11.99 2 Z M10 8 L16 12 L10 16 Z";
        private const string IconStills = "M3 5 H21 V19 H3 Z M3 16 L9 10 L14 15 L17 12 L21 16 M15.5 7 A1.5 1.5 0 1 1 15.49 7 Z";
        private const string IconFiles = "M3 6 H9 L11 8 H21 V19 H3 Z";
        private const string IconSnapshot = "M3 8 H7 L9 5 H15 L17 8 H21 V19 H3 Z M12 10 A3.5 3.5 0 1 1 11.99 10 Z";
        private const string IconAudio = "M6 3 V21 M12 3 V21 M18 3 V21 M3 15 H9 M9 8 H15 M15 13 H21";
        private const string IconWeb = "M12 3 A9 9 0 1 1 11.99 3 Z M3 12 H21 M12 3 C8 7 8 17 12 21 M12 3 C16 7 16 17 12 21";
        private const string IconQr = "M3 3 H9 V9 H3 Z M15 3 H21 V9 H15 Z M3 15 H9 V21 H3 Z M15 15 H17 V17 H15 Z M19 19 H21 V21 H19 Z M15 19 H17 V21 M19 15 H21 V17";
        private const string IconMacros = "M4 6 L5.5 7.5 L8 5 M4 12 L5.5 13.5 L8 11 M4 18 L5.5 19.5 L8 17 M11 6 H20 M11 12 H20 M11 18 H20";
        private const string IconVideo = "M3 7 H15 V17 H3 Z M15 10 L21 7 V17 L15 14 Z";
        private const string IconDsk = "M3 5 H21 V19 H3 Z M5 14 H15 V17 H5 Z";
        private const string IconKey = "M3 5 H21 V19 H3 Z M8 9 H16 V15 H8 Z";
        private const string IconSettings = "M4 6 H20 M4 12 H20 M4 18 H20 M8 4 V8 M15 10 V14 M10 16 V20";
        private const string IconTransitions = "M3 6 H9 V18 H3 Z M15 6 H21 V18 H15 Z M10 12 H14 M12 10 L14 12 L12 14";
        private const string IconColors = "M12 3 A9 9 0 1 1 11.99 3 Z M8 9 A1.5 1.5 0 1 1 7.99 9 Z M12 7 A1.5 1.5 0 1 1 11.99 7 Z M16 9 A1.5 1.5 0 1 1 15.99 9 Z";
        private const string IconAutoSwitching = "M3 10 V14 M6 7 V17 M9 4 V20 M12 8 V16 M15 5 V19 M18 9 V15 M21 11 V13";
        private const string IconIoSetup = "M8 5 H16 V19 H8 Z M12 9.5 A1.5 1.5 0 1 1 11.99 9.5 Z M12 14.5 A1.5 1.5 0 1 1 11.99 14.5 Z M2 9 H6 M4.5 7 L6.5 9 L4.5 11 M18 15 H22 M20.5 13 L22.5 15 L20.5 17";
        private const string IconDevice = "M2 18 L4.5 7 H19.5 L22 18 Z M6.5 10.5 H8 M10 10.5 H11.5 M13.5 10.5 H15 M5.5 14.5 H7 M9.5 14.5 H11 M13 14.5 H14.5 M18 9.5 V16 M16.8 12 H19.2";
        private const string IconNdi = "M2 13 H14 V21 H2 Z M14 15.5 L20 12.5 V21.5 L14 18.5 M5.5 9.5 A5 5 0 0 1 12.5 9.5 M2.5 6 A9.5 9.5 0 0 1 15.5 6";
        private const string IconMultiview = "M3 4 H21 V20 H3 Z M3 12 H21 M12 4 V12 M7.5 12 V20 M12 12 V20 M16.5 12 V20";
        private const string IconButtons = "M3 8 H8 V16 H3 Z M9.5 8 H14.5 V16 H9.5 Z M16 8 H21 V16 H16 Z";
        private const string IconMediaPlayer = "M3 5 H21 V19 H3 Z M10 9 L15 12 L10 15 Z M3 8.5 H5 M3 12 H5 M3 15.5 H5 M19 8.5 H21 M19 12 H21 M19 15.5 H21";
        private const string IconMidi = "M3 5 H21 V19 H3 Z M9 12 V19 M15 12 V19 M7 5 V12 H11 V5 M13 5 V12 H17 V5";
        private const string IconRecord = "M12 3 A9 9 0 1 1 11.99 3 Z M12 8.5 A3.5 3.5 0 1 1 11.99 8.5 Z";
        private const string IconReplay = "M4 12 A8 8 0 1 0 6.34 6.34 M6.34 2.8 V6.34 H9.9 M10 9 L15 12 L10 15 Z";
        private const string IconStream = "M12 10 A2 2 0 1 1 11.99 10 Z M12 14 V21 M7.8 7.8 A6 6 0 0 0 7.8 16.2 M16.2 7.8 A6 6 0 0 1 16.2 16.2 M4.9 4.9 A10 10 0 0 0 4.9 19.1 M19.1 4.9 A10 10 0 0 1 19.1 19.1";
        private const string IconRemote = "M8 2 H16 V22 H8 Z M12 5 A1.5 1.5 0 1 1 11.99 5 Z M10.5 11 H13.5 M10.5 14 H13.5 M10.5 17 H13.5";
        private const string IconPlayout = "M3 6 H14 M3 11 H14 M3 16 H9 M13 13 L20 17 L13 21 Z";
        private const string IconPtz = "M5 4 H16 V12 H5 Z M16 6 L21 4 V12 L16 10 M10.5 12 V16 M7 16 H14 V18 H7 Z M4 21 H17";
        private const string IconTriggers = "M13 2 L5 13.5 H11 L10 22 L19 9.5 H13 Z";
        private const string IconMore = "M5 12 A1.3 1.3 0 1 1 4.99 12 Z M12 12 A1.3 1.3 0 1 1 11.99 12 Z M19 12 A1.3 1.3 0 1 1 18.99 12 Z";
        private const string IconAbout = "M12 3 A9 9 0 1 1 11.99 3 Z M12 11 V17 M12 7.5 V8";

        private const double IconTileWidth = 75.0;
        private const double IconTileHeight = 75.0;
        private const double MenuButtonMinWidth = 84.0;
        private List<BottomBarModule> _bottomBarModules = new();
        /// <summary>
        /// Each entry ties a module to its primary control and the group control it belongs to.
        /// </summary>
        private readonly List<(BottomBarModule Module, Control Primary, Control Group)> _bottomBarItems = new();
        private readonly List<(string Group, Control Dot)> _bottomBarGroupDots = new();
        private DispatcherTimer? _bottomBarTimer;

        private void SyncBuiltInApcControl()
        {
            // Passes the current input connection state and device name to MidiMappingStore, and
            // persists settings only when it reports a change.
            if (MidiMappingStore.SyncBuiltInApcWithDevice(MidiService.IsInputConnected, MidiService.ConnectedInputName))
                SaveSettings();
        }

        // ---- MIDI Fader mapping ----

        /// <summary>
        /// Apply saved fader mappings the first time we see the current device,
        /// i.e. once MIDI is connected and AvailableFaderSources is populated.
        /// Subsequent calls with the same DeviceId are no-ops.
        /// </summary>
        private void TryAutoLoadFaderMappings()
        {
            // A null DeviceId becomes empty and ends the method, since mappings are stored per
            // device.
            string deviceId = viewModel.DeviceId ?? string.Empty;
            if (deviceId.Length == 0) return;
            // Either MIDI direction being connected is enough; with neither, there is nothing to
            // drive.
            if (!MidiService.IsInputConnected && !MidiService.IsOutputConnected) return;
            // Mappings are applied only once fader sources exist, so the saved selections have
            // something to resolve against.
            if (viewModel.AvailableFaderSources.Count == 0) return;
            if (_faderMappingsLoadedForDevice == deviceId) return;

            var saved = LoadFaderMappingsForCurrentDevice();
            viewModel.ApplyFaderMappings(saved);
            // The device is recorded only after applying, so an early return above lets a later
            // call try again.
            _faderMappingsLoadedForDevice = deviceId;
            // After new mappings, the side LEDs are requested again so they match the newly
            // assigned sources.
            RequestRefreshFaderEnableLeds();
        }

        /// <summary>
        /// If the MIDI input or output is not connected and an APC mini is reachable,
        /// connect that side automatically.
        /// </summary>
        private static void TryAutoConnectApcMini()
        {
            // On Linux nothing is connected automatically.
            if (OperatingSystem.IsLinux()) return;
            try
            {
                bool changed = false;

                // Input side: connect if not already connected
                if (!MidiService.IsInputConnected)
                {
                    // Takes the first device whose upper-cased name contains "APC MINI", so the
                    // match ignores case.
                    var inputName = MidiService.GetInputDeviceNames()
                        .FirstOrDefault(n => n.ToUpperInvariant().Contains("APC MINI"));
                    // If ConnectInput returns false, changed stays false and no log line is
                    // written for this side.
                    if (!string.IsNullOrEmpty(inputName) && MidiService.ConnectInput(inputName))
                        changed = true;
                }

                // Output side: connect if not already connected
                if (!MidiService.IsOutputConnected)
                {
                    var outputName = MidiService.GetOutputDeviceNames()
                        .FirstOrDefault(n => n.ToUpperInvariant().Contains("APC MINI"));
                    if (!string.IsNullOrEmpty(outputName) && MidiService.ConnectOutput(outputName))
                        changed = true;
                }

                if (changed)
                    MidiService.WriteLog("APC mini automatically connected");
            }
            catch { /* silent */ }
        }

        private Task QueryAudioMixerEnableAsync(int sourceId)
        {
            // Returns a completed task when disconnected, so callers can always await the result.
            if (!client.IsConnected) return Task.CompletedTask;
            // Example: source 3 produces {"id":"audioMixerEnable","type":"get","value":[3]}.
            string json = $"{{\"id\":\"audioMixerEnable\",\"type\":\"get\",\"value\":[{sourceId}]}}";
            return client.SendJsonAsync(json);
        }

        /// <summary>
        /// Whether a mapping is eligible for the AUDIO MIX Enable toggle.
        /// Unassigned faders, headphone sources and source ID 10010 are excluded.
        /// </summary>
        private static bool IsFaderToggleEligible(FaderMappingItem mapping)
        {
            if (!mapping.SelectedSourceId.HasValue) return false;
            if (mapping.SelectedKind == FaderSourceKind.AudioMixerHeadphone) return false;
            if (mapping.SelectedSourceId.Value == 10010) return false;
            return true;
        }

        /// <summary>
        /// Query the current Enable state for each mapped input so it can be shown on the
        /// APC mini side-LEDs. Runs fire-and-forget.
        /// </summary>
        private void RequestRefreshFaderEnableLeds()
        {
            // Cancelling the previous request means only the last call within 150 ms reaches
            // RefreshFaderEnableLedsAsync.
            _faderEnableRefreshCts?.Cancel();
            var cts = _faderEnableRefreshCts = new CancellationTokenSource();
            CancellationToken token = cts.Token;
            _ = Task.Run(async () =>
            {
                // If the token is cancelled during the delay, Task.Delay throws and the discarded
                // task ends without refreshing. The check below covers cancellation that lands
                // just after the delay completes.
                await Task.Delay(150, token).ConfigureAwait(false);
                if (token.IsCancellationRequested) return;
                await RefreshFaderEnableLedsAsync().ConfigureAwait(false);
            });
        }

        private async Task RefreshFaderEnableLedsAsync()
        {
            if (!client.IsConnected) return;
            // At most eight faders are handled, and side LED notes start at 64, so fader index 0
            // uses note 64 and index 7 uses note 71.
            for (int faderIdx = 0; faderIdx < viewModel.FaderMappings.Count && faderIdx < 8; faderIdx++)
            {
                var mapping = viewModel.FaderMappings[faderIdx];
                if (!IsFaderToggleEligible(mapping))
                {
                    // Unassigned or excluded faders get their LED switched off here, because no
                    // reply will arrive for them.
                    MidiService.SetSideLed(64 + faderIdx, MidiService.SideLedState.Off);
                    continue;
                }

                // For eligible faders only the query is sent, one after another; the LED itself is
                // not set in this loop.
                await QueryAudioMixerEnableAsync(mapping.SelectedSourceId!.Value);
            }
        }

        private void UpdateAudioMixerEnableLeds(int sourceId, int currentValue)
        {
            // A value of 1 lights red; any other value turns the LED off.
            var state = currentValue == 1
                ? MidiService.SideLedState.Red
                : MidiService.SideLedState.Off;
            // Every fader mapped to the same source is updated, so two faders on source 3 both
            // change. Fader index i uses note 64 + i, limited to the first eight.
            for (int i = 0; i < viewModel.FaderMappings.Count && i < 8; i++)
            {
                var mapping = viewModel.FaderMappings[i];
                if (mapping.SelectedSourceId == sourceId && IsFaderToggleEligible(mapping))
                    MidiService.SetSideLed(64 + i, state);
            }
        }

        private Task TriggerAudioMixerEnableToggleAsync(int faderNumber)
        {
            // faderNumber is 1-based: 0, negative values, or numbers beyond the mapping count do
            // nothing. Fader 1 reads FaderMappings[0].
            if (faderNumber < 1 || faderNumber > viewModel.FaderMappings.Count)
                return Task.CompletedTask;

            var mapping = viewModel.FaderMappings[faderNumber - 1];
            if (!IsFaderToggleEligible(mapping))
                return Task.CompletedTask;

            int sourceId = mapping.SelectedSourceId!.Value;

            if (!client.IsConnected)
                return Task.CompletedTask;

            // Add returns false if this source is already pending, so the request is not repeated.
            if (!_pendingAudioMixerToggle.Add(sourceId))
                return Task.CompletedTask;

            // The request is the same get as QueryAudioMixerEnableAsync; what differs is that the
            // source id now sits in _pendingAudioMixerToggle.
            string json = $"{{\"id\":\"audioMixerEnable\",\"type\":\"get\",\"value\":[{sourceId}]}}";
            return client.SendJsonAsync(json);
        }

        // ---- APC main-button LEDs ----

        private void RefreshMainButtonLeds()
        {
            // Side LEDs at these notes mirror the live, record and ISO flags of the view model;
            // note 98 is always switched off.
            MidiService.SetSideLed(82, viewModel.IsLiveActive);
            MidiService.SetSideLed(84, viewModel.IsRecordActive);
            MidiService.SetSideLed(85, viewModel.IsIsoActive);
            MidiService.SetSideLed(98, false);
        }

        private void HandleMainMidiButton(MidiService.MainButton button)
        {
            // Auto and Live reuse the window's own click handlers. Record and ISO run only when
            // their command exists and CanExecute returns true; any other button is ignored.
            switch (button)
            {
                case MidiService.MainButton.AutoTransition:
                    OnAuto(this, new RoutedEventArgs());
                    break;
                case MidiService.MainButton.Live:
                    OnLiveClick(this, new RoutedEventArgs());
                    break;
                case MidiService.MainButton.Record:
                    if (viewModel.ToggleRecordCommand?.CanExecute(null) == true)
                        viewModel.ToggleRecordCommand.Execute(null);
                    break;
                case MidiService.MainButton.IsoRecord:
                    if (viewModel.ToggleIsoCommand?.CanExecute(null) == true)
                        viewModel.ToggleIsoCommand.Execute(null);
                    break;
            }
        }

        /// <summary>
        /// Map a dB value from the source range [srcMin..srcMax] onto the target
        /// range [dstMin..dstMax], linearly in dB.
        /// </summary>
        private static double ScaleDb(double srcDb, double srcMin, double srcMax, double dstMin, double dstMax)
        {
            // A zero-width or inverted source range returns dstMin instead of dividing by zero.
            if (srcMax <= srcMin) return dstMin;
            // Example: -30 dB in [-60..0] gives t = 0.5, which maps onto [0..127] as 63.5. Values
            // outside the source range are not clamped and extrapolate past the target range.
            double t = (srcDb - srcMin) / (srcMax - srcMin);
            return dstMin + t * (dstMax - dstMin);
        }

        private void RefreshApcPgmLed(int? activeValue)
        {
            // A null active input clears the lit PGM note.
            if (activeValue == null)
            {
                MidiService.SetPgmLitNote(null);
                return;
            }

            // PGM1..PGM8 map to notes 0x08..0x0F; PVW rows sit on 0x00..0x07.
            for (int i = 0; i < viewModel.ProgramButtons.Count && i < 8; i++)
            {
                if (viewModel.ProgramButtons[i].Value == activeValue.Value)
                {
                    MidiService.SetPgmLitNote(8 + i);
                    return;
                }
            }
            MidiService.SetPgmLitNote(null);
        }

        private void RefreshApcPvwLed(int? activeValue)
        {
            if (activeValue == null)
            {
                MidiService.SetPvwLitNote(null);
                return;
            }

            // Preview button index i maps directly to note i, for the first eight buttons; no
            // match clears the lit note.
            for (int i = 0; i < viewModel.PreviewButtons.Count && i < 8; i++)
            {
                if (viewModel.PreviewButtons[i].Value == activeValue.Value)
                {
                    MidiService.SetPvwLitNote(i);
                    return;
                }
            }
            MidiService.SetPvwLitNote(null);
        }

        private RelayCommand CreatePgmCommand()
        {
            // Parameters that are not a ProgramButtonViewModel are ignored. The send runs through
            // ButtonActionGate, keyed by the Pgm trigger and the button's value.
            return new RelayCommand(async p =>
            {
                if (!(p is ProgramButtonViewModel btn))
                    return;

                await ButtonActionGate.RunAsync(ButtonActionTrigger.Pgm, btn.Value, () => SendPgmAsync(btn));
            });
        }

        private async Task SendPgmAsync(ProgramButtonViewModel btn)
        {
            var mv = DataContext as MainViewModel;
            // With no MainViewModel as DataContext, or PGMwithTransition off, the input is cut
            // straight to program with pgmIndex.
            if (!(mv?.PGMwithTransition ?? false))
            {
                await client!.SendJsonAsync($"{{\"id\":\"pgmIndex\",\"type\":\"set\",\"value\":[{btn.Value}]}}");
                return;
            }

            // Otherwise the input is placed on preview and, after a 20 ms pause, an auto
            // transition takes it to program. The pause keeps the preview selection ahead of the
            // transition command.
            await client!.SendJsonAsync($"{{\"id\":\"pvwIndex\",\"type\":\"set\",\"value\":[{btn.Value}]}}");
            await Task.Delay(20);
            await client.SendJsonAsync("{\"id\":\"autoTransition\",\"type\":\"set\"}");
        }

        private RelayCommand CreatePvwCommand()
        {
            // Same pattern as CreatePgmCommand, but gated under the Pvw trigger so program and
            // preview presses are keyed separately.
            return new RelayCommand(async p =>
            {
                if (!(p is ProgramButtonViewModel btn))
                    return;

                await ButtonActionGate.RunAsync(ButtonActionTrigger.Pvw, btn.Value, () => SendPvwAsync(btn));
            });
        }

        private async Task SendPvwAsync(ProgramButtonViewModel btn)
        {
            var mode = (DataContext as MainViewModel)?.CurrentMode;
            // A missing MainViewModel gives a null mode, which counts as not Mix.
            bool isMixMode = mode == MainViewModel.AutoRunMode.Mix
                          || mode == MainViewModel.AutoRunMode.MixRandom;

            if (isMixMode)
            {
                // In Mix or MixRandom mode, the transition style and a 0.5 mix rate are set before
                // the preview index. After another 20 ms an auto transition follows, so a preview
                // press mixes that input to program.
                await client!.SendJsonAsync("{\"id\":\"transitionStyle\",\"type\":\"set\",\"value\":[\"Mix\"]}");
                await Task.Delay(20);
                await client.SendJsonAsync("{\"id\":\"transitionMixRate\",\"type\":\"set\",\"value\":[0.5]}");
                await Task.Delay(20);
            }

            await client!.SendJsonAsync($"{{\"id\":\"pvwIndex\",\"type\":\"set\",\"value\":[{btn.Value}]}}");

            if (isMixMode)
            {
                await Task.Delay(20);
                await client.SendJsonAsync("{\"id\":\"autoTransition\",\"type\":\"set\"}");
            }
        }

        private void RegisterMacroHandlers()
        {
            // A run request is dropped while any macro is running, as judged by
            // IsAnyMacroRunningAsync.
            viewModel.OnRunMacroRequested += async index =>
            {
                if (await IsAnyMacroRunningAsync())
                    return;

                await client!.SendJsonAsync($"{{\"id\":\"macroRunStart\",\"type\":\"set\",\"value\":[{index}]}}");
            };

            viewModel.OnStopMacroRequested += async () =>
            {
                await client!.SendJsonAsync("{\"id\":\"macroRunStop\",\"type\":\"set\"}");
            };

            viewModel.OnToggleMacroLoopRequested += async () =>
            {
                // Sends the inverse of the current flag: if looping is enabled, 0 is sent. It then
                // asks for the loop state again so the flag follows the device's answer.
                int newLoop = viewModel.IsMacroLoopEnabled ? 0 : 1;
                await client!.SendJsonAsync($"{{\"id\":\"macroRunLoop\",\"type\":\"set\",\"value\":[{newLoop}]}}");
                await RequestMacroLoopStateAsync();
            };
        }

        private async Task<bool> IsAnyMacroRunningAsync()
        {
            // Sends a get and, after 50 ms, returns whatever IsMacroRunning holds at that moment.
            // This relies on the device's reply having updated the view model by then.
            await client!.SendJsonAsync("{\"id\":\"macroRunIndex\",\"type\":\"get\"}");
            await Task.Delay(50);
            return viewModel.IsMacroRunning;
        }

        private async Task RequestMacroLoopStateAsync()
        {
            await client!.SendJsonAsync("{\"id\":\"macroRunLoop\",\"type\":\"get\"}");
        }

        protected override async void OnOpened(EventArgs e)
        {
            // The expiry check runs before anything else loads, so an expired build shows its
            // dialog and closes the window first.
            await CheckExpiryAndQuitIfNeededAsync();
            // Migration must run before LoadSettings so the settings are read from the data
            // directory. SyncBuiltInApcControl comes after LoadSettings because it may call
            // SaveSettings.
            AppPaths.MigrateToDataDirectory(SettingsFileName);
            LoadSettings();
            SyncBuiltInApcControl();
            MultiSourceAnimationService.LoadSavedList();
            // The update dialog is awaited, so the services below start only after it is closed,
            // or at once when no newer version is found.
            await CheckForUpdateAsync();
            ControllerCommands.Initialize(viewModel, client, GetDeviceHostAsync);
            TitlerConnection.StartMonitor();
            TriggerStore.Load();
            PlayoutStore.Load();
            TriggerEngine.Initialize(viewModel);
            RecordScheduler.Initialize(viewModel, client, SaveSettings);
            WebApiHost.Start(viewModel, client, 5050);
            // Licence prompts come last, after settings are loaded, so _activationPromptShown
            // holds its saved value.
            ShowActivationWindowOnFirstRun();
            RunBackgroundLicenseCheck();
        }

        // When the product is not activated yet, show the activation window once so the
        // customer is asked to enter a key or start the trial up front.
        private void ShowActivationWindowOnFirstRun()
        {
            if (VuLicense.IsActivated || _activationPromptShown)
                return;

            _activationPromptShown = true;
            // Remember the prompt was shown even if the user dismisses it without
            // entering a key.
            SaveSettings();

            // Warm up the licence state in the background before the window shows.
            _ = VuLicense.WarmUpAsync();

            // The window is posted at Background priority so it opens after the main window
            // finishes its current work. It inherits the always-on-top setting.
            Dispatcher.UIThread.Post(() =>
                new ActivationWindow { Topmost = viewModel.IsAlwaysOnTop }.Show(this),
                DispatcherPriority.Background);
        }

        private async void RunBackgroundLicenseCheck()
        {
            // The activation state is captured before the check so a change can be detected
            // afterwards.
            bool wasActivated = VuLicense.IsActivated;
            try
            {
                await VuLicense.CheckAsync();
            }
            catch
            {
                // Any failure of the check ends the method without notifying anyone.
                return;
            }

            // Listeners are notified only when the activation state actually changed, and the
            // notification is posted to the UI thread.
            if (VuLicense.IsActivated != wasActivated)
                Dispatcher.UIThread.Post((Action)VuLicense.NotifyStateChanged);
        }

        private async Task CheckForUpdateAsync()
        {
            try
            {
                var currentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
                viewModel.CurrentVersion = currentVersion.ToString();

                var latestVersion = await GetLatestVersionAsync();
                // A null result ends the check before LatestVersion is set.
                if (latestVersion == null)
                    return;
                viewModel.LatestVersion = latestVersion.ToString();

                // Version compares component by component, so 1.2.10 is newer than 1.2.9. The
                // dialog appears only for a strictly newer version.
                if (latestVersion <= currentVersion)
                    return;

                var updateForm = new UpdateForm(
                    "New version is available.\n\n" +
                    $"Latest version: {latestVersion}\n" +
                    $"Installed version: {currentVersion}",
                    "https://vendor.example");

                await updateForm.ShowDialog(this);
            }
            catch (Exception)
            {
                // Intentionally silent to keep startup unblocked when offline.
            }
        }

        private async Task CheckExpiryAndQuitIfNeededAsync()
        {
            // The build keeps running through the expiry day itself and stops from the next day
            // onwards.
            if (DateTime.Today <= ExpiryDate)
                return;

            var formattedExpiry = ExpiryDate.ToString("yyyy. MM. dd.");
            var message = $"This version expired on {formattedExpiry}.\n\nFor a newer version, please visit the application website.";
            var updateForm = new UpdateForm(message, "https://vendor.example");

            await updateForm.ShowDialog(this);
            // The window closes only after the user dismisses the dialog.
            Close();
        }

        /// <summary>
        /// The cut runs through ButtonActionGate with a null value, so it is not tied to any input
        /// button.
        /// </summary>
        private Task RunCutAsync() =>
            ButtonActionGate.RunAsync(
                ButtonActionTrigger.Cut,
                null,
                () => client!.SendJsonAsync("{\"id\":\"cutTransition\",\"type\":\"set\"}"));
    }
}
