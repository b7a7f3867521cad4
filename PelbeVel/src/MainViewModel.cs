using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia;
using System.Collections.ObjectModel;
using System.Globalization;

namespace PelbeVel
{
    /// <summary>
    /// Implements INotifyPropertyChanged by hand. Most setters compare before raising, so bindings
    /// see only real changes. Several setters also raise the names of read-only properties that are
    /// computed from the value they store.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        public SettingsViewModel Settings { get; } = new SettingsViewModel();
        /// <summary>
        /// Assigned only through SetMainWindow. Every window helper below null-checks it, so calls
        /// made before a window is attached do nothing, or return null or false.
        /// </summary>
        private MainWindow _mainWindow;

        /// <summary>
        /// Given by the constructor to every program or preview button. The auto-run loop executes
        /// them through those buttons, so automatic switching takes the same command path as a user
        /// click.
        /// </summary>
        private readonly ICommand _pgmCommand;
        private readonly ICommand _pvwCommand;
        private MainViewModel.AutoRunMode _currentMode = AutoRunMode.None;

        private bool _isConnected;

        // -----------------------------
        // Auto Cut
        // -----------------------------

        private const int PgmMasterSourceId = 10010;

        /// <summary>
        /// Only one auto run exists at a time. StartAutoCut creates a fresh token source for each
        /// run. StopAutoCut cancels it, disposes it and clears the field.
        /// </summary>
        private bool _autoCutRunning = false;
        private CancellationTokenSource _autoCutCts = null;

        /// <summary>
        /// Chooses between the fixed interval and GenerateRandomInterval for each wait. It is
        /// independent of the Random* run modes, which only shuffle the order of inputs.
        /// </summary>
        private bool _isRandomInterval;

        /// <summary>
        /// Countdown text bound to the UI. "-" means no countdown is running.
        /// </summary>
        private string _intervalLabelText = "-";

        /// <summary>
        /// Each interval keeps a text form for the editor and a parsed seconds value. The text
        /// setters clamp to 1..60 and write both, so the pair stays in step.
        /// </summary>
        private string _fixedIntervalText = "1";
        private double _fixedIntervalSec = 1d;
        private string _randomMinText = "1";
        private double _randomMinSec = 1d;
        private string _randomMaxText = "5";
        private double _randomMaxSec = 5d;

        // ProgramButtons
        public ObservableCollection<ProgramButtonViewModel> ProgramButtons { get; } = new();

        // PreviewButtons
        public ObservableCollection<ProgramButtonViewModel> PreviewButtons { get; } = new();

        // Toggles
        public ObservableCollection<ToggleViewModel> Toggles { get; } = new();

        // Macros
        public ObservableCollection<MacroInfo> Macros { get; } = new();

        public ObservableCollection<BottomBarSettingsItem> BottomBarSettingsItems { get; }
            = BottomBarSettingsItem.CreateDefaults();

        public ObservableCollection<BottomBarItemGroup> BottomBarOtherGroups { get; }
            = new ObservableCollection<BottomBarItemGroup>();

        /// <summary>
        /// Starts at 1, which is BottomBarIcons among the style constants further down.
        /// </summary>
        private int _bottomBarStyleIndex = 1;

        private bool _isMacroLoopEnabled;

        // Faders
        public ObservableCollection<FaderSourceItem> AvailableFaderSources { get; }
            = new ObservableCollection<FaderSourceItem>();

        public ObservableCollection<FaderMappingItem> FaderMappings { get; }
            = new ObservableCollection<FaderMappingItem>();

        /// <summary>
        /// Raised at the end of UpdateAvailableFaderSources. Any exception a handler throws is
        /// swallowed there.
        /// </summary>
        public event Action AvailableFaderSourcesUpdated;

        /// <summary>
        /// Creates mappings for faders 1..9 exactly once; the early return stops a second call from
        /// adding duplicates. Each mapping gets a reference to the shared AvailableFaderSources
        /// collection, so later rebuilds of that collection reach every mapping.
        /// </summary>
        private void InitializeFaderMappings()
        {
            if (FaderMappings.Count > 0) return;

            for (int fader = 1; fader <= 9; fader++)
                FaderMappings.Add(new FaderMappingItem(fader, AvailableFaderSources));
        }

        // Rebuilds the selectable fader sources and restores each fader's previous
        // assignment when its source is still available.
        public void UpdateAvailableFaderSources(IEnumerable<int> sourceIds)
        {
            // The fader-to-source snapshot is taken before the list is cleared, so each fader's
            // assignment can be looked up again afterwards.
            var previous = ExportFaderMappings();

            AvailableFaderSources.Clear();
            // The not-assigned entry always sits first, with id -1.
            AvailableFaderSources.Add(new FaderSourceItem(-1, "-- not assigned --", FaderSourceKind.NotAssigned));

            foreach (var sourceId in sourceIds)
            {
                // The PGM master id is skipped here and re-added at a fixed position after the
                // inputs. It therefore appears exactly once, even when the device lists it among
                // its sources.
                if (sourceId == PgmMasterSourceId) continue;
                string name = MultiSourceViewModel.GetSourceDisplayName(sourceId);
                AvailableFaderSources.Add(new FaderSourceItem(sourceId, name, FaderSourceKind.AudioMixerFader));
            }

            AvailableFaderSources.Add(new FaderSourceItem(PgmMasterSourceId, "PGM", FaderSourceKind.AudioMixerFader));
            // The headphone entry is always last, with its own kind, so mappings can tell it apart
            // from ordinary mixer faders.
            AvailableFaderSources.Add(new FaderSourceItem(HeadphoneFaderId, "Phone PGM", FaderSourceKind.AudioMixerHeadphone));

            // Example: fader 3 was on source 5. If 5 is still reported, fader 3 selects it again.
            // If not, FirstOrDefault yields null and fader 3 is left unselected. Faders missing
            // from the snapshot are cleared.
            foreach (var mapping in FaderMappings)
            {
                if (previous.TryGetValue(mapping.FaderNumber, out var sid))
                    mapping.SelectedSource = AvailableFaderSources.FirstOrDefault(s => s.SourceId == sid);
                else
                    mapping.SelectedSource = null;
            }

            try { AvailableFaderSourcesUpdated?.Invoke(); } catch { }
        }

        /// <summary>
        /// Only faders whose SelectedSourceId has a value are included. The result maps fader
        /// number to source id, the same shape ApplyFaderMappings accepts.
        /// </summary>
        public Dictionary<int, int> ExportFaderMappings()
        {
            var result = new Dictionary<int, int>();
            foreach (var mapping in FaderMappings)
            {
                if (mapping.SelectedSourceId is int sourceId)
                    result[mapping.FaderNumber] = sourceId;
            }
            return result;
        }

        /// <summary>
        /// A null dictionary clears every fader. The not-assigned placeholder is excluded from
        /// matching, so a saved -1 leaves the fader at null instead of selecting the placeholder.
        /// </summary>
        public void ApplyFaderMappings(Dictionary<int, int> faderToSourceId)
        {
            foreach (var mapping in FaderMappings)
            {
                if (faderToSourceId != null && faderToSourceId.TryGetValue(mapping.FaderNumber, out var sid))
                    mapping.SelectedSource = AvailableFaderSources.FirstOrDefault(s => !s.IsNotAssigned && s.SourceId == sid);
                else
                    mapping.SelectedSource = null;
            }
        }

        public event Action<GoStreamMessage> AudioEffectMessageReceived;
        /// <summary>
        /// These Raise methods hand a device message to whichever panels subscribed to the matching
        /// event. With no subscriber they do nothing.
        /// </summary>
        public void RaiseAudioEffectMessage(GoStreamMessage msg)
        {
            AudioEffectMessageReceived?.Invoke(msg);
        }

        public event Action<GoStreamMessage> DskMessageReceived;
        public void RaiseDskMessage(GoStreamMessage msg)
        {
            DskMessageReceived?.Invoke(msg);
        }

        public event Action<GoStreamMessage> KeyMessageReceived;
        public void RaiseKeyMessage(GoStreamMessage msg)
        {
            KeyMessageReceived?.Invoke(msg);
        }

        public event Action<GoStreamMessage> DeviceMessageReceived;
        public void RaiseDeviceMessage(GoStreamMessage msg)
        {
            DeviceMessageReceived?.Invoke(msg);
        }

        public event Func<string, Task> OnSendJsonRequested;
        /// <summary>
        /// All outgoing JSON goes through OnSendJsonRequested. With no handler attached this
        /// returns a completed task, so callers that discard the task never hold a null. With
        /// several handlers, only the last handler's task is returned.
        /// </summary>
        public Task SendJsonAsyncFromVm(string json)
        {
            return OnSendJsonRequested?.Invoke(json) ?? Task.CompletedTask;
        }

        // Short names
        public ObservableCollection<string> RovidNevekListaja { get; } = new();
        public int ExpectedShortNameCount { get; set; } = 0;
        public int ReceivedShortNameCount { get; set; } = 0;
        public bool InputsBuilt { get; set; } = false;

        private string _statusText = "";


        public string StatusText
        {
            get => _statusText;
            set
            {
                if (_statusText != value)
                {
                    _statusText = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _currentVersion = "";
        private string _latestVersion = "";

        public string CurrentVersion
        {
            get => _currentVersion;
            set { if (_currentVersion != value) { _currentVersion = value; OnPropertyChanged(); } }
        }

        public string LatestVersion
        {
            get => _latestVersion;
            set { if (_latestVersion != value) { _latestVersion = value; OnPropertyChanged(); } }
        }

        private string _deviceId = "";
        /// <summary>
        /// Changing the device rebuilds the program and preview buttons and the toggles at once
        /// from the current DeviceButtonOrder, before any new order has been built for that device.
        /// </summary>
        public string DeviceId
        {
            get => _deviceId;
            set {
                if (_deviceId != value)
                {
                    _deviceId = value;
                    OnPropertyChanged();
                    RebuildProgramButtons();
                    RebuildToggles(); // Fixes PVW input change
                }
            }
        }

        // ------------------------------------------------------------
        // Per-device button order persistence
        // ------------------------------------------------------------

        public ObservableCollection<InputDef> DeviceButtonOrder { get; } = new();

        /// <summary>
        /// Nesting depth of BeginButtonOrderUpdate scopes. While it is above zero, collection
        /// changes only set _buttonOrderChangePending. The rebuild runs once, when the outermost
        /// scope is disposed.
        /// </summary>
        private int _buttonOrderUpdateDepth;
        private bool _buttonOrderChangePending;

        // Last loaded DeviceInfo.Id. Used by TryBuildInputDefs to skip rebuild
        // when the same device is re-loaded (e.g. OSC reconnect) so user drag
        // changes survive.
        public string LastDeviceId { get; set; } = "";

        // Per-device saved button order. If null, the device's
        // default input order is used. Consumed by TryBuildInputDefs.
        public ButtonOrderSettings SavedButtonOrder { get; set; }

        // Snapshot of current DeviceButtonOrder for persisting. Returns null
        // when nothing is loaded yet. DeviceType comes from MultiSourceViewModel.DeviceType.
        public ButtonOrderSettings BuildButtonOrderSettings()
        {
            // Returns null until a device id, a raw input list and at least one button all exist.
            // Ids no longer in RawInputList are filtered out so they are never persisted; if that
            // leaves nothing, the result is null again.
            if (string.IsNullOrEmpty(DeviceId) || RawInputList == null || DeviceButtonOrder.Count == 0)
                return null;
            var order = DeviceButtonOrder
                .Select(d => d.Value)
                .Where(id => Array.IndexOf(RawInputList, id) >= 0)
                .ToList();
            if (order.Count == 0) return null;
            return new ButtonOrderSettings
            {
                DeviceId = DeviceId,
                DeviceType = MultiSourceViewModel.DeviceType,
                Order = order
            };
        }

        // Apply saved per-device order: known input IDs come first in saved order,
        // unknown/new ones keep their default position at the end.
        private List<InputDef> ApplySavedButtonOrder(List<InputDef> defs)
        {
            // No saved order, a different device id or a different device type each return defs
            // unchanged.
            var saved = SavedButtonOrder;
            if (saved?.Order == null || saved.Order.Count == 0) return defs;
            if (saved.DeviceId != DeviceId) return defs;

            // Only trust the saved order if its device type matches ours.
            if (saved.DeviceType != MultiSourceViewModel.DeviceType) return defs;

            // ToDictionary needs every input value to be unique; a repeated id in defs would throw
            // here.
            var byId = defs.ToDictionary(d => d.Value);
            var result = new List<InputDef>(defs.Count);

            // Remove both fetches and consumes the def, so a saved id listed twice is added only
            // once and an id the device no longer has is skipped. Example: defs 1,2,3,4 and saved
            // 3,1,9 give 3,1, then the leftovers 2,4, so 3,1,2,4.
            foreach (var id in saved.Order)
                if (byId.Remove(id, out var def)) result.Add(def);

            // Anything the saved order didn't mention goes at the end, in original
            // relative order (defs list iteration preserves this).
            result.AddRange(defs.Where(d => byId.ContainsKey(d.Value)));

            return result;
        }

        // Input IDs reported by the device, in its default order. Used by
        // TryBuildInputDefs, and by BuildButtonOrderSettings to filter saved
        // DeviceButtonOrder to only currently-present inputs.
        public int[] RawInputList { get; set; }

        // Clears the remembered default order so the next TryBuildInputDefs
        // records it again.
        public void ResetDefaultInputOrder() => _defaultInputOrder.Clear();

        // Builds DeviceButtonOrder from RawInputList and the short names,
        // applying a saved per-device order when one is pending.
        public void TryBuildInputDefs()
        {
            // 0) Same device re-loaded — keep user drag changes.
            if (!string.IsNullOrEmpty(LastDeviceId)
                && LastDeviceId == DeviceId
                && DeviceButtonOrder.Count > 0)
                return;

            // Both guards return without touching DeviceButtonOrder, so the previous buttons stay
            // in place.
            if (RawInputList == null || DeviceButtonOrder == null) return;

            // 1) Build defs in the order reported by the device (RawInputList).
            var defs = new List<InputDef>(RawInputList.Length);
            for (int i = 0; i < RawInputList.Length; i++)
            {
                // Short names are matched by position, not by input id: input i takes
                // RovidNevekListaja[i]. A missing or blank entry falls back to IN plus the
                // one-based position, so the third input becomes "IN3".
                string label = (i < RovidNevekListaja.Count && !string.IsNullOrWhiteSpace(RovidNevekListaja[i]))
                    ? RovidNevekListaja[i]
                    : $"IN{i + 1}";

                defs.Add(new InputDef(RawInputList[i], label));
            }

            // 2) Remember the factory order once per device — never overwritten,
            // so Reset always returns to the device-specific default.
            if (_defaultInputOrder.Count == 0)
                _defaultInputOrder = defs.Select(d => d.Value).ToList();

            // 3) Apply user's saved per-device order if there's one. One-shot:
            // once applied (or if the device doesn't match), SavedButtonOrder
            // is consumed and the freshly-built defs in factory order become the
            // new baseline until the user reorders.
            if (SavedButtonOrder != null)
            {
                defs = ApplySavedButtonOrder(defs);
                SavedButtonOrder = null;
            }

            // VM legyen a forrásigazság
            using (BeginButtonOrderUpdate())
            {
                // Clear and the Adds raise many CollectionChanged events, but inside the scope
                // they cause a single ApplyButtonOrderChanged when the scope ends.
                DeviceButtonOrder.Clear();
                foreach (var d in defs) DeviceButtonOrder.Add(d);
            }
        }

        /// <summary>
        /// Fills the placeholders IN1..INn so every position exists before real short names arrive.
        /// With 0 the list ends up empty, and TryBuildInputDefs then falls back to IN labels for
        /// all inputs.
        /// </summary>
        public void PrepareRovidNevek(int inputCount)
        {
            RovidNevekListaja.Clear();
            for (int i = 0; i < inputCount; i++)
                RovidNevekListaja.Add($"IN{i + 1}");
        }

        /// <summary>
        /// Raised by RunMacroCommand with the Index of the MacroInfo passed as the command
        /// parameter. Any other parameter type is ignored.
        /// </summary>
        public event Action<int> OnRunMacroRequested;

        // -----------------------------
        // Macro futásjelzés
        // -----------------------------
        private int _runningMacroIndex = -1;

        /// <summary>
        /// -1 means no macro is running. Every change is pushed into each MacroInfo's RunningIndex,
        /// and IsMacroRunning is re-raised because it is derived from this value.
        /// </summary>
        public int RunningMacroIndex
        {
            get => _runningMacroIndex;
            set
            {
                if (_runningMacroIndex != value)
                {
                    _runningMacroIndex = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsMacroRunning));

                    // Jelezzük minden digit gombnak
                    foreach (var m in Macros)
                    {
                        m.RunningIndex = _runningMacroIndex;
                    }
                }
            }
        }

        public bool IsMacroRunning => RunningMacroIndex != -1;

        // -----------------------------
        // Macro record states
        // -----------------------------
        private int _recordingMacroIndex = -1;

        /// <summary>
        /// -1 means not recording; any value of 0 or more is a zero-based slot.
        /// </summary>
        public int RecordingMacroIndex
        {
            get => _recordingMacroIndex;
            set
            {
                if (_recordingMacroIndex != value)
                {
                    _recordingMacroIndex = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsMacroRecording));
                    OnPropertyChanged(nameof(MacroRecordingText));
                }
            }
        }

        public bool IsMacroRecording => RecordingMacroIndex >= 0;

        public string MacroRecordingText
        {
            get
            {
                if (!IsMacroRecording)
                    return "";

                // Shown one-based: a RecordingMacroIndex of 2 displays "● REC #3".
                return $"● REC #{RecordingMacroIndex + 1}";
            }
        }

        public event Action OnStopMacroRequested;

        public bool IsMacroLoopEnabled
        {
            get => _isMacroLoopEnabled;
            set
            {
                if (_isMacroLoopEnabled != value)
                {
                    _isMacroLoopEnabled = value;
                    OnPropertyChanged();
                }
            }
        }

        // Called from MacroDatabaseManager when a digit's commands are reloaded.
        // Re-pushes the current RunningMacroIndex so a digit whose commands
        // appear after Macro_Active was received still lights the run icon.
        public void ApplyRunningMacroToAll()
        {
            foreach (var m in Macros)
                m.RunningIndex = _runningMacroIndex;
        }

        // -----------------------------
        // Macro sizing
        // -----------------------------
        private double _macroScale = 1d;

        public double MacroScale
        {
            get => _macroScale;
            set
            {
                // Changes of 0.001 or less are ignored. A real change re-raises every size derived
                // from the scale, so the bound layout updates in one go.
                if (Math.Abs(_macroScale - value) > 0.001)
                {
                    _macroScale = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(MacroButtonWidth));
                    OnPropertyChanged(nameof(MacroButtonHeight));
                    OnPropertyChanged(nameof(MacroButtonFontSize));
                    OnPropertyChanged(nameof(MacroLabelFontSize));
                    OnPropertyChanged(nameof(MacroItemWidth));
                    OnPropertyChanged(nameof(MacroItemMargin));
                    OnPropertyChanged(nameof(MacroLabelMargin));
                }
            }
        }

        /// <summary>
        /// Margins scale at half rate. At MacroScale 2 the item margin is 6 × 2 × 0.5 = 6, while
        /// the button width doubles to 160.
        /// </summary>
        private double MacroSpacingScale => 0.5;

        public double MacroButtonWidth => 80d * MacroScale;
        public double MacroButtonHeight => 40d * MacroScale;
        public double MacroButtonFontSize => 14d * MacroScale;
        public double MacroLabelFontSize => 11d * MacroScale;
        public double MacroItemWidth => 90d * MacroScale;

        public Thickness MacroItemMargin => new Thickness(6d * MacroScale * MacroSpacingScale);
        public Thickness MacroLabelMargin => new Thickness(0d, 6d * MacroScale * MacroSpacingScale, 0d, 0d);

        //----------------------------
        // Auto Cut / Mix
        // ----------------------------
        public ICommand AutoCutCommand { get; }
        public ICommand AutoCutRandomCommand { get; }
        public ICommand AutoMixCommand { get; }
        public ICommand AutoMixRandomCommand { get; }
        public ICommand AutoCutStopCommand { get; }

        public ICommand RunMacroCommand { get; }
        public ICommand StopMacroCommand { get; }
        public ICommand ToggleMacroLoopCommand { get; }
        public event Action OnToggleMacroLoopRequested;

        /// <summary>
        /// None whenever the loop is idle. The Mix variants click preview buttons and the Cut
        /// variants click program buttons. The Random variants reshuffle the toggle order on every
        /// pass.
        /// </summary>
        public enum AutoRunMode
        {
            None,
            AutoCut,
            RandomCut,
            AutoMix,
            RandomMix,
            /// <summary>The names the preview command compares against: the two mix modes.</summary>
            Mix = AutoMix,
            MixRandom = RandomMix
        }

        /// <summary>
        /// The only writer of _currentMode. It re-raises the four Is*Active flags that compare
        /// against it.
        /// </summary>
        public AutoRunMode CurrentMode
        {
            get => _currentMode;
            set
            {
                if (_currentMode != value)
                {
                    _currentMode = value;
                    OnPropertyChanged();

                    OnPropertyChanged(nameof(IsAutoCutActive));
                    OnPropertyChanged(nameof(IsRandomCutActive));
                    OnPropertyChanged(nameof(IsAutoMixActive));
                    OnPropertyChanged(nameof(IsRandomMixActive));
                }
            }
        }

        public bool IsAutoCutActive => CurrentMode == AutoRunMode.AutoCut;
        public bool IsRandomCutActive => CurrentMode == AutoRunMode.RandomCut;
        public bool IsAutoMixActive => CurrentMode == AutoRunMode.AutoMix;
        public bool IsRandomMixActive => CurrentMode == AutoRunMode.RandomMix;

        /// <summary>
        /// Raises on every assignment, even with the same text, because the countdown writes it
        /// once per second.
        /// </summary>
        public string IntervalLabelText
        {
            get => _intervalLabelText;
            set { _intervalLabelText = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Connecting or disconnecting enables or disables every toggle in the current Toggles
        /// collection.
        /// </summary>
        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    OnPropertyChanged();
                    UpdateToggleEnabledState();
                }
            }
        }

        private void UpdateToggleEnabledState()
        {
            foreach (var t in Toggles)
                t.IsEnabled = IsConnected;
        }

        public bool AutoCutRunning
        {
            get => _autoCutRunning;
            set { _autoCutRunning = value; OnPropertyChanged(); }
        }

        // Interval inputs (seconds, 1..60)
        public string FixedIntervalText
        {
            get => _fixedIntervalText;
            set
            {
                // Blank input resets the interval to 1 second instead of being rejected.
                if (string.IsNullOrWhiteSpace(value))
                {
                    _fixedIntervalText = "1";
                    FixedIntervalSec = 1d;
                    OnPropertyChanged();
                    return;
                }

                // Unparsable text is dropped: the stored text and seconds keep their previous
                // values and nothing is raised.
                if (!double.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out var seconds))
                    return;

                // Example: "90" clamps to 60 and the stored text becomes "60"; "0.5" becomes 1.
                // The text is formatted back in the current culture, the same culture it was
                // parsed with.
                seconds = Math.Clamp(seconds, 1d, 60d);
                var text = seconds.ToString(CultureInfo.CurrentCulture);
                if (_fixedIntervalText != text)
                {
                    _fixedIntervalText = text;
                    FixedIntervalSec = seconds;
                    OnPropertyChanged();
                }
            }
        }

        public double FixedIntervalSec
        {
            get => _fixedIntervalSec;
            private set
            {
                if (_fixedIntervalSec != value)
                {
                    _fixedIntervalSec = value;
                    OnPropertyChanged();
                }
            }
        }

        public string RandomMinText
        {
            get => _randomMinText;
            set
            {
                // Unlike FixedIntervalText, blank input here is ignored rather than reset.
                if (string.IsNullOrWhiteSpace(value)) return;
                if (!double.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out var seconds))
                    return;

                seconds = Math.Clamp(seconds, 1d, 60d);

                // Push the maximum up when the new minimum exceeds it.
                if (double.TryParse(_randomMaxText, NumberStyles.Number, CultureInfo.CurrentCulture, out var max) && seconds > max)
                {
                    _randomMaxText = seconds.ToString(CultureInfo.CurrentCulture);
                    RandomMaxSec = seconds;
                    OnPropertyChanged(nameof(RandomMaxText));
                }

                _randomMinText = seconds.ToString(CultureInfo.CurrentCulture);
                RandomMinSec = seconds;
                OnPropertyChanged();
            }
        }

        public double RandomMinSec
        {
            get => _randomMinSec;
            private set
            {
                if (_randomMinSec != value)
                {
                    _randomMinSec = value;
                    OnPropertyChanged();
                }
            }
        }

        public string RandomMaxText
        {
            get => _randomMaxText;
            set
            {
                if (string.IsNullOrWhiteSpace(value)) return;
                if (!double.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out var seconds))
                    return;

                seconds = Math.Clamp(seconds, 1d, 60d);

                // Pull the minimum down when the new maximum is below it.
                if (double.TryParse(_randomMinText, NumberStyles.Number, CultureInfo.CurrentCulture, out var min) && seconds < min)
                {
                    _randomMinText = seconds.ToString(CultureInfo.CurrentCulture);
                    RandomMinSec = seconds;
                    OnPropertyChanged(nameof(RandomMinText));
                }

                _randomMaxText = seconds.ToString(CultureInfo.CurrentCulture);
                RandomMaxSec = seconds;
                OnPropertyChanged();
            }
        }

        public double RandomMaxSec
        {
            get => _randomMaxSec;
            private set
            {
                if (_randomMaxSec != value)
                {
                    _randomMaxSec = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsRandomInterval
        {
            get => _isRandomInterval;
            set
            {
                if (_isRandomInterval != value)
                {
                    _isRandomInterval = value;
                    OnPropertyChanged();
                }
            }
        }

        public MainViewModel(ICommand pgmCommand, ICommand pvwCommand)
        {
            _pgmCommand = pgmCommand;
            _pvwCommand = pvwCommand;
            InitializeFaderMappings();
            // Each auto command clears PGMwithTransition first, because setting that flag true is
            // what stops a run. StartAutoCut itself acts as a toggle: invoking any auto command
            // while a run is active stops it instead of switching mode.
            AutoCutCommand = new RelayCommand(async _ => { PGMwithTransition = false; await StartAutoCut(AutoRunMode.AutoCut); });
            AutoCutRandomCommand = new RelayCommand(async _ => { PGMwithTransition = false; await StartAutoCut(AutoRunMode.RandomCut); });
            AutoMixCommand = new RelayCommand(async _ => { PGMwithTransition = false; await StartAutoCut(AutoRunMode.AutoMix); });
            AutoMixRandomCommand = new RelayCommand(async _ => { PGMwithTransition = false; await StartAutoCut(AutoRunMode.RandomMix); });
            AutoCutStopCommand = new RelayCommand(_ => { StopAutoCut(); });

            RunMacroCommand = new RelayCommand(p =>
            {
                if (p is MacroInfo m)
                    OnRunMacroRequested?.Invoke(m.Index);
            });
            StopMacroCommand = new RelayCommand(_ => OnStopMacroRequested?.Invoke());

            ToggleMacroLoopCommand = new RelayCommand(_ => { OnToggleMacroLoopRequested?.Invoke(); });

            // Record and ISO share one event. The argument, 0 or 1, tells the handler which button
            // was pressed.
            ToggleRecordCommand = new RelayCommand(_ => OnRecordCommandRequested?.Invoke(0));
            ToggleIsoCommand = new RelayCommand(_ => OnRecordCommandRequested?.Invoke(1));

            // The stream index arrives as a string, "0" to "2". Non-string or non-numeric
            // parameters are ignored, and an index outside 0..2 is still forwarded with current
            // false. The flag's present value is reported, so a call from a StreamNEnabled setter
            // passes the value just set.
            ToggleStreamCommand = new RelayCommand(p =>
            {
                if (p is not string indexStr) return;
                if (!int.TryParse(indexStr, out var index))
                    return;

                bool current = index switch
                {
                    0 => Stream0Enabled,
                    1 => Stream1Enabled,
                    2 => Stream2Enabled,
                    _ => false
                };

                OnToggleStreamRequested?.Invoke(index, current);
            });

            // Shows four disabled placeholder inputs until the device reports its real list. They
            // come straight from BuildDefaultButtons and are not part of DeviceButtonOrder.
            BuildDefaultButtons();

            // From here on every change to DeviceButtonOrder, including user drag reorders, goes
            // through OnDeviceButtonOrderChanged.
            DeviceButtonOrder.CollectionChanged += (_, __) => OnDeviceButtonOrderChanged(); 
        }

        /// <summary>
        /// Use with using. Scopes nest, and only the outermost Dispose applies a pending change.
        /// </summary>
        public IDisposable BeginButtonOrderUpdate() => new ButtonOrderUpdateScope(this);

        private void OnDeviceButtonOrderChanged()
        {
            if (_buttonOrderUpdateDepth > 0)
            {
                _buttonOrderChangePending = true;
                return;
            }
            ApplyButtonOrderChanged();
        }

        public event Action ButtonOrderApplied;

        private void ApplyButtonOrderChanged()
        {
            // Buttons and toggles are rebuilt before the web broadcast and before
            // ButtonOrderApplied, so listeners read the new collections. The auto run is stopped
            // because its loop indexes Toggles by position, and those positions now refer to
            // different inputs.
            RebuildProgramButtons();
            RebuildToggles();
            StopAutoCut();
            WebApiHost.BroadcastInputs(DeviceButtonOrder);
            try { ButtonOrderApplied?.Invoke(); } catch { }
        }

        /// <summary>
        /// Renames one input without a full rebuild. Replacing the entry inside the scope would
        /// normally mark a pending change, so the earlier pending flag is put back before the scope
        /// ends. Only the Text of the existing program and preview buttons is updated. Returns
        /// false when the id is absent or the label is unchanged.
        /// </summary>
        public bool UpdateInputLabel(int inputId, string label)
        {
            int idx = -1;
            for (int i = 0; i < DeviceButtonOrder.Count; i++)
                if (DeviceButtonOrder[i].Value == inputId) { idx = i; break; }
            if (idx < 0) return false;

            var existing = DeviceButtonOrder[idx];
            if (existing.Label == label) return false;

            bool wasPending = _buttonOrderChangePending;
            using (BeginButtonOrderUpdate())
            {
                DeviceButtonOrder[idx] = new InputDef(existing.Value, label);

                foreach (var pb in ProgramButtons)
                    if (pb.Value == inputId) pb.Text = label;

                foreach (var pb in PreviewButtons)
                    if (pb.Value == inputId) pb.Text = label;

                _buttonOrderChangePending = wasPending;
            }

            // Broadcasts directly only outside any other update scope. An enclosing scope's own
            // apply broadcasts when it ends.
            if (_buttonOrderUpdateDepth == 0)
                WebApiHost.BroadcastInputs(DeviceButtonOrder);

            return true;
        }

        /// <summary>
        /// Value is the input id reported by the device. As a record struct it compares by Value
        /// and Label together.
        /// </summary>
        public readonly record struct InputDef(int Value, string Label);

        /// <summary>
        /// Builds four disabled IN1..IN4 placeholders directly into the button and toggle
        /// collections, bypassing DeviceButtonOrder. The next rebuild from DeviceButtonOrder
        /// replaces them.
        /// </summary>
        public void BuildDefaultButtons()
        {
            ProgramButtons.Clear();
            PreviewButtons.Clear();
            Toggles.Clear();

            // IN1..IN4 (value=1..4) – cmdobject: PGM adja meg
            var list = new List<(int value, string label)>
            {
                (1, "IN1"),
                (2, "IN2"),
                (3, "IN3"),
                (4, "IN4")
            };

            foreach (var (value, label) in list)
            {
                var pgmBtn = new ProgramButtonViewModel(label, value, _pgmCommand)
                {
                    IsActive = false,
                    IsPreview = false,
                    IsEnabled = false
                };

                var pvwBtn = new ProgramButtonViewModel(label, value, _pvwCommand)
                {
                    IsActive = false,
                    IsPreview = false,
                    IsEnabled = false
                };

                ProgramButtons.Add(pgmBtn);
                PreviewButtons.Add(pvwBtn);

                Toggles.Add(new ToggleViewModel(value)
                {
                    IsChecked = false,
                    IsEnabled = false
                });
            }
            try { ButtonOrderApplied?.Invoke(); } catch { }
        }

    

        // =========================================================================
        // Stream indicators: üres = -, custom stream name (not preset) = stream1
        // =========================================================================
        public ObservableCollection<string> StreamNames { get; } = new() { "-", "-", "-" };
        public ObservableCollection<bool> IsCustomStream { get; } = new() { false, false, false };

        public ObservableCollection<bool> StreamEnabled { get; } = new() { false, false, false };

        public ObservableCollection<int?> LiveStreamStatus { get; } = new() { null, null, null };

        public ObservableCollection<string> StreamServers { get; } = new() { "", "", "" };

        public ObservableCollection<string> StreamKeys { get; } = new() { "", "", "" };

        /// <summary>
        /// Turns a stream server URL into a display name: the second-to-last host label,
        /// capitalised, so a host a.b.c gives "B". Blank, unparsable or single-label hosts give
        /// "-", and so does any exception inside the try.
        /// </summary>
        public static string ExtractStreamName(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return "-";

            try
            {
                var uri = new Uri(url);
                var host = uri.Host;
                var parts = host.Split('.');

                if (parts.Length < 2)
                    return "-";

                var name = parts[^2];
                return char.ToUpper(name[0]) + name[1..];
            }
            catch
            {
                return "-";
            }
        }

        // =========================================================================
        // Active/Preview for button styling
        // =========================================================================

        private List<int> _defaultInputOrder = new();

        // Replaces ProgramButtons and PreviewButtons based on DeviceButtonOrder
        // Also preserves active PGM/PVW states where possible
        private void RebuildProgramButtons()
        {
            // read the reset source from DeviceButtonOrder
            ProgramButtons.Clear();
            PreviewButtons.Clear();

            foreach (var btn in DeviceButtonOrder)
            {
                ProgramButtons.Add(new ProgramButtonViewModel(btn.Label, btn.Value, _pgmCommand));
                PreviewButtons.Add(new ProgramButtonViewModel(btn.Label, btn.Value, _pvwCommand));
            }

            // we restore the active button states
            UpdatePgmStates();
            UpdatePvwStates();

            // we broadcast again if anyone is listening (e.g., Web API service)
            OnActivePgmChanged?.Invoke(_activePgm);
            OnActivePvwChanged?.Invoke(_activePvw);
        }

        /// <summary>
        /// Toggles are recreated rather than reordered, so state held by the old instances, such as
        /// which inputs were checked, is not carried over.
        /// </summary>
        private void RebuildToggles()
        {
            Toggles.Clear();
            foreach (var btn in DeviceButtonOrder)
            {
                Toggles.Add(new ToggleViewModel(btn.Value));
            }
        }

        public bool TransitionRunning { get; set; }

        public bool? BackgroundSelected { get; set; }  // false=BG1, true=BG2, null
        public event Action<int?> OnActivePgmChanged;
        private int? _activePgm;
        /// <summary>
        /// IsMeterLit on every audio channel compares the channel id with this value, so all
        /// channels are re-notified whenever it changes.
        /// </summary>
        public int? ActivePgm
        {
            get => _activePgm;
            set
            {
                if (_activePgm != value)
                {
                    _activePgm = value;
                    UpdatePgmStates();                 // built-in mapping
                    RefreshAudioMeterLitStates();      // AFV pass follows PGM selection
                    OnActivePgmChanged?.Invoke(value); // extra broadcast
                }
            }
        }

        /// <summary>
        /// Null matches no button, so clearing ActivePgm removes the highlight from every program
        /// button.
        /// </summary>
        private void UpdatePgmStates()
        {
            foreach (var b in ProgramButtons)
                b.IsActive = (b.Value == _activePgm);
        }

        public event Action<int?> OnActivePvwChanged;
        private int? _activePvw;
        public int? ActivePvw
        {
            get => _activePvw;
            set
            {
                if (_activePvw != value)
                {
                    _activePvw = value;
                    UpdatePvwStates();                 // built-in mapping
                    OnActivePvwChanged?.Invoke(value); // extra broadcast
                }
            }
        }

        private void UpdatePvwStates()
        {
            foreach (var b in PreviewButtons)
                b.IsPreview = (b.Value == _activePvw);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        // ---------------------------
        // AutoCut Metódusok
        // ---------------------------
        private async Task StartAutoCut(AutoRunMode mode)
        {
            // Clamps and re-syncs the interval fields before the toggle check, so even a stop
            // request leaves them normalized.
            NormalizeIntervalValues();
            if (AutoCutRunning)
            {
                StopAutoCut();
                return;
            }

            AutoCutRunning = true;
            CurrentMode = mode;
            _autoCutCts = new CancellationTokenSource();
            var runCts = _autoCutCts;
            var token = _autoCutCts.Token;

            try
            {
                bool isRandom = mode == AutoRunMode.RandomCut || mode == AutoRunMode.RandomMix;
                var rnd = isRandom ? new Random() : null;

                while (!token.IsCancellationRequested)
                {
                    // State előtt leállítás
                    if (!Toggles.Any(t => t.IsChecked))
                    {
                        IntervalLabelText = "-";
                        await Task.Delay(200, token);
                        continue;
                    }

                    // A fresh order is built on every pass. In random mode, OrderBy with random
                    // keys gives a new permutation each time, so four toggles might run 2,0,3,1
                    // and then 1,3,0,2.
                    IEnumerable<int> order = Enumerable.Range(0, Toggles.Count);
                    if (isRandom)
                        order = order.OrderBy(_ => rnd.Next());

                    foreach (int idx in order)
                    {
                        if (token.IsCancellationRequested) break;

                        var t = Toggles[idx];
                        if (!t.IsChecked) continue;

                        // The click helpers look the button up by t.Index as an input value, not
                        // by position, so the matching button is found even if the program and
                        // preview lists are in another order.
                        if (mode == AutoRunMode.AutoMix || mode == AutoRunMode.RandomMix)
                            await PerformAutoPreviewClickByValue(t.Index);
                        else
                            await PerformAutoCutClickByValue(t.Index);

                        // In fixed mode, values under 1 fall back to 1 second. Random timing draws
                        // half-second steps between RandomMinSec and RandomMaxSec.
                        var interval = IsRandomInterval ? GenerateRandomInterval() : FixedIntervalSec >= 1 ? FixedIntervalSec : 1 ;
                        await CountdownDelay(interval, token);
                    }

                }
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
                // Any exception other than cancellation ends the run the same way as a stop
                // request.
                StopAutoCut();
            }
            finally
            {
                // Runs on every exit path. The flag, the label and the mode are reset only while
                // this run is still the current one; after StopAutoCut they are already reset,
                // and a newer run keeps its own state.
                if (ReferenceEquals(_autoCutCts, runCts))
                {
                    AutoCutRunning = false;
                    IntervalLabelText = "-";
                    CurrentMode = AutoRunMode.None;
                }
            }
        }

        /// <summary>
        /// Clamps all three values to 1..60 and raises the maximum to the minimum if needed. The
        /// values are then written back through the text setters so the editors show them. The
        /// minimum is written first; because the maximum is already at least the minimum, the
        /// cross-adjustment in RandomMinText has nothing to push.
        /// </summary>
        public void NormalizeIntervalValues()
        {
            if (FixedIntervalSec < 1d)
                FixedIntervalSec = 1d;
            else if (FixedIntervalSec > 60d)
                FixedIntervalSec = 60d;
            FixedIntervalText = FixedIntervalSec.ToString(CultureInfo.CurrentCulture);

            if (RandomMinSec < 1d)
                RandomMinSec = 1d;
            else if (RandomMinSec > 60d)
                RandomMinSec = 60d;

            if (RandomMaxSec < 1d)
                RandomMaxSec = 1d;
            else if (RandomMaxSec > 60d)
                RandomMaxSec = 60d;

            if (RandomMaxSec < RandomMinSec)
                RandomMaxSec = RandomMinSec;

            RandomMinText = RandomMinSec.ToString(CultureInfo.CurrentCulture);
            RandomMaxText = RandomMaxSec.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Does nothing when no run is active. Cancelling wakes the loop's pending Task.Delay with
        /// OperationCanceledException. The flags are reset here as well as in the loop's finally,
        /// so the UI shows the stopped state at once.
        /// </summary>
        public void StopAutoCut()
        {
            if (!AutoCutRunning) return;
            try
            {
                _autoCutCts?.Cancel();
                _autoCutCts?.Dispose();
                _autoCutCts = null;
            } 
            catch { } 
            finally
            {
                AutoCutRunning = false;
                IntervalLabelText = "-";
                CurrentMode = AutoRunMode.None;
            }
        }

        // ---------------------------
        // Click By Index
        // --------------------------
        private async Task PerformAutoCutClickByValue(int value)
        {
            var btn = ProgramButtons.FirstOrDefault(b => b.Value == value);
            if (btn == null) return;

            btn.Command.Execute(btn);
            await Task.Delay(50);
        }

        /// <summary>
        /// Same as the program version, but on the preview buttons, so the mix modes only stage the
        /// input in preview.
        /// </summary>
        private async Task PerformAutoPreviewClickByValue(int value)
        {
            var btn = PreviewButtons.FirstOrDefault(b => b.Value == value);
            if (btn == null) return;

            btn.Command.Execute(btn);
            await Task.Delay(50);
        }

        // ---------------------------
        // Countdown 1 másodperces lépésekben
        // ---------------------------
        private async Task CountdownDelay(double seconds, CancellationToken token)
        {
            int remaining = (int)Math.Round(seconds);
            while (remaining > 0 && !token.IsCancellationRequested)
            {
                IntervalLabelText = remaining.ToString();
                await Task.Delay(1000, token);
                remaining--;
            }
        }

        // ---------------------------
        // Random interval in half-second steps
        // ---------------------------        
        private double GenerateRandomInterval()
        {
            double minSec = RandomMinSec;
            double maxSec = RandomMaxSec;

            minSec = Math.Clamp(minSec, 1d, 60d);
            maxSec = Math.Clamp(maxSec, 1d, 60d);

            if (maxSec < minSec)
            {
                var tmp = maxSec;
                maxSec = minSec;
                minSec = tmp;
            }

            int minHalf = (int)Math.Ceiling(minSec * 2d);
            int maxHalf = (int)Math.Floor(maxSec * 2d);

            if (minHalf > maxHalf)
                return minSec;

            var rnd = new Random();
            return rnd.Next(minHalf, maxHalf + 1) / 2d;
        }

        /// <summary>
        /// Clearing both ids through their setters already removes the highlights and raises the
        /// change events. The loop then also clears both flags on every program button.
        /// </summary>
        public void ResetPgmPvwStates()
        {
            ActivePgm = null;
            ActivePvw = null;

            foreach (var btn in ProgramButtons)
            {
                btn.IsActive = false;
                btn.IsPreview = false;
            }
        }

        public void StopAutoCutFromOutside()
        {
            StopAutoCut();
        }

        /// <summary>
        /// Turning this on stops any auto run. The auto commands set it false before they start.
        /// </summary>
        public bool PGMwithTransition
        {
            get { return _pgmWithTransition; }
            set
            {
                if (_pgmWithTransition != value)
                {
                    _pgmWithTransition = value;
                    OnPropertyChanged(nameof(PGMwithTransition));

                    if (_pgmWithTransition)
                        StopAutoCut();
                }
            }
        }
        private bool _pgmWithTransition;

        /// <summary>
        /// Out-of-range values are clamped to the three styles 0..2 instead of being rejected, so 5
        /// becomes BottomBarMenus.
        /// </summary>
        public int BottomBarStyleIndex
        {
            get => _bottomBarStyleIndex;
            set
            {
                var clamped = Math.Clamp(value, 0, 2);
                if (_bottomBarStyleIndex != clamped)
                {
                    _bottomBarStyleIndex = clamped;
                    OnPropertyChanged();
                }
            }
        }

        // Window owner (nullable; assigned by MainWindow)
        public void SetMainWindow(MainWindow window)
        {
            _mainWindow = window;
        }

        // Convenience: open the inner SettingsWindow with a specific tab selected.
        // Used by panel-click / device-name-click shortcuts so we don't pay the
        // dialog-rebuild cost when the user already knows where they want to be.
        public void OpenSettingsTab(string tab)
        {
            _mainWindow?.OpenSettingsTab(tab);
        }

        // Forward a panel-level key press to MainWindow's switching router.
        // MainViewModel has no direct access to the private helpers there.
        public bool HandleSwitchingHotkey(global::Avalonia.Input.Key key, global::Avalonia.Input.KeyModifiers modifiers)
        {
            return _mainWindow?.HandleSwitchingHotkey(key, modifiers) ?? false;
        }

        public void OpenIoSetup()
        {
            _mainWindow?.OpenIoSetup();
        }

        public void OpenPlayer()
        {            
            _mainWindow?.OpenPlayer();          
        }

        public void OpenKeyPip()
        {
            _mainWindow?.OpenKeyPip();
        }

        public void OpenMultiSourceEditor()
        {
            _mainWindow?.OpenMultiSourceEditor();
        }

        public void OpenStillsMemory()
        {
            _mainWindow?.OpenStillsMemory();
        }

        /// <summary>
        /// These lookups return null when no window is attached. GetMultiSourceWindowDeck also
        /// returns null when the window has no deck.
        /// </summary>
        public MultiSourceWindow GetMultiSourceWindow()
        {
            return _mainWindow?.GetMultiSourceWindow();
        }

        public MultiSourceViewModel GetMultiSourceWindowDeck()
        {
            return _mainWindow?.GetMultiSourceWindowDeck()?.ViewModel;
        }

        public PlayerWindow GetPlayerWindow()
        {
            return _mainWindow?.GetPlayerWindow();
        }

        public SwitcherControlWindow GetSwitcherControlWindow()
        {
            return _mainWindow?.GetSwitcherControlWindow();
        }

        // WebPanelUrl:
        // when a preferred IP is set, returns "http://<preferred>:5050",
        // otherwise falls back to the first local IPv4 address.
        private string _preferredWebPanelIp;

        public bool IsAlwaysOnTop
        {
            get => _isAlwaysOnTop;
            set
            {
                if (_isAlwaysOnTop != value)
                {
                    _isAlwaysOnTop = value;
                    OnPropertyChanged();
                }
            }
        }
        private bool _isAlwaysOnTop;

        public void SetPreferredWebPanelIp(string ip) => _preferredWebPanelIp = ip;

        /// <summary>
        /// Recomputed on every read, so a network change shows up the next time the URL is read.
        /// With neither a preferred nor a local address, localhost is used.
        /// </summary>
        public string WebPanelUrl
        {
            get
            {
                string ip = _preferredWebPanelIp ?? GetLocalIpAddress();
                return ip != null ? $"http://{ip}:5050" : "http://localhost:5050";
            }
        }

        /// <summary>
        /// Takes the first IPv4 unicast address of the first interface that is up and not loopback,
        /// in the order the system lists them. A machine with only IPv6 addresses gets null.
        /// </summary>
        private static string GetLocalIpAddress()
        {
            foreach (var nif in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nif.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (nif.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                foreach (var addr in nif.GetIPProperties().UnicastAddresses)
                    if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        return addr.Address.ToString();
            }
            return null;
        }

        // Faders
        private const int HeadphoneFaderId = 2301;
        /// <summary>
        /// Set by SelectHeadphoneSource and consumed by the next headphone response, which then
        /// sends the set request carrying the level just reported.
        /// </summary>
        private int? _pendingHeadphoneChannelId;

        // -----------------------------
        // Bottom Bar style constants
        // -----------------------------
        public const int BottomBarClassic = 0;  // classic
        public const int BottomBarIcons   = 1;  // ikonos + SVG
        public const int BottomBarMenus   = 2;  // menüs + felugró


        // ----------------------------------------------------------------
        // VU communication
        // ----------------------------------------------------------------
        private double _vuLeft;
        private double _vuRight;
        private double _vuPeakLeft;
        private double _vuPeakRight;


        // Maps -60..0 dB to 0..100
        public static double NormalizeDb(double db)
        {
            if (db <= -60) return 0;
            if (db >= 0) return 100;
            return (db + 60) / 60.0 * 100.0;
        }

        // Current meter levels (0..100)
        public double VuLeft
        {
            get => _vuLeft;
            private set
            {
                // Changes of 0.1 or less are dropped, so tiny fluctuations raise no
                // PropertyChanged. The same threshold applies to the other three meter properties.
                if (Math.Abs(_vuLeft - value) > 0.1)
                {
                    _vuLeft = value;
                    OnPropertyChanged(nameof(VuLeft));
                }
            }
        }

        public double VuRight
        {
            get => _vuRight;
            private set
            {
                if (Math.Abs(_vuRight - value) > 0.1)
                {
                    _vuRight = value;
                    OnPropertyChanged(nameof(VuRight));
                }
            }
        }

        // Update meter levels; peaks fall back by 1 per update
        public void UpdateVuLevels(double vuLeftDb, double vuRightDb, double peakLeftDb, double peakRightDb)
        {
            // While VuEnabled is false, incoming levels are ignored and the meters keep their last
            // values.
            if (!VuEnabled) return;
            
            double leftPercent  = NormalizeDb(vuLeftDb);
            double rightPercent = NormalizeDb(vuRightDb);

            VuLeft  = leftPercent;
            VuRight = rightPercent;

            double peakLeftNorm  = NormalizeDb(peakLeftDb);
            double peakRightNorm = NormalizeDb(peakRightDb);

            // Example: after a peak at 80 followed by silence, the held peak reads 79, then 78,
            // and so on, one point per call, until a new peak rises above it.
            VuPeakLeft  = Math.Max(peakLeftNorm,  VuPeakLeft  - 1);
            VuPeakRight = Math.Max(peakRightNorm, VuPeakRight - 1);
        }

        // Playback stopped: reset meters
        public void ResetVuLevels()
        {
            VuLeft = 0;
            VuRight = 0;
            VuPeakLeft = 0;
            VuPeakRight = 0;
        }

        public double VuPeakLeft
        {
            get => _vuPeakLeft;
            private set
            {
                if (Math.Abs(_vuPeakLeft - value) > 0.1)
                {
                    _vuPeakLeft = value;
                    OnPropertyChanged(nameof(VuPeakLeft));
                }
            }
        }

        public double VuPeakRight
        {
            get => _vuPeakRight;
            private set
            {
                if (Math.Abs(_vuPeakRight - value) > 0.1)
                {
                    _vuPeakRight = value;
                    OnPropertyChanged(nameof(VuPeakRight));
                }
            }
        }


        // ----------------------------------------------------------------
        // Audio mixer panels (one VM per source, keyed by sourceId)
        // ----------------------------------------------------------------

        public double PgmFadeSeconds { get; set; } = 1.0;


        /// <summary>
        /// Plain holder for one channel's four meter values; it is the value type of AudioMeters.
        /// </summary>
        public sealed class AudioMeterState
        {
            public double Left { get; set; }
            public double Right { get; set; }
            public double PeakLeft { get; set; }
            public double PeakRight { get; set; }
        }

        private double _meterHeight = 400;

        public ObservableCollection<AudioMixerChannelVm> AudioMixerChannels { get; } = new();

        public ObservableCollection<AudioMixerChannelVm> InputChannels { get; } = new();



        /// <summary>
        /// Heights under 400 become 400, and changes of 0.5 or less are ignored.
        /// </summary>
        public double MeterHeight
        {
            get => _meterHeight;
            set
            {
                double computed = value < 400  ? 400 : value;
                if (Math.Abs(_meterHeight - computed) > 0.5)
                {
                    _meterHeight = computed;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// One audio mixer panel. User-facing setters send to the device through _owner. The
        /// *FromRemote methods set the same properties with a suppress flag raised, so incoming
        /// device state is not echoed back. Enable, AFV and separate audio exclude one another, and
        /// each setter clears the others.
        /// </summary>
        public sealed class AudioMixerChannelVm : INotifyPropertyChanged
        {
            private readonly MainViewModel _owner;

            // +10 dB at slider top, -75 dB at bottom.
            private const double FaderMin = -75;
            private const double FaderMax = 10;

            public AudioMixerChannelVm(MainViewModel owner, int channelId)
            {
                _owner = owner;
                ChannelId = channelId;
                Label = GetChannelLabel(channelId);
            }

            private static string GetChannelLabel(int channelId)
            {
                return DeviceCapabilities.Current.GetAudioChannelName(channelId);
            }

            public int ChannelId { get; }
            public string Label { get; private set; }

            private bool _labelHighlighted;

            public void RefreshLabel()
            {
                // Default label, with one override: when Separate Audio is on and this
                // channel is one of the 1301/1302 panels, the panel shows the name of
                // the separate-audio source. Highlight turns on only then.
                string target;
                bool renamed = false;
                int? separateSrc = _owner.SeparateStereoActiveSource;
                if ((ChannelId == 1301 || ChannelId == 1302) && separateSrc.HasValue)
                {
                    target = GetChannelLabel(separateSrc.Value);
                    renamed = true;
                }
                else
                {
                    target = GetChannelLabel(ChannelId);
                }

                if (Label != target)
                {
                    Label = target;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label)));
                }
                if (LabelHighlighted != renamed)
                    LabelHighlighted = renamed;
            }

            /// <summary>
            /// The same literal as PgmChannelId, so PgmChannel and this flag always agree.
            /// </summary>
            public bool IsPgm => ChannelId == 10010;

            // Per-panel UI gating: PGM bar lives below the volume control; input
            // channels get the right-side-bottom enable toggle + AFV tint instead.
            public bool IsInput => !IsPgm;

            // Channels 1301..1304 are mic channels. No AFV and no
            // separate-audio exclusion for them.
            private bool IsMicChannel => ChannelId >= 1301 && ChannelId <= 1304;

            public bool HasAfv => IsInput && !IsMicChannel;

            public string ToggleTooltip => IsPgm ? "PGM automatic fade in/out" : "On/Off";

            // True when Separate Audio is on and this is one of the two renamed
            // 1301/1302 panels.
            public bool LabelHighlighted
            {
                get => _labelHighlighted;
                private set
                {
                    if (_labelHighlighted != value)
                    {
                        _labelHighlighted = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LabelHighlighted)));
                    }
                }
            }

            private bool _suppressSeparateEvent;

            private bool _isSeparateAudio;
            /// <summary>
            /// When the user sets this, the owner's SetSeparateStereo records this channel as the
            /// source and re-applies to every panel. That calls back into this setter through
            /// SetSeparateAudioFromRemote, and the equality check at the top ends the re-entry.
            /// </summary>
            public bool IsSeparateAudio
            {
                get => _isSeparateAudio;
                set
                {
                    if (_isSeparateAudio == value) return;
                    _isSeparateAudio = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSeparateAudio)));
                    if (!_suppressSeparateEvent)
                    {
                        _owner.SetSeparateStereo(ChannelId, value);
                    }
                    // Mutual exclusion (non-mic channels only): when turning separate
                    // audio ON, switch the channel off.
                    if (value && _isEnabled && !IsMicChannel)
                    {
                        if (!_suppressSeparateEvent)
                            IsEnabled = false;
                        else
                            SetEnabledFromRemote(false);
                    }
                }
            }

            // Called when another panel turned its separate audio on (or off). Updates
            // this panel without resending to the device.
            public void SetSeparateAudioFromRemote(bool on)
            {
                _suppressSeparateEvent = true;
                try { IsSeparateAudio = on; }
                finally { _suppressSeparateEvent = false; }
            }

            private int _monoToStereoState;

            /// <summary>
            /// 0 is Mono, 1 is Copy L, 2 is Copy R. The setter also re-raises the label and the
            /// active flag derived from it.
            /// </summary>
            public int MonoToStereoState
            {
                get => _monoToStereoState;
                private set
                {
                    if (_monoToStereoState != value)
                    {
                        _monoToStereoState = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MonoToStereoState)));
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MonoToStereoLabel)));
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MonoToStereoActive)));
                    }
                }
            }

            public string MonoToStereoLabel
            {
                get
                {
                    switch (_monoToStereoState)
                    {
                        case 1:  return "Copy L";
                        case 2:  return "Copy R";
                        default: return "Mono";
                    }
                }
            }

            public bool MonoToStereoActive => _monoToStereoState != 0;

            /// <summary>
            /// Cycles 0→1→2→0 and updates the panel before the device confirms; the request goes
            /// out through the owner's event.
            /// </summary>
            public void CycleMonoToStereo()
            {
                int next = (_monoToStereoState + 1) % 3;
                MonoToStereoState = next;
                _owner.RequestSetMonoToStereo(ChannelId, next);
            }

            public void SetMonoToStereoFromRemote(int state)
            {
                // Remote states outside 0..2 are ignored, and the current state is kept.
                if (state < 0 || state > 2) return;
                MonoToStereoState = state;
            }

            /// <summary>
            /// Not per channel: every panel reads and writes the owner's PgmFadeSeconds, clamped to
            /// 0.1..5 seconds, so 8 becomes 5. Only the panel that was edited raises FadeSeconds.
            /// </summary>
            public decimal FadeSeconds
            {
                get => (decimal)_owner.PgmFadeSeconds;
                set
                {
                    decimal clamped = Math.Clamp(value, 0.1m, 5.0m);
                    if ((decimal)_owner.PgmFadeSeconds != clamped)
                    {
                        _owner.PgmFadeSeconds = (double)clamped;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FadeSeconds)));
                    }
                }
            }

            private double _left;
            private double _right;
            private double _peakLeft;
            private double _peakRight;

            /// <summary>
            /// Meter values go through Set, which ignores changes of 0.1 or less.
            /// </summary>
            public double Left
            {
                get => _left;
                set => Set(ref _left, value);
            }
            public double Right
            {
                get => _right;
                set => Set(ref _right, value);
            }
            public double PeakLeft
            {
                get => _peakLeft;
                set => Set(ref _peakLeft, value);
            }
            public double PeakRight
            {
                get => _peakRight;
                set => Set(ref _peakRight, value);
            }

            private bool _suppressVolumeEvent;

            private bool _suppressEnableEvent;

            private double _volume;
            /// <summary>
            /// Stored rounded to two decimals. A user change is sent to the device; a change from
            /// SetVolumeFromRemote is not.
            /// </summary>
            public double Volume // dB; -75 (silent) … +10
            {
                get => _volume;
                set
                {
                    double rounded = Math.Round(value, 2);
                    if (Math.Abs(_volume - rounded) > 0.001)
                    {
                        _volume = rounded;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Volume)));
                        if (!_suppressVolumeEvent)
                            _owner.RequestSetAudioMixerFader(ChannelId, rounded);
                        // Moving PGM above the bottom marks it enabled locally;
                        // at the bottom it is disabled.
                        if (IsPgm && !_isFading)
                            SetEnabledFromRemote(rounded > FaderMin);
                    }
                }
            }

            /// <summary>
            /// Ignored while a PGM fade runs, so incoming fader values cannot overwrite the
            /// interpolated level mid-fade.
            /// </summary>
            public void SetVolumeFromRemote(double db)
            {
                if (_isFading) return;
                _suppressVolumeEvent = true;
                try { Volume = db; }
                finally { _suppressVolumeEvent = false; }
            }

            // Device state encoding: 0 = off, 1 = on, 2 = AFV.
            public const int EnableOff = 0;
            public const int EnableOn  = 1;
            public const int EnableAfv = 2;

            private bool _isEnabled = true;
            /// <summary>
            /// For PGM, the user toggle sends no enable command. It starts a local fade, down to
            /// mute when turned off or back to the remembered level when turned on, and the Volume
            /// changes during the fade carry the fader commands. Inputs send state 1 or 0.
            /// </summary>
            public bool IsEnabled
            {
                get => _isEnabled;
                set
                {
                    if (_isEnabled == value) return;
                    _isEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
                    RaiseMeterLitChanged();
                    if (!_suppressEnableEvent)
                    {
                        if (IsPgm)
                            StartPgmFade(!value);
                        else
                            _owner.SendAudioMixerEnable(ChannelId, value ? EnableOn : EnableOff);
                    }
                    // Mutual exclusion: turning CH on clears AFV.
                    if (value && _isAfv) SetAfvFromRemote(false);
                    // Mutual exclusion: turning CH on (input only) clears separate audio.
                    if (IsInput && value && _isSeparateAudio)
                    {
                        // A user toggle turns separate audio off through the owner, which notifies
                        // the device and re-applies to all panels. A remote change only clears
                        // this panel.
                        if (!_suppressEnableEvent)
                            _owner.DisableSeparateStereoFromEnableToggle();
                        else
                            SetSeparateAudioFromRemote(false);
                    }
                }
            }

            private bool _isAfv;
            /// <summary>
            /// Turning AFV off sends state 0, the same as turning CH off, since the device keeps
            /// one enable value per channel.
            /// </summary>
            public bool IsAfv
            {
                get => _isAfv;
                set
                {
                    if (_isAfv == value) return;
                    _isAfv = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAfv)));
                    RaiseMeterLitChanged();
                    if (!_suppressEnableEvent)
                        _owner.SendAudioMixerEnable(ChannelId, value ? EnableAfv : EnableOff);
                    // Mutual exclusion: turning AFV on clears CH.
                    if (value && _isEnabled) SetEnabledFromRemote(false);
                }
            }

            // Whether the meter draws green/yellow/red. CH on keeps the meter lit. AFV only
            // lights the meter while this channel is actually on PGM. Otherwise the meter
            // is gray.
            public bool IsMeterLit => IsEnabled || (IsAfv && IsOnProgram);

            private bool IsOnProgram
            {
                get
                {
                    int? pgm = _owner.ActivePgm;
                    return pgm.HasValue && pgm.Value == ChannelId;
                }
            }

            // Surface IsMeterLit changes for bindings. MainViewModel calls this on
            // all channels when ActivePgm flips; the channel itself calls it when
            // its own IsEnabled or IsAfv flips.
            public void RaiseMeterLitChanged()
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMeterLit)));
            }

            // Triggered by incoming device responses or peer IsAfv changes — suppresses the outbound command.
            public void SetAfvFromRemote(bool on)
            {
                _suppressEnableEvent = true;
                try { IsAfv = on; }
                finally { _suppressEnableEvent = false; }
            }

            /// <summary>
            /// AFV is assigned before IsEnabled. For state 1, the IsEnabled setter's AFV clearing
            /// then finds AFV already off. State 2 sets AFV, whose setter switches CH off. Any
            /// other value, such as 0, turns both off.
            /// </summary>
            public void SetEnableStateFromRemote(int state)
            {
                _suppressEnableEvent = true;
                try
                {
                    IsAfv       = state == EnableAfv;
                    IsEnabled   = state == EnableOn;
                }
                finally { _suppressEnableEvent = false; }
            }

            // ---- PGM gradual fade. Volume is interpolated from its current value
            // to the bottom (mute) or back to the remembered level over FadeSeconds.

            private bool _isFading;
            private double _rememberedVolume;
            private DispatcherTimer _fadeTimer;
            private DateTime _fadeStart;
            private double _fadeFrom;
            private double _fadeTo;
            private double _fadeDurationSec;

            /// <summary>
            /// Muting remembers the current level only if it is above the bottom, so muting an
            /// already muted channel keeps the earlier level. Unmuting fades to that level, which
            /// is 0 dB if nothing was remembered. The timer is created once, and its handler is
            /// detached before being attached, so a restarted fade never doubles the ticks.
            /// </summary>
            private void StartPgmFade(bool toMuted)
            {
                if (toMuted)
                {
                    if (_volume > FaderMin) _rememberedVolume = _volume;
                    _fadeTo = FaderMin;
                }
                else
                {
                    _fadeTo = _rememberedVolume;
                }
                _fadeFrom = _volume;
                _fadeDurationSec = Math.Max((double)FadeSeconds, 0.001);
                _fadeStart = DateTime.UtcNow;
                _isFading = true;

                if (_fadeTimer == null)
                {
                    _fadeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
                }
                _fadeTimer.Tick -= OnFadeTick;
                _fadeTimer.Tick += OnFadeTick;
                _fadeTimer.Start();
            }

            /// <summary>
            /// Interpolates linearly by elapsed wall-clock time, not by tick count. With
            /// FadeSeconds 1 from 0 dB to -75, a tick at 0.4 s sets -30. When t reaches 1,
            /// _isFading clears before the final write, so that write also updates PGM's enabled
            /// state.
            /// </summary>
            private void OnFadeTick(object sender, EventArgs e)
            {
                double elapsed = (DateTime.UtcNow - _fadeStart).TotalSeconds;
                double t = elapsed / _fadeDurationSec;
                if (t >= 1.0)
                {
                    _fadeTimer?.Stop();
                    _isFading = false;
                    Volume = Math.Round(_fadeTo, 2);
                    return;
                }
                double key = _fadeFrom + (_fadeTo - _fadeFrom) * t;
                Volume = Math.Round(key, 2);
            }

            public void SetEnabledFromRemote(bool enabled)
            {
                _suppressEnableEvent = true;
                try { IsEnabled = enabled; }
                finally { _suppressEnableEvent = false; }
            }

            private bool _isHeadphoneSelected;
            /// <summary>
            /// Display flag only; the owner sets it when the headphone source changes.
            /// </summary>
            public bool IsHeadphoneSelected
            {
                get => _isHeadphoneSelected;
                set
                {
                    if (_isHeadphoneSelected != value)
                    {
                        _isHeadphoneSelected = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsHeadphoneSelected)));
                    }
                }
            }

            /// <summary>
            /// Does not set IsHeadphoneSelected itself; the flag follows when the device's
            /// headphone response comes back through the owner.
            /// </summary>
            public void SelectAsHeadphone()
            {
                _owner.SelectHeadphoneSource(ChannelId);
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// CallerMemberName makes each meter property raise its own name.
            /// </summary>
            private void Set(ref double field, double value, [CallerMemberName] string name = null)
            {
                if (Math.Abs(field - value) > 0.1)
                {
                    field = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
                }
            }
        }
        public Dictionary<int, AudioMeterState> AudioMeters { get; } = new();


        public const int PgmChannelId = 10010;

        private AudioMixerChannelVm _pgmChannel;

        /// <summary>
        /// The PGM panel is kept apart from InputChannels. It stays null until the device's channel
        /// list or meter data includes PgmChannelId.
        /// </summary>
        public AudioMixerChannelVm PgmChannel
        {
            get => _pgmChannel;
            private set
            {
                if (_pgmChannel != value)
                {
                    _pgmChannel = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// A new panel takes its headphone highlight from HeadphoneSourceChannelId. It then becomes
        /// PgmChannel or is appended to InputChannels.
        /// </summary>
        private void AddChannelToViews(AudioMixerChannelVm channel)
        {
            channel.IsHeadphoneSelected = HeadphoneSourceChannelId.HasValue
                                          && channel.ChannelId == HeadphoneSourceChannelId.Value;
            // Suppresses the outbound SeparateStereo* send: this panel is only being
            // wired into the views, not changing user/remote state.
            channel.SetSeparateAudioFromRemote(SeparateStereoActiveSource.HasValue
                                               && SeparateStereoActiveSource.Value == channel.ChannelId);
            if (channel.ChannelId == PgmChannelId)
            {
                PgmChannel = channel;
            }
            else
            {
                InputChannels.Add(channel);
            }
        }

        private void RemoveChannelFromViews(AudioMixerChannelVm channel)
        {
            if (channel.ChannelId == PgmChannelId)
            {
                if (PgmChannel == channel) PgmChannel = null;
            }
            else
            {
                InputChannels.Remove(channel);
            }
        }

        // Reconciles panels & cards to exactly channelIds (sent by device). Channels not
        // in the list are removed wherever they live; channels in the list are created
        // and wired into the correct view; existing panels are reordered to match the
        // device's order.
        public void SetAudioMixerChannels(IEnumerable<int> channelIds)
        {
            // Duplicates are dropped first, so an id that is repeated still gets one panel.
            var ids = channelIds.Distinct().ToList();

            // Iterating backwards keeps the remaining indices valid while entries are removed.
            for (int i = AudioMixerChannels.Count - 1; i >= 0; i--)
            {
                var c = AudioMixerChannels[i];
                if (!ids.Contains(c.ChannelId))
                {
                    AudioMixerChannels.RemoveAt(i);
                    RemoveChannelFromViews(c);
                }
            }

            foreach (var id in ids)
            {
                // Only newly created panels query enable, fader and mono-to-stereo state from the
                // device; existing panels keep their current values.
                if (!AudioMixerChannels.Any(c => c.ChannelId == id))
                {
                    var c = new AudioMixerChannelVm(this, id);
                    AudioMixerChannels.Add(c);
                    AddChannelToViews(c);
                    QueryAudioMixerEnable(id);
                    QueryAudioMixerFader(id);
                    QueryAudioMonoToStereo(id);
                }
            }

            // Reorders InputChannels to follow the device's channel list order.
            var inputOrder = ids.Where(id => id != PgmChannelId).ToList();
            // For each position i, the wanted id is searched from i onward and moved up. Example:
            // InputChannels A,C,B with wanted order A,B,C: at i=1, B is found at 2 and moved to 1,
            // giving A,B,C. Ids with no panel are skipped.
            for (int i = 0; i < inputOrder.Count; i++)
            {
                int currentIdx = -1;
                for (int j = i; j < InputChannels.Count; j++)
                {
                    if (InputChannels[j].ChannelId == inputOrder[i]) { currentIdx = j; break; }
                }
                if (currentIdx >= 0 && currentIdx != i)
                    InputChannels.Move(currentIdx, i);
            }

            RefreshAudioMixerChannelLabels();
        }

        private void RefreshAudioMeterLitStates()
        {
            foreach (var c in AudioMixerChannels)
                c.RaiseMeterLitChanged();
        }

        public void RefreshAudioMixerChannelLabels()
        {
            // Each panel's Label is its channel name, except for the two 1301/1302
            // panels, which show the name of the active separate-audio source.
            foreach (var c in AudioMixerChannels)
                c.RefreshLabel();
        }

        // Active "Separate Audio" source — nullable so "no source" doesn't have to be a
        // sentinel number that could collide with a real channel ID.
        // Null when separate audio is disabled; otherwise the stored source id.
        public int? SeparateStereoActiveSource
        {
            get { return _separateStereoEnable ? _separateStereoSource : null; }
        }

        /// <summary>
        /// The device can change either field on its own; SeparateStereoActiveSource combines them.
        /// </summary>
        private int  _separateStereoSource;
        private bool _separateStereoEnable;

        // Driven by the per-channel separate-audio toggle. Writes both Source and Enable
        // together so the device's independent fields stay in sync as a pair.
        public event Action<int, bool> OnRequestSetSeparateStereo;
        /// <summary>
        /// The event goes out before ApplySeparateStereo refreshes the panels. Turning off still
        /// stores this channel as the source.
        /// </summary>
        public void SetSeparateStereo(int channelId, bool on)
        {
            _separateStereoSource = channelId;
            _separateStereoEnable = on;
            OnRequestSetSeparateStereo?.Invoke(channelId, on);
            ApplySeparateStereo();
        }

        // Triggered when an input channel turns its Enable toggle on while it holds
        // separate audio; separate audio is switched off on the device side too.
        public event Action<bool> OnRequestSetSeparateStereoEnable;
        public void DisableSeparateStereoFromEnableToggle()
        {
            _separateStereoEnable = false;
            OnRequestSetSeparateStereoEnable?.Invoke(false);
            ApplySeparateStereo();
        }

        /// <summary>
        /// Each remote setter changes one half and re-applies. A source of 3 that arrives while
        /// enable is false shows nothing until enable true arrives; then panel 3 is marked and the
        /// 1301/1302 panels take its name.
        /// </summary>
        public void SetSeparateStereoSourceFromRemote(int source)
        {
            _separateStereoSource = source;
            ApplySeparateStereo();
        }

        public void SetSeparateStereoEnableFromRemote(bool enable)
        {
            _separateStereoEnable = enable;
            ApplySeparateStereo();
        }

        /// <summary>
        /// Goes through the FromRemote path on every panel, so the refresh never sends anything
        /// back. A non-mic panel that was enabled and is now marked is also switched off locally by
        /// IsSeparateAudio's exclusion rule.
        /// </summary>
        private void ApplySeparateStereo()
        {
            int? src = SeparateStereoActiveSource;
            foreach (var c in AudioMixerChannels)
                c.SetSeparateAudioFromRemote(src.HasValue && c.ChannelId == src.Value);
            RefreshAudioMixerChannelLabels();
        }

        /// <summary>
        /// Meter updates can create panels: an unknown channel id gets one, plus the same three
        /// queries as in SetAudioMixerChannels. Peaks decay by one per update, as in
        /// UpdateVuLevels.
        /// </summary>
        public void UpdateAudioMixerChannel(int channelId, double leftDb, double rightDb, double peakLeftDb, double peakRightDb)
        {
            var channel = AudioMixerChannels.FirstOrDefault(c => c.ChannelId == channelId);
            if (channel == null)
            {
                channel = new AudioMixerChannelVm(this, channelId);
                AudioMixerChannels.Add(channel);
                AddChannelToViews(channel);
                QueryAudioMixerEnable(channelId);
                QueryAudioMixerFader(channelId);
                QueryAudioMonoToStereo(channelId);
            }
            channel.Left = NormalizeDb(leftDb);
            channel.Right = NormalizeDb(rightDb);
            channel.PeakLeft = Math.Max(NormalizeDb(peakLeftDb), channel.PeakLeft - 1);
            channel.PeakRight = Math.Max(NormalizeDb(peakRightDb), channel.PeakRight - 1);
        }

        public void SendAudioMixerEnable(int sourceId, int state)
        {
            // The JSON is built by hand. Both values are ints, so the default formatting gives
            // plain digits. The send task is discarded.
            _ = SendJsonAsyncFromVm($"{{\"id\":\"audioMixerEnable\",\"type\":\"set\",\"value\":[{sourceId},{state}]}}");
        }

        private void QueryAudioMixerEnable(int sourceId)
        {
            // PGM's enable state is not queried; whether PGM counts as enabled follows from its
            // fader level instead.
            if (sourceId == PgmChannelId) return;
            _ = SendJsonAsyncFromVm($"{{\"id\":\"audioMixerEnable\",\"type\":\"get\",\"value\":[{sourceId}]}}");
        }

        private void QueryAudioMonoToStereo(int channelId)
        {
            _ = SendJsonAsyncFromVm($"{{\"id\":\"audioMonoToStereo\",\"type\":\"get\",\"value\":[{channelId}]}}");
        }

        public event Action<int, int> OnRequestSetMonoToStereo;
        public void RequestSetMonoToStereo(int channelId, int state)
        {
            OnRequestSetMonoToStereo?.Invoke(channelId, state);
        }

        public void SetMonoToStereoFromRemote(int channelId, int state)
        {
            var ch = AudioMixerChannels.FirstOrDefault(c => c.ChannelId == channelId);
            ch?.SetMonoToStereoFromRemote(state);
        }

        public void SetAudioMixerEnableFromRemote(int sourceId, int state)
        {
            var ch = AudioMixerChannels.FirstOrDefault(c => c.ChannelId == sourceId);
            ch?.SetEnableStateFromRemote(state);
        }

        private void QueryAudioMixerFader(int channelId)
        {
            _ = SendJsonAsyncFromVm($"{{\"id\":\"audioMixerFader\",\"type\":\"get\",\"value\":[{channelId}]}}");
        }

        public void SetAudioMixerFaderFromRemote(int channelId, double db)
        {
            // A fader value for a channel with no panel is ignored.
            var ch = AudioMixerChannels.FirstOrDefault(c => c.ChannelId == channelId);
            ch?.SetVolumeFromRemote(db);
        }


        // Headphone output level (-31..0 dB). Writes back to the device whenever set.
        private double _headphoneDb = -31;
        /// <summary>
        /// The value is rounded to whole dB and clamped to -31..0, so -12.6 becomes -13 and 4
        /// becomes 0. Only a real change is sent, together with the current headphone source, or
        /// PGM when none is known yet.
        /// </summary>
        public double HeadphoneLevel
        {
            get => _headphoneDb;
            set
            {
                double clamped = Math.Clamp(Math.Round(value), -31.0, 0.0);
                if (Math.Abs(_headphoneDb - clamped) > 0.001)
                {
                    _headphoneDb = clamped;
                    OnPropertyChanged(nameof(HeadphoneLevel));
                    int src = HeadphoneSourceChannelId ?? PgmChannelId;
                    _ = SendJsonAsyncFromVm($"{{\"id\":\"audioMixerHeadphone\",\"type\":\"set\",\"value\":[{HeadphoneFaderId},{(int)clamped},{src}]}}");
                }
            }
        }

        private int? _headphoneSourceChannelId;
        public int? HeadphoneSourceChannelId
        {
            get => _headphoneSourceChannelId;
            private set
            {
                if (_headphoneSourceChannelId != value)
                {
                    _headphoneSourceChannelId = value;
                    OnPropertyChanged();
                    foreach (var c in AudioMixerChannels)
                        c.IsHeadphoneSelected = value.HasValue && c.ChannelId == value.Value;
                }
            }
        }

        /// <summary>
        /// Two steps. This asks the device for the current headphone level.
        /// HandleAudioMixerHeadphoneResponse then sends a set with that level and the new source,
        /// so switching source keeps the volume.
        /// </summary>
        public void SelectHeadphoneSource(int channelId)
        {
            _pendingHeadphoneChannelId = channelId;
            _ = SendJsonAsyncFromVm($"{{\"id\":\"audioMixerHeadphone\",\"type\":\"get\",\"value\":[{HeadphoneFaderId}]}}");
        }

        /// <summary>
        /// Writes the field directly rather than through HeadphoneLevel, so the device's own level
        /// is never sent back. A pending selection wins over the source the device reports. The
        /// level is formatted with the invariant culture, so the JSON always uses a dot as the
        /// decimal separator.
        /// </summary>
        public void HandleAudioMixerHeadphoneResponse(double db, int sourceChannelId)
        {
            _headphoneDb = db;
            OnPropertyChanged(nameof(HeadphoneLevel));

            if (_pendingHeadphoneChannelId is int pending)
            {
                _pendingHeadphoneChannelId = null;
                string dbStr = db.ToString(CultureInfo.InvariantCulture);
                _ = SendJsonAsyncFromVm($"{{\"id\":\"audioMixerHeadphone\",\"type\":\"set\",\"value\":[{HeadphoneFaderId},{dbStr},{pending}]}}");
                HeadphoneSourceChannelId = pending;
            }
            else
            {
                HeadphoneSourceChannelId = sourceChannelId;
            }
        }


        // Audio switching type — exclusive radio selector, parallel to the record Switch Type.
        // 0 = Hard Cut, 1 = With Effect. -1 means "no report yet received from the switcher".
        public string[] AudioSwitchOptions { get; } = { "Hard Cut", "Switch with effect" };

        private int _audioSwitchTypeIndex = -1;
        public int AudioSwitchTypeIndex
        {
            get => _audioSwitchTypeIndex;
            set
            {
                // -1 stays until the first report. Negative writes are ignored, so the UI cannot
                // choose "none". A user change sends the set at once.
                if (value < 0 || value == _audioSwitchTypeIndex) return;
                _audioSwitchTypeIndex = value;
                OnPropertyChanged(nameof(AudioSwitchTypeIndex));
                _ = SendJsonAsyncFromVm($"{{\"id\":\"audioMixerSwitchType\",\"type\":\"set\",\"value\":[{value}]}}");
            }
        }

        public void SetAudioSwitchTypeFromRemote(int type)
        {
            // Accepts only valid indices into AudioSwitchOptions and updates the field without
            // sending anything back.
            if (type < 0 || type >= AudioSwitchOptions.Length) return;
            if (type == _audioSwitchTypeIndex) return;
            _audioSwitchTypeIndex = type;
            OnPropertyChanged(nameof(AudioSwitchTypeIndex));
        }


        private bool _isAudioMeterEnabled = true;

        public bool IsAudioMeterEnabled
        {
            get => _isAudioMeterEnabled;
            set
            {
                if (_isAudioMeterEnabled != value)
                {
                    _isAudioMeterEnabled = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// When false, UpdateVuLevels ignores incoming levels and the meters keep their last
        /// values.
        /// </summary>
        private bool _vuEnabled = true;  // alapból mindig engedélyezettnek veszünk mindent

        public bool VuEnabled
        {
            get => _vuEnabled;
            set
            {
                if (_vuEnabled != value)
                {
                    _vuEnabled = value;
                    OnPropertyChanged();
                }
            }
        }


        private bool _audioMeterPollingActive = false;

        public bool AudioMeterPollingActive
        {
            get => _audioMeterPollingActive;
            set
            {
                if (_audioMeterPollingActive != value)
                {
                    _audioMeterPollingActive = value;
                    OnPropertyChanged();
                }
            }
        }
        // ----------------------------------------------------------------
        // Record Switch Panel 
        // ----------------------------------------------------------------
 
        private string _recordAvailableStorage = "128 Gbyte";
        public string RecordAvailableStorage
        {
            get => _recordAvailableStorage;
            set { if (_recordAvailableStorage != value) { _recordAvailableStorage = value; OnPropertyChanged(); } }
        }

        private string _recordRemainingTime = "00:00:00";
        public string RecordRemainingTime
        {
            get => _recordRemainingTime;
            set { if (_recordRemainingTime != value) { _recordRemainingTime = value; OnPropertyChanged(); } }
        }

        private string _recordDuration = "00:00:00";
        /// <summary>
        /// Keeps the last duration seen while ISO was active, so RecordDurationWhenIso still shows
        /// the final ISO time after ISO stops.
        /// </summary>
        private string _lastIsoDuration = "-";
        public string RecordDuration
        {
            get => _recordDuration;
            set
            {
                if (_recordDuration != value)
                {
                    _recordDuration = value;
                    if (IsIsoActive)
                        _lastIsoDuration = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(RecordDurationWhenIso));
                }
            }
        }

        public string RecordDurationWhenIso => IsIsoActive ? RecordDuration : _lastIsoDuration;

        public void ResetRecordIsoState()
        {
            // The status is set to Closed first, so the "-" written to RecordDuration finds ISO
            // inactive and does not overwrite the last ISO duration.
            CurrentRecordStatus = RecordStatus.Closed;
            RecordAvailableStorage = "-";
            RecordRemainingTime = "-";
            RecordDuration = "-";
            IsoAvailableStorage = "-";
            IsoRemainingTime = "-";
        }

        private string _isoAvailableStorage = "-";
        public string IsoAvailableStorage
        {
            get => _isoAvailableStorage;
            set { if (_isoAvailableStorage != value) { _isoAvailableStorage = value; OnPropertyChanged(); } }
        }

        private string _isoRemainingTime = "-";
        public string IsoRemainingTime
        {
            get => _isoRemainingTime;
            set { if (_isoRemainingTime != value) { _isoRemainingTime = value; OnPropertyChanged(); } }
        }

        // ---------------------------------------------
        // Record and Iso buttons
        // ---------------------------------------------

        public ICommand ToggleRecordCommand { get; }
        public ICommand ToggleIsoCommand { get; }
        // status helper
        public enum RecordStatus
        {
            /// <summary>
            /// Record and RecordIso both count as recording; only RecordIso counts as ISO.
            /// </summary>
            Closed = 0,
            Record = 1,
            RecordIso = 2
        }

        public event Action<int> OnRecordCommandRequested;

        private RecordStatus _currentRecordStatus = RecordStatus.Closed;
        public RecordStatus CurrentRecordStatus
        {
            get => _currentRecordStatus;
            set
            {
                if (_currentRecordStatus != value)
                {
                    _currentRecordStatus = value;
                    OnPropertyChanged();

                    OnPropertyChanged(nameof(IsRecordActive));
                    OnPropertyChanged(nameof(IsIsoActive));
                    OnPropertyChanged(nameof(RecordDurationWhenIso));
                }
            }
        }

        public bool IsRecordActive =>
            CurrentRecordStatus == RecordStatus.Record ||
            CurrentRecordStatus == RecordStatus.RecordIso;

        public bool IsIsoActive =>
            CurrentRecordStatus == RecordStatus.RecordIso;

        /// <summary>
        /// True while the record time log is being written: from a device record start or a Live
        /// press until the record stop or the next Live press.
        /// </summary>
        public bool IsRecording => VUWriteTimetoLog.IsActive;

        /// <summary>
        /// What the current session signed on with; the connect toggle stores the resolved device
        /// host here.
        /// </summary>
        public SignOnInfo SignOn { get; } = new SignOnInfo();

        public sealed class SignOnInfo
        {
            public string DeviceHost { get; set; } = "";
        }

        private bool _isReplayActive;
        /// <summary>
        /// Recording is reported unavailable while replay is active, and IsRecordAvailable is
        /// re-raised with each change.
        /// </summary>
        public bool IsReplayActive
        {
            get => _isReplayActive;
            set
            {
                if (_isReplayActive == value) return;
                _isReplayActive = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsRecordAvailable));
            }
        }

        public bool IsRecordAvailable => !_isReplayActive;

        private string _recordScheduleInfo;
        public string RecordScheduleInfo
        {
            get => _recordScheduleInfo;
            set
            {
                if (_recordScheduleInfo == value) return;
                _recordScheduleInfo = value;
                OnPropertyChanged();
            }
        }

        public event Action<IEnumerable<int>> OnRequestIsoChannelStates;

        public void RequestIsoChannelStates(IEnumerable<int> channelIds)
        {
            OnRequestIsoChannelStates?.Invoke(channelIds);
        }

        // --------------------------------------------------
        //  Stream, still and audio requests
        // --------------------------------------------------

        public event Action<int> OnRequestLiveStreamUrl;
        /// <summary>
        /// These Request methods only raise events. With nothing subscribed, the request is dropped
        /// silently.
        /// </summary>
        public void RequestLiveStreamUrl(int index)
        {
            OnRequestLiveStreamUrl?.Invoke(index);
        }

        public ICommand ToggleStreamCommand { get; }
        public event Action<int, bool> OnToggleStreamRequested;

        public event Action<int, string> OnRequestSetStreamServer;
        public void RequestSetStreamServer(int index, string serverUrl)
        {
            OnRequestSetStreamServer?.Invoke(index, serverUrl);
        }

        public event Action<int, string> OnRequestSetStreamKey;
        public void RequestSetStreamKey(int index, string key)
        {
            OnRequestSetStreamKey?.Invoke(index, key);
        }

        public event Action<int, string> OnRequestSetStill;
        public void RequestSetStill(int index, string path)
        {
            OnRequestSetStill?.Invoke(index, path);
        }

        public event Action<int> OnRequestGetStill;
        public void RequestGetStill(int index)
        {
            OnRequestGetStill?.Invoke(index);
        }

        public event Action<int> OnRequestRemoveStill;
        public void RequestRemoveStill(int index)
        {
            OnRequestRemoveStill?.Invoke(index);
        }

        public StillImageService StillImages { get; set; }

        public event Action<int, string> StillInfoReceived;
        public void RaiseStillInfoReceived(int index, string path)
        {
            StillInfoReceived?.Invoke(index, path);
        }

        public event Action<int, double> OnRequestSetAudioMixerFader;
        public void RequestSetAudioMixerFader(int channelIndex, double db)
        {
            OnRequestSetAudioMixerFader?.Invoke(channelIndex, db);
        }

        public event Action<double> OnRequestSetAudioMixerHeadphone;
        public void RequestSetAudioMixerHeadphone(double db)
        {
            OnRequestSetAudioMixerHeadphone?.Invoke(db);
        }

        public event Action<int, int> OnAudioMixerEnableResponse;
        /// <summary>
        /// The panel is updated first and subscribers are told afterwards, so they already see the
        /// panel's new state.
        /// </summary>
        public void HandleAudioMixerEnableResponse(int sourceId, int currentValue)
        {
            SetAudioMixerEnableFromRemote(sourceId, currentValue);
            OnAudioMixerEnableResponse?.Invoke(sourceId, currentValue);
        }

        // --------------------------------------------------
        //  Live state indicator around the buttons
        // --------------------------------------------------

        private bool _isLiveActive;
        public bool IsLiveActive
        {
            get => _isLiveActive;
            set
            {
                if (_isLiveActive != value)
                {
                    _isLiveActive = value;
                    OnPropertyChanged();
                }
            }
        }

        // -----------------------------
        // Stream gomb állapot
        // -----------------------------
        private bool _stream0Enabled;
        /// <summary>
        /// Every change, whether from the user or from a status update, runs ToggleStreamCommand
        /// with the new value, which raises OnToggleStreamRequested for this index. The same holds
        /// for streams 1 and 2.
        /// </summary>
        public bool Stream0Enabled
        {
            get => _stream0Enabled;
            set
            {
                if (_stream0Enabled != value)
                {
                    _stream0Enabled = value;
                    OnPropertyChanged();
                    ToggleStreamCommand.Execute("0");
                }
            }
        }

        private bool _stream1Enabled;
        public bool Stream1Enabled
        {
            get => _stream1Enabled;
            set
            {
                if (_stream1Enabled != value)
                {
                    _stream1Enabled = value;
                    OnPropertyChanged();
                    ToggleStreamCommand.Execute("1");
                }
            }
        }

        private bool _stream2Enabled;
        public bool Stream2Enabled
        {
            get => _stream2Enabled;
            set
            {
                if (_stream2Enabled != value)
                {
                    _stream2Enabled = value;
                    OnPropertyChanged();
                    ToggleStreamCommand.Execute("2");
                }
            }
        }

        /// <summary>
        /// Any entry at 1 or more sets live. Live clears only when all entries are known and all
        /// are 0; otherwise the flag is left as it is. Examples: {2,null,0} gives live, {0,0,null}
        /// leaves it unchanged, and {0,0,0} gives off.
        /// </summary>
        public void RecalculateLiveState()
        {
            // 1 = Connecting, 2 = Streaming
            if (LiveStreamStatus.Any(v => v >= 1))
            {
                IsLiveActive = true;
                return;
            }

            // all != null
            if (LiveStreamStatus.All(v => v != null))
            {
                // all = 0 → stop
                if (LiveStreamStatus.All(v => v == 0))
                {
                    IsLiveActive = false;
                }
            }

            // mixed -> unchanged
        }

        public event Action<int> OnRequestLiveStreamStatus;
        public void RequestLiveStreamStatus(int index)
        {
            OnRequestLiveStreamStatus?.Invoke(index);
        }

        /// <summary>
        /// Resets the switcher's stream-status array on device disconnect.
        /// Without this, a stale "2 = Streaming" entry from a previous session would
        /// trip RecalculateLiveState after a reconnect even though no stream is live.
        /// </summary>
        public void ResetLiveState()
        {
            IsLiveActive = false;
            for (int i = 0; i < LiveStreamStatus.Count; i++)
                LiveStreamStatus[i] = null;
            // These go through the setters, so each flag that was true also raises
            // OnToggleStreamRequested with false.
            Stream0Enabled = false;
            Stream1Enabled = false;
            Stream2Enabled = false;
            // Blank the stream name labels.
            for (int i = 0; i < StreamNames.Count; i++)
                StreamNames[i] = "-";
        }



        // Label coloring for the Stream0/1/2 tiles.
        // Gold when the stream's LiveStreamStatus is 2 (Streaming); White otherwise.
        public IBrush Stream0LabelColor => LiveStreamStatus[0] == 2 ? Brushes.Gold : Brushes.White;
        /// <summary>
        /// LiveStreamStatus raises nothing for these computed brushes, so bindings refresh only
        /// when NotifyLiveStreamStatusChanged is called for the index.
        /// </summary>
        public IBrush Stream1LabelColor => LiveStreamStatus[1] == 2 ? Brushes.Gold : Brushes.White;
        public IBrush Stream2LabelColor => LiveStreamStatus[2] == 2 ? Brushes.Gold : Brushes.White;

        // Helper for callers that need to look up by index at runtime
        // (e.g. when the LCO tile binding is built dynamically per stream slot).
        public IBrush GetStreamLabelColor(int index)
        {
            // An out-of-range index gets White instead of throwing.
            if (index < 0 || index >= LiveStreamStatus.Count) return Brushes.White;
            return LiveStreamStatus[index] == 2 ? Brushes.Gold : Brushes.White;
        }

        // Pushes a fresh label-color value to bindings after the LiveStreamStatus
        // entry for the given index has been updated.
        public void NotifyLiveStreamStatusChanged(int index)
        {
            // Indices other than 0..2 raise nothing.
            switch (index)
            {
                case 0: OnPropertyChanged(nameof(Stream0LabelColor)); break;
                case 1: OnPropertyChanged(nameof(Stream1LabelColor)); break;
                case 2: OnPropertyChanged(nameof(Stream2LabelColor)); break;
            }
        }

        // Resets the button order to whatever the currently-loaded device ships with.
        // Triggered by the "Reset To Default" button in Input Select.
        public void ResetDeviceButtonOrder()
        {
            // There is nothing to restore until a default has been captured. Only ids present in
            // both the default and the current buttons are kept, each with its current InputDef
            // and therefore its current label. The whole reset happens in one scope, so it causes
            // one rebuild.
            if (_defaultInputOrder.Count == 0) return;

            var byId = DeviceButtonOrder.ToDictionary(d => d.Value);
            using (BeginButtonOrderUpdate())
            {
                DeviceButtonOrder.Clear();
                foreach (var id in _defaultInputOrder)
                    if (byId.TryGetValue(id, out var def)) DeviceButtonOrder.Add(def);
            }
        }

        /// <summary>
        /// Creating a scope increments the owner's depth. Dispose runs only once, guarded by
        /// _disposed, so a double dispose cannot decrement twice. Only the outermost dispose with a
        /// pending change clears the flag and then runs ApplyButtonOrderChanged.
        /// </summary>
        private sealed class ButtonOrderUpdateScope : IDisposable
        {
            private readonly MainViewModel _owner;
            private bool _disposed;
            public ButtonOrderUpdateScope(MainViewModel owner)
            {
                _owner = owner;
                _owner._buttonOrderUpdateDepth++;
            }
            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                if (--_owner._buttonOrderUpdateDepth > 0) return;
                if (!_owner._buttonOrderChangePending) return;
                _owner._buttonOrderChangePending = false;
                _owner.ApplyButtonOrderChanged();
            }
        }
    }
}
