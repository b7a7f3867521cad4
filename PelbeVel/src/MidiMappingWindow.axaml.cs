/*
 * Runs the editor window that pairs a MIDI control with a device action. The action comes from a
 * captured device event, from a command picked from a list with an optional index, or from a
 * script. The window then offers only the modes that fit that action. Each source fills the shared
 * _capturedEvent and clears the other sources, so only the last chosen one stays pending. Which
 * mode buttons are enabled depends on whether the event is a switch, a range or neither. Static
 * capture, store and connection events are subscribed in the constructor and removed on close, and
 * rejected events can open a prefilled problem report.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using PelbeVel.Controls;

namespace PelbeVel
{
    /// <summary>
    /// MIDI mapping editor. Captures GoStream WebSocket events and MIDI controls and
    /// pairs them in a list (see MidiMappingStore).
    ///
    /// Flow: press <c>Wait for event and mode</c> and change a setting on the GoStream
    /// device - the next meaningful event is captured automatically (continuous
    /// status events are ignored). Range events offer the range and step modes,
    /// on/off switches Toggle or On/Off, and commands without an adjustable range
    /// a Fixed action.
    /// </summary>
    public partial class MidiMappingWindow : Window
    {
        /// <summary>Contact mail used in the bug-report dialog.</summary>
        private const string DeveloperEmail = "support@controller-reports.example";

        /// <summary>The unsupported-event report shown in the right panel (empty when none).</summary>
        private CaptureRejection? _lastRejection;

        /// <summary>What the next captured event is used for.</summary>
        private enum CaptureTarget { Assign, Search }

        /// <summary>
        /// Decides whether the next captured device event fills the pending pairing or only becomes
        /// the list filter; every assign path shown here sets it back to Assign.
        /// </summary>
        private CaptureTarget _captureTarget = CaptureTarget.Assign;
        /// <summary>
        /// The action waiting for a MIDI control, either a real captured event or a synthesised one
        /// for a script or direct command with TargetIndex -1 and no range; a non-null value also
        /// tells the rejection handler that capture already succeeded.
        /// </summary>
        private ResolvedGoStreamEvent? _capturedEvent;
        /// <summary>
        /// Mode chosen for the pending pairing; cleared whenever a new source is chosen so a mode
        /// picked for an earlier event is not reused.
        /// </summary>
        private MidiMappingMode? _selectedMode;
        /// <summary>
        /// Script text for the pending pairing; it also seeds the editor, so reopening the editor
        /// continues from this text.
        /// </summary>
        private string? _capturedScript;
        /// <summary>
        /// Command currently chosen in the direct-command list; while it is set, index changes
        /// rebuild _capturedEvent.
        /// </summary>
        private GoStreamDirectCommand? _directCommand;
        /// <summary>
        /// Set while the index box range and start value are written from code, so those writes
        /// don't rebuild the event before the command is fully applied.
        /// </summary>
        private bool _suppressIndexChange;

        /// <summary>
        /// Entries shown in the grid through _collectionView; its Count is what the search status
        /// reports.
        /// </summary>
        private readonly ObservableCollection<MidiMappingEntry> _view = new();

        /// <summary>Entries selected when a multi-selection was restored (acts as "selected" for Delete).</summary>
        private List<MidiMappingEntry> _multiSelection = new();
        private bool _restoringSelection;
        private bool _applyingLedColor;
        /// <summary>
        /// Created once over _view, so later changes to _view reach the grid without replacing
        /// ItemsSource.
        /// </summary>
        private readonly DataGridCollectionView _collectionView;

        /// <summary>Mnemonic-code brushes for duplicate mappings (first one stays unmarked).</summary>
        private readonly Dictionary<string, IBrush> _duplicateBrushes = new();

        /// <summary>Called (on the UI thread) when a setting owned by the window changes and must be persisted immediately.</summary>
        private readonly Action? _saveSettings;

        /// <summary>Version shown in the bug report (assembly version).</summary>
        private static string AppVersion =>
            Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?";

        /// <summary>
        /// Chains to the main constructor with no save callback, so settings changed in this window
        /// are then only kept in the store.
        /// </summary>
        public MidiMappingWindow() : this(null) { }

        public MidiMappingWindow(Action? saveSettings)
        {
            // The callback cannot change after construction; a null value turns every
            // _saveSettings?.Invoke() below into a no-op.
            _saveSettings = saveSettings;
            InitializeComponent();

            // The grid only exists after InitializeComponent, so the view is attached here and
            // RefreshView fills _view through it.
            _collectionView = new DataGridCollectionView(_view);
            MappingGrid.ItemsSource = _collectionView;
            RefreshView();

            // Only commands supported by the currently loaded protocol description are listed, and
            // the list is set once for the window's lifetime.
            ComboBox_DirectCommand.ItemsSource = GoStreamDirectCommands.AvailableForLoadedProtocol();

            // The initial state is assigned before the handler is attached, so loading it neither
            // writes the setting back nor triggers a save.
            Toggle_AutoListenMidi.IsChecked = MidiMappingStore.AutoListenAfterMode;
            Toggle_AutoListenMidi.PropertyChanged += (_, e) =>
            {
                // PropertyChanged fires for every property of the toggle, so only IsChecked
                // changes carrying a bool are persisted.
                if (e.Property == CustomToggle.IsCheckedProperty && e.NewValue is bool b)
                {
                    MidiMappingStore.AutoListenAfterMode = b;
                    _saveSettings?.Invoke();
                }
            };

            // These are static events, so each subscription keeps this window reachable until
            // OnWindowClosed removes it; the handlers move their work to the UI thread with
            // Dispatcher.UIThread.Post.
            GoStreamEventCapture.EventCaptured += OnGoStreamEventCaptured;
            GoStreamEventCapture.EventRejected += OnGoStreamEventRejected;
            MidiCapture.TriggerCaptured += OnMidiTriggerCaptured;
            MidiMappingStore.Changed += OnStoreChanged;
            MidiService.ConnectionChanged += OnMidiConnectionChanged;
            // Sets the colour column for whichever MIDI input is connected when the window opens;
            // later changes arrive through OnMidiConnectionChanged.
            RefreshColorColumn();

            // Mouse wheel steps the index number like its arrow buttons
            // (Ctrl = x10, Shift = x5).
            DirectIndexBox.AddHandler(InputElement.PointerWheelChangedEvent, OnDirectIndexWheel,
                RoutingStrategies.Tunnel);

            // All unsubscriptions and capture shutdowns happen in this handler, so it must stay
            // attached for the window's whole life.
            Closed += OnWindowClosed;

            // Without a loaded protocol no device event can be resolved, so only the capture
            // button is disabled and the status explains why.
            if (GoStreamProtocol.Interfaces.Count == 0)
            {
                SetStatus("Protocol description is not loaded. Connect to a GoStream device first.");
                Button_WaitGoStream.IsEnabled = false;
            }
        }

        /// <summary>
        /// Undoes every static subscription made in the constructor and stops both captures so
        /// neither keeps listening for a closed window. It then saves the mapping list a final
        /// time.
        /// </summary>
        private void OnWindowClosed(object? sender, EventArgs e)
        {
            GoStreamEventCapture.EventCaptured -= OnGoStreamEventCaptured;
            GoStreamEventCapture.EventRejected -= OnGoStreamEventRejected;
            MidiCapture.TriggerCaptured -= OnMidiTriggerCaptured;
            MidiMappingStore.Changed -= OnStoreChanged;
            MidiService.ConnectionChanged -= OnMidiConnectionChanged;
            GoStreamEventCapture.StopCapture();
            MidiCapture.StopCapture();
            MidiMappingStore.SaveLast();
        }

        private void OnMidiConnectionChanged()
        {
            // Posted because the connection event may come from another thread, while
            // RefreshColorColumn touches grid columns.
            Dispatcher.UIThread.Post(RefreshColorColumn);
        }

        /// <summary>Colours are only displayed/applied for APC mini.</summary>
        private void RefreshColorColumn()
        {
            // The column is found by its header text; if no column has the header Color, nothing
            // changes.
            var col = MappingGrid.Columns.FirstOrDefault(c => c.Header as string == "Color");
            if (col != null)
                col.IsVisible = MidiMappingStore.IsApcMini(MidiService.ConnectedInputName);
        }

        private void HideReport()
        {
            // Clearing the stored rejection together with hiding the button keeps OnReportClick
            // from sending an outdated report.
            _lastRejection = null;
            Button_Report.IsVisible = false;
        }

        private void SetStatus(string text)
        {
            // Writes directly when already on the UI thread so the text updates in order with
            // surrounding UI changes; otherwise the write is posted.
            if (Dispatcher.UIThread.CheckAccess()) StatusText.Text = text;
            else Dispatcher.UIThread.Post(() => StatusText.Text = text);
        }

        // ------------------------------------------------------------------
        // Capture flow
        // ------------------------------------------------------------------

        private void OnWaitGoStreamClick(object? sender, RoutedEventArgs e)
        {
            // The previous event, mode and script are cleared first, so a rejection arriving
            // during this capture sees _capturedEvent == null and is shown.
            _capturedEvent = null;
            _selectedMode = null;
            _capturedScript = null;
            SetModeButtonsEnabled(false);
            SetStepBoxEnabled(false);
            // MIDI capture is disabled here; nothing in this handler enables it again.
            Button_WaitMidi.IsEnabled = false;
            EventText.Text = "No event captured.";
            // A new GoStream capture cancels any previously selected fixed command / script.
            ComboBox_DirectCommand.SelectedItem = null;
            // Clearing SelectedItem raises OnDirectCommandSelected, which returns early on null,
            // so ResetDirectCommand is what actually drops the command.
            ResetDirectCommand();
            HideReport();
            // Set after the resets so the next captured event is assigned rather than used as a
            // search filter.
            _captureTarget = CaptureTarget.Assign;
            GoStreamEventCapture.StartCapture();
            SetStatus("Listening… Change a setting on the GoStream device or in this app. " +
                      "Continuous status events are ignored.");
        }

        // ------------------------------------------------------------------
        // Commands without a GoStream event
        // ------------------------------------------------------------------

        private void OnDirectCommandSelected(object? sender, SelectionChangedEventArgs e)
        {
            // Null selections, such as the clearing done when another source is chosen, are
            // ignored here.
            if (ComboBox_DirectCommand.SelectedItem is not GoStreamDirectCommand command) return;

            // Selecting a command cancels an in-progress GoStream capture and a script.
            // MIDI listening is left running so the control can still be captured.
            GoStreamEventCapture.StopCapture();
            // A rejection report from the stopped capture no longer applies, and a pending script
            // is dropped because the command replaces it.
            HideReport();
            _capturedScript = null;

            _directCommand = command;
            // The index controls are shown only for commands that take an index.
            DirectIndexLabel.IsVisible = command.HasIndex;
            DirectIndexBox.IsVisible = command.HasIndex;
            if (command.HasIndex)
            {
                DirectIndexLabel.Text = command.IndexLabel + ":";
                // Setting Minimum, Maximum and Value can raise ValueChanged; the flag stops
                // OnDirectIndexChanged from applying the command before the call below runs with
                // announce true.
                _suppressIndexChange = true;
                DirectIndexBox.Minimum = command.IndexMin;
                DirectIndexBox.Maximum = command.IndexMax;
                // Each newly chosen command starts at its lowest allowed index.
                DirectIndexBox.Value = command.IndexMin;
                _suppressIndexChange = false;
            }

            // With announce true the mode is also reset and Fixed selected; later index changes
            // only rebuild the event and label.
            ApplyDirectCommand(announce: true);
        }

        /// <summary>
        /// The handler is async void because it is an event handler; a null dialog result leaves
        /// the pending pairing exactly as it was.
        /// </summary>
        private async void OnAddScriptClick(object? sender, RoutedEventArgs e)
        {
            // Capture is stopped before the editor opens, so no device event is captured while the
            // script is being written.
            GoStreamEventCapture.StopCapture();
            HideReport();

            // Passes the pending script so editing continues from it; an empty string starts a new
            // script.
            var script = await new ScriptEditorWindow(_capturedScript ?? "", "Script", false, null)
            {
                Topmost = Topmost
            }.ShowDialog<string?>(this);

            if (script == null) return;
            // Blank or whitespace-only text is refused with a status message, and any earlier
            // pending script stays in place.
            if (string.IsNullOrWhiteSpace(script))
            {
                SetStatus("The script is empty, so there is nothing to assign.");
                return;
            }

            // A script is independent from any direct command or captured GoStream event.
            ComboBox_DirectCommand.SelectedItem = null;
            ResetDirectCommand();
            _capturedScript = script;
            _captureTarget = CaptureTarget.Assign;
            // The script is stored as a synthetic event with id vuScript, no values and
            // TargetIndex -1, so the rest of the pairing flow treats it like any captured event
            // without a range.
            _capturedEvent = new ResolvedGoStreamEvent
            {
                InterfaceId = "vuScript",
                DisplayName = "Script",
                RawValues = new List<string>(),
                Values = new List<double>(),
                TargetIndex = -1,
                SupportsRange = false
            };
            EventText.Text = "Script: " + ControllerScript.Summary(script);

            // Scripts are button actions: use the dedicated fixed-action mode.
            _selectedMode = null;
            // Only the Fixed button is enabled, and Fixed is then selected with the summary passed
            // as its message.
            SetModeButtonsFixedOnly();
            var summary = "Script ready: " + ControllerScript.Summary(script) +
                          "\nA script runs when the MIDI button is pressed, so 'Assign fixed value' was selected automatically.";
            SelectMode(MidiMappingMode.Fixed, summary);
            SetStepBoxEnabled(false);

            // When auto-listen after mode is off, MIDI listening is started here directly, passing
            // the summary plus a line break.
            if (!MidiMappingStore.AutoListenAfterMode)
                StartMidiListen(summary + "\n");
        }

        private async void OnNameDoubleTapped(object? sender, TappedEventArgs e)
        {
            // Only rows whose entry is a script react; other double taps stay unhandled.
            if ((sender as Control)?.DataContext is not MidiMappingEntry entry || !entry.IsScript)
                return;
            e.Handled = true;

            var script = await new ScriptEditorWindow(entry.Script, "Script — " + entry.MidiLabel, false, null)
            {
                Topmost = Topmost
            }.ShowDialog<string?>(this);
            // Cancel, an unchanged text and blank text all leave the entry alone, so an entry's
            // script can never be cleared to empty here.
            if (script == null || script == entry.Script || string.IsNullOrWhiteSpace(script)) return;

            entry.Script = script;
            // The entry is edited in place rather than replaced, so NotifyScriptChanged is raised
            // for it, and SaveLast persists the edit at once.
            entry.NotifyScriptChanged();
            MidiMappingStore.SaveLast();
            SetStatus($"Script updated: {entry.MidiLabel} → {ControllerScript.Summary(script)}.");
        }

        private void OnDirectIndexWheel(object? sender, PointerWheelEventArgs e)
        {
            // Ignored while the box is hidden or disabled, and the event is then left unhandled.
            if (!DirectIndexBox.IsVisible || DirectIndexBox.IsEnabled != true) return;

            // Ctrl takes precedence when both modifiers are held.
            var step = 1;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) step = 10;
            else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) step = 5;

            // Any upward wheel movement counts as one step up, whatever its size.
            var direction = e.Delta.Y > 0 ? 1 : -1;
            var min = DirectIndexBox.Minimum;
            var max = DirectIndexBox.Maximum;
            var current = DirectIndexBox.Value ?? min;
            // Example: Ctrl with a downward scroll from 3 in a range of 1 to 20 gives 3 - 10 = -7,
            // which is clamped to 1.
            DirectIndexBox.Value = Math.Clamp(current + direction * step, min, max);
            // Marked handled while tunnelling so the event does not go on to the box and change
            // the value a second time.
            e.Handled = true;
        }

        private void ResetDirectCommand()
        {
            // Hides the index controls but keeps their last value; selecting a command that takes
            // an index overwrites it.
            _directCommand = null;
            DirectIndexLabel.IsVisible = false;
            DirectIndexBox.IsVisible = false;
        }

        private void OnDirectIndexChanged(object? sender, NumericUpDownValueChangedEventArgs e)
        {
            // Ignores the writes made from code during command setup, and any change made while no
            // command is active.
            if (_suppressIndexChange || _directCommand == null) return;
            ApplyDirectCommand(announce: false);
        }

        private void ApplyDirectCommand(bool announce)
        {
            var command = _directCommand;
            if (command == null) return;

            // The box holds a decimal, which is truncated to int; an empty box falls back to the
            // command's lowest index.
            var index = (int)(DirectIndexBox.Value ?? command.IndexMin);
            _captureTarget = CaptureTarget.Assign;
            // Rebuilt on every index change, so the pending event always matches the index
            // currently shown.
            _capturedEvent = new ResolvedGoStreamEvent
            {
                InterfaceId = command.InterfaceId,
                DisplayName = command.DisplayName,
                RawValues = command.BuildRawValues(index).ToList(),
                Values = new List<double>(),
                TargetIndex = -1,
                SupportsRange = false
            };

            // Example: a command with IndexLabel Input at index 2 is shown as its display name
            // followed by (Input 2).
            var label = command.HasIndex
                ? $"{command.DisplayName} ({command.IndexLabel} {index})"
                : command.DisplayName;
            EventText.Text = label;

            // Index changes stop here, so a mode the user picked afterwards is not reset.
            if (!announce) return;

            // Direct commands are fixed actions (no range).
            _selectedMode = null;
            SetModeButtonsFixedOnly();
            SelectMode(MidiMappingMode.Fixed,
                "Selected command: " + label + "\n" +
                "This command is always sent as a fixed action, so 'Assign fixed value' was selected automatically.");
            SetStepBoxEnabled(false);
        }

        private void OnGoStreamEventCaptured(ResolvedGoStreamEvent ev)
        {
            // All work runs in a posted callback because the capture event may come from another
            // thread and every branch touches controls.
            Dispatcher.UIThread.Post(() =>
            {
                // Capture started from the list search box: use the event name as the filter.
                if (_captureTarget == CaptureTarget.Search)
                {
                    // In search mode the event only sets the filter text; _capturedEvent and the
                    // mode buttons are left untouched.
                    SearchBox.Text = ev.DisplayName;
                    RefreshView();
                    SetStatus($"Filtered by event: {ev.DisplayName} — {_view.Count} matching mapping(s).");
                    return;
                }

                // Only the assign path reaches this point, and the new event replaces any earlier
                // one.
                _capturedEvent = ev;
                var label = DescribeEvent(ev);
                EventText.Text = label;
                HideReport();

                // Switch events: a range mode has no meaning, so 'Toggle' is selected
                // up front. The remaining choices are offered in case the MIDI control
                // already switches itself in toggle mode (KORG nanoKONTROL2).
                if (ev.SupportsToggle)
                {
                    StepBox.Text = SuggestStep(ev).ToString(CultureInfo.InvariantCulture);
                    SetModeButtonsSwitch();
                    // Example: a captured TargetValue of 3 adds the note about switching between 0
                    // and 3; a value of 1 or -1 adds nothing, because its absolute value must be
                    // at least 1.5.
                    SelectMode(MidiMappingMode.Toggle,
                        "Captured: " + label + "\n" +
                        "This is an on/off switch, so 'Toggle' was selected automatically. " +
                        (Math.Abs(ev.TargetValue) >= 1.5
                            ? "The button will switch between 0 and the captured value (" +
                              ev.TargetValue.ToString(CultureInfo.InvariantCulture) + "). "
                            : "") +
                        "Choose 'On/Off' if the controller switches the button itself " +
                        "(e.g. KORG nanoKONTROL2 in Toggle mode), or 'Assign fixed value' " +
                        "if the button should always send the captured state.");
                    SetStepBoxEnabled(false);
                    return;
                }

                // Range events enable every mode button except Toggle and Follow, and the mode
                // stays unset until the user clicks one.
                if (ev.SupportsRange)
                {
                    // Range event: the user must pick how MIDI values are interpreted.
                    SetModeButtonsEnabled(true);
                    // SelectMode was intentionally not called: mode selection is left to the user.
                    SetStatus("Captured: " + label + "\nNow choose how the MIDI control should act.");
                }
                else
                {
                    // No range: only assigning a fixed value is meaningful.
                    StepBox.Text = SuggestStep(ev).ToString(CultureInfo.InvariantCulture);
                    // Events that are neither switches nor ranges allow only Fixed, and Fixed is
                    // selected for them.
                    SetModeButtonsFixedOnly();
                    SelectMode(MidiMappingMode.Fixed,
                        "Captured: " + label + "\n" +
                        "This event has no adjustable range, so 'Assign fixed value' was selected automatically.");
                    SetStepBoxEnabled(false);
                    return;
                }

                // Suggest a sensible step for step-based events (copy/preset lists etc.)
                StepBox.Text = SuggestStep(ev).ToString(CultureInfo.InvariantCulture);
                // In every branch the step box is filled with a suggestion and then left disabled.
                SetStepBoxEnabled(false);
            });
        }

        private void OnGoStreamEventRejected(CaptureRejection rejection)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // Ignore rejections unless the window is waiting for an assign-capture.
                if (_captureTarget != CaptureTarget.Assign || _capturedEvent != null || !GoStreamEventCapture.IsCapturing)
                    return;

                // Capture keeps running after a rejection, so the status still reports that it is
                // listening.
                SetStatus("Listening… " + rejection.Message);
                // A non-reportable rejection also clears any earlier report, so the button and
                // _lastRejection always agree.
                _lastRejection = rejection.Reportable ? rejection : null;
                Button_Report.IsVisible = rejection.Reportable;
            });
        }

        private void OnReportClick(object? sender, RoutedEventArgs e)
        {
            // Guards against a click after HideReport has cleared the report.
            if (_lastRejection == null) return;

            // The plain-text body holds the event id, the reason and the raw JSON, then the
            // application version, protocol file and version, and device type. It ends with an
            // empty notes section for the user to fill in.
            var body = "Subject: FENVONEX GoStream Controller - unsupported MIDI mapping event: " +
                       _lastRejection.InterfaceId + Environment.NewLine + Environment.NewLine +
                       "The MIDI Mapping window could not use the following GoStream event:" +
                       Environment.NewLine + Environment.NewLine +
                       "Event id:      " + _lastRejection.InterfaceId + Environment.NewLine +
                       "Reason:        " + _lastRejection.Message + Environment.NewLine +
                       "Raw message:   " + _lastRejection.RawJson + Environment.NewLine + Environment.NewLine +
                       "Application:   FENVONEX GoStream Controller " + AppVersion + Environment.NewLine +
                       "Protocol:      " + GoStreamProtocol.LoadedFileName + " (v" +
                       GoStreamProtocol.LoadedProtocolVersion + ")" + Environment.NewLine +
                       "Device type:   " + MultiSourceViewModel.DeviceType + Environment.NewLine +
                       Environment.NewLine +
                       "Additional notes:" + Environment.NewLine;

            // The dialog receives the contact address and the prefilled body and is opened without
            // being awaited.
            new MidiMappingReportWindow(DeveloperEmail, body) { Topmost = Topmost }.ShowDialog(this);
        }

        private static string DescribeEvent(ResolvedGoStreamEvent ev)
        {
            // Events without context names use the device-capability label instead.
            if (ev.ContextNames.Count == 0)
                return DeviceCapabilities.SourceEventLabel(ev);
            // Names and values are paired by position, so Values must hold at least as many
            // entries as ContextNames, and values are always formatted as integers here. Example:
            // names Source and Layer with values 2 and 1 give the display name followed by (Source
            // 2, Layer 1).
            var values = string.Join(", ", ev.ContextNames.Select((n, i) => n + " " + FormatValue(ev.Values[i], true)));
            return ev.DisplayName + " (" + values + ")";
        }

        /// <summary>Suggested step for step-based (non-range) events, e.g. preset/copy lists.</summary>
        private static double SuggestStep(ResolvedGoStreamEvent ev)
        {
            // Integer values and events without a range step by one.
            if (ev.IsInteger || !ev.SupportsRange) return 1;

            // The range is split into about 100 steps, rounded to two decimals. Example: Min -100
            // and Max 100 give 200 / 100 = 2, while a span of 0.3 gives 0.003, which rounds to 0,
            // so 0.1 is used.
            var span = Math.Abs(ev.Max - ev.Min);
            var suggested = Math.Round(span / 100.0, 2);
            return suggested > 0 ? suggested : 0.1;
        }

        private static string FormatValue(double v, bool isInteger)
        {
            // Integers use Math.Round's default round-to-even rule, so 2.5 shows as 2 and 3.5 as
            // 4; other values keep up to two decimals, so 1.234 shows as 1.23.
            return isInteger
                ? ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture)
                : v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private void SetStepBoxEnabled(bool enabled)
        {
            // The label is dimmed to match the box, because a text label has no disabled look of
            // its own.
            StepBox.IsEnabled = enabled;
            StepLabel.Opacity = enabled ? 1 : 0.4;
        }

        private void SetModeButtonsEnabled(bool enabled)
        {
            Button_ModeFixed.IsEnabled = enabled;
            Button_ModeDecrease.IsEnabled = enabled;
            Button_ModeIncrease.IsEnabled = enabled;
            Button_ModeFader.IsEnabled = enabled;
            Button_ModeKnob.IsEnabled = enabled;
            // Toggle and Follow are switch-only modes, so they stay off even when the range
            // buttons are enabled.
            Button_ModeToggle.IsEnabled = false;
            Button_ModeFollow.IsEnabled = false;

            // Disabling also clears the highlight so no mode appears chosen.
            if (!enabled)
                HighlightModeButton(null);
        }

        /// <summary>Highlights the selected mode button with a green field.</summary>
        private void HighlightModeButton(MidiMappingMode? mode)
        {
            // Classes.Set adds or removes the modeSelected style class, so passing null removes it
            // from every button.
            Button_ModeFixed.Classes.Set("modeSelected", mode == MidiMappingMode.Fixed);
            Button_ModeDecrease.Classes.Set("modeSelected", mode == MidiMappingMode.Decrement);
            Button_ModeIncrease.Classes.Set("modeSelected", mode == MidiMappingMode.Increment);
            Button_ModeFader.Classes.Set("modeSelected", mode == MidiMappingMode.Fader);
            Button_ModeKnob.Classes.Set("modeSelected", mode == MidiMappingMode.Knob);
            Button_ModeToggle.Classes.Set("modeSelected", mode == MidiMappingMode.Toggle);
            Button_ModeFollow.Classes.Set("modeSelected", mode == MidiMappingMode.Follow);
        }

        /// <summary>
        /// Used for scripts, direct commands and events without a range.
        /// </summary>
        private void SetModeButtonsFixedOnly()
        {
            Button_ModeFixed.IsEnabled = true;
            Button_ModeDecrease.IsEnabled = false;
            Button_ModeIncrease.IsEnabled = false;
            Button_ModeFader.IsEnabled = false;
            Button_ModeKnob.IsEnabled = false;
            Button_ModeToggle.IsEnabled = false;
            Button_ModeFollow.IsEnabled = false;
        }

        /// <summary>
        /// For switch events, Fixed, Toggle and Follow are offered and the range modes stay
        /// disabled.
        /// </summary>
        private void SetModeButtonsSwitch()
        {
            Button_ModeFixed.IsEnabled = true;
            Button_ModeDecrease.IsEnabled = false;
            Button_ModeIncrease.IsEnabled = false;
            Button_ModeFader.IsEnabled = false;
            Button_ModeKnob.IsEnabled = false;
            Button_ModeToggle.IsEnabled = true;
            Button_ModeFollow.IsEnabled = true;
        }

        /// <summary>
        /// Each button selects its mode with no message, unlike the automatic selections above,
        /// which pass a status text.
        /// </summary>
        private void OnModeFixedClick(object? sender, RoutedEventArgs e)    => SelectMode(MidiMappingMode.Fixed, null);
        private void OnModeDecreaseClick(object? sender, RoutedEventArgs e) => SelectMode(MidiMappingMode.Decrement, null);
        private void OnModeIncreaseClick(object? sender, RoutedEventArgs e) => SelectMode(MidiMappingMode.Increment, null);
        private void OnModeFaderClick(object? sender, RoutedEventArgs e)    => SelectMode(MidiMappingMode.Fader, null);
        private void OnModeKnobClick(object? sender, RoutedEventArgs e)     => SelectMode(MidiMappingMode.Knob, null);
        private void OnModeToggleClick(object? sender, RoutedEventArgs e)   => SelectMode(MidiMappingMode.Toggle, null);
        private void OnModeFollowClick(object? sender, RoutedEventArgs e)   => SelectMode(MidiMappingMode.Follow, null);
    }
}
