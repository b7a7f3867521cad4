/*
 * Translates panel actions into JSON command strings handed to the injected send delegate, and
 * folds the device's replies back into per-camera arrays and bindable properties. HandleMessage is
 * the single way in for device input: it flattens each message's value into leaf elements and
 * dispatches by id into helpers that update preset masks, connection info, zoom speeds, the active
 * camera, discovery results and the three scaling windows, then raise change notifications. The
 * _applying flag marks programmatic refreshes, so setters that would otherwise send a command only
 * store their value while it is set. Joystick and scaling changes are throttled by 60 ms
 * dispatcher timers, and device echoes are ignored for EchoHoldMs after a local change so controls
 * don't jump back. RequestAll is meant to run once the link is up, and Dispose when the window
 * closes, so moves stop, pending values land and edit modes this panel turned on are switched off.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace PelbeVel;

/// <summary>
/// View-model for the PTZ camera controls panel. It translates button
/// clicks into the GoStream WebSocket protocol and updates itself from
/// the messages the device sends back (`ptz…` and `hdmiScal…` ids).
/// </summary>
public sealed class PtzViewModel : INotifyPropertyChanged, IDisposable {
    /// <summary>
    /// Camera indexes 0..9 go on the wire zero-based; every per-camera array below is sized by this
    /// count.
    /// </summary>
    public const int CameraCount = 10;
    /// <summary>
    /// A preset index is also its bit position in a camera's saved-slot mask, tested with 1L
    /// &lt;&lt; preset, so this count must stay below 64.
    /// </summary>
    public const int PresetCount = 10;

    /// <summary>Cameras at this index and above are HDMI-scaling windows.</summary>
    public const int FirstScalingCamera = 7;
    /// <summary>
    /// FirstScalingCamera plus this count equals CameraCount, and the scaling arrays are indexed by
    /// camera minus FirstScalingCamera.
    /// </summary>
    public const int ScalingCount = 3;

    // Range of the HDMI scaler's size (percent).
    public const double ScalingSizeMin = 50;
    public const double ScalingSizeMax = 100;

    // Range of the HDMI scaler's X/Y position offsets (±).
    public const double ScalingXMax = 16;
    public const double ScalingYMax = 9;

    // Manual pan/tilt speed ranges.
    public const int MaxPanSpeed = 24;
    public const int MaxTiltSpeed = 20;
    /// <summary>
    /// Starting value of the static pan/tilt speed; it lies inside both the pan and the tilt range.
    /// </summary>
    public const int DefaultSpeed = 9;

    // Zoom speed range is 0..MaxZoomSpeed.
    public const int MaxZoomSpeed = 7;

    // Joystick deflections below this are ignored.
    public const double JoystickDeadZone = 0.15;

    // A wheel notch keeps the zoom running for this long.
    private const int WheelZoomHoldMs = 250;

    // Device type that supports PTZ control.
    private const int SupportedDeviceType = 20;

    /// <summary>
    /// Transport for each JSON command; Send discards the returned Task, so commands are
    /// fire-and-forget and their completion is never observed here.
    /// </summary>
    private readonly Func<string, Task> _send;

    /// <summary>
    /// Changed only through the IsSupported setter, which UpdateSupport drives from the reported
    /// device type.
    /// </summary>
    private bool _isSupported;
    /// <summary>
    /// True from a record start until its stop; while set, preset selection is locked and Add and
    /// Run are disabled, leaving only Save.
    /// </summary>
    private bool _isRecording;

    // Saved-slot bitmask per camera and the preset last run on each camera.
    private readonly long[] _presetMasks = new long[CameraCount];
    /// <summary>
    /// -1 means no preset has been run on that camera from this panel or confirmed by it yet.
    /// </summary>
    private readonly int[] _presetRun = Enumerable.Repeat(-1, CameraCount).ToArray();

    // Manual pan/tilt speed, shared by the buttons and the joystick.
    private static int s_panTiltSpeed = DefaultSpeed;

    // Per-camera info (protocol, IP, port, name, URL) and per-camera zoom
    // speed (−1 until the device has reported it).
    private readonly (string Protocol, string Ip, int Port, string Name, string Url)?[] _infos = new (string, string, int, string, string)?[CameraCount];
    /// <summary>
    /// -1 until the device reports a camera's zoom speed; the ZoomSpeed setter refuses to send
    /// while it is still unknown.
    /// </summary>
    private readonly int[] _zoomSpeeds = Enumerable.Repeat(-1, CameraCount).ToArray();
    /// <summary>
    /// TickCount64 of the last local zoom speed change per camera, used to ignore device echoes for
    /// EchoHoldMs afterwards.
    /// </summary>
    private readonly long[] _zoomSpeedLocalTick = new long[CameraCount];

    // Cameras found by discovery ("ptzList" reply).
    private readonly List<PtzFoundCamera> _foundCameras = new();

    private int _selectedCamera = -1;  // panel's target (sent to the device)
    private int _activeCamera = -1;    // device's ptzSelect
    private int _selectedPreset = -1;  // panel's target for preset actions
    private string _ipAddress = "";
    private string _portText = "";
    private string _cameraName = "";
    private string _url = "";
    private string? _protocol;
    private PtzFoundCamera? _selectedFoundCamera;
    private bool _applying;           // guards the two-way sync of the settings

    // The three HDMI-scaling windows (cameras 8-10 in the panel, 7-9 in
    // the protocol).
    private readonly double[] _scalingSize = { 100, 100, 100 };    // percent
    private readonly double[] _scalingX = new double[ScalingCount];
    private readonly double[] _scalingY = new double[ScalingCount];
    /// <summary>
    /// Mirrors the device's edit flag per window, whichever side turned it on.
    /// </summary>
    private readonly bool[] _scalingEdit = new bool[ScalingCount];
    private readonly int[] _scalingPreset = { -1, -1, -1 };        // applied preset per window
    /// <summary>
    /// True only while this panel is the one that switched a window's edit mode on, so leaving the
    /// window or Dispose turns off nothing it didn't start.
    /// </summary>
    private readonly bool[] _editTurnedOnHere = new bool[ScalingCount];

    // Slider drags are sent at most once per ~60 ms.
    private readonly DispatcherTimer _scalingTimer;
    /// <summary>
    /// A set, so repeated changes to the same field between timer ticks collapse into one send of
    /// the latest value.
    /// </summary>
    private readonly HashSet<(string Id, int Index)> _pendingScaling = new();
    /// <summary>
    /// Time of the last local change per (id, window); a device value for that key is ignored until
    /// EchoHoldMs have passed.
    /// </summary>
    private readonly Dictionary<(string Id, int Index), long> _scalingLocalTick = new();
    /// <summary>
    /// Shared by the zoom speed and the scaling echo checks.
    /// </summary>
    private const long EchoHoldMs = 500;

    // Pending manual pan/tilt speeds, sent latest-only every 60 ms.
    private readonly DispatcherTimer _joystickTimer;
    /// <summary>
    /// Last pan/tilt actually sent; duplicates are skipped against it, and StopPanTilt only sends a
    /// stop when it isn't (0, 0).
    /// </summary>
    private (int Pan, int Tilt) _lastPanTilt;
    /// <summary>
    /// Latest joystick value waiting for the next 60 ms tick; replaced, not queued, on each
    /// joystick move.
    /// </summary>
    private (int Pan, int Tilt) _pendingPanTilt;

    /// <summary>
    /// True between a zoom start and its stop, so StopZoom sends at most one stop per start.
    /// </summary>
    private bool _zooming;
    private bool _zoomTele;
    /// <summary>
    /// Restarted on every wheel notch, so it only fires once the notches pause for WheelZoomHoldMs.
    /// </summary>
    private readonly DispatcherTimer _wheelZoomTimer;

    /// <summary>
    /// One-shot switch: the next preset cell click records instead of running, then it is disarmed.
    /// </summary>
    private bool _storeArmed;
    /// <summary>
    /// A preset action held back until the device confirms the camera switch it needs.
    /// </summary>
    private (int Camera, int Preset, bool Store)? _pendingAction;
    /// <summary>
    /// Time the pending action was queued; SetActiveCamera drops it once PendingActionMs have
    /// passed.
    /// </summary>
    private long _pendingActionTick;
    private const long PendingActionMs = 2000;

    private string _presetNameText = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Cameras 7-9 are the HDMI-scaling windows.</summary>
    public bool IsScalingSelected => _selectedCamera >= FirstScalingCamera;

    /// <summary>Camera connection fields only exist for the seven
    /// connectable cameras; a scaling window has its own settings block.</summary>
    public bool IsCameraSettingsVisible => !IsScalingSelected;

    /// <summary>
    /// Example: selected camera 8 gives ScalingIndex 1 and the title "HDMI Scaling 2 (Cam 9)".
    /// </summary>
    public string ScalingTitle => !IsScalingSelected
        ? "" : $"HDMI Scaling {ScalingIndex + 1} (Cam {FirstScalingCamera + ScalingIndex + 1})";

    /// <summary>
    /// -1 when no camera is selected or a connectable camera (0..6) is.
    /// </summary>
    private int ScalingIndex => IsScalingSelected ? _selectedCamera - FirstScalingCamera : -1;

    public double ScalingSize {
        // With no window selected, the getters return neutral values (full size, centred) instead
        // of reading an array.
        get => ScalingIndex < 0 ? ScalingSizeMax : _scalingSize[ScalingIndex];
        // Size is clamped and rounded to a whole percent, e.g. 73.6 becomes 74 and 120 becomes
        // 100; X and Y keep one decimal, e.g. 20 becomes 16.
        set => SetScaling("hdmiScalingSize", _scalingSize,
            Math.Round(Math.Clamp(value, ScalingSizeMin, ScalingSizeMax)));
    }
    public double ScalingX {
        get => ScalingIndex < 0 ? 0 : _scalingX[ScalingIndex];
        set => SetScaling("hdmiScalingXPosition", _scalingX,
            Math.Round(Math.Clamp(value, -ScalingXMax, ScalingXMax), 1));
    }
    public double ScalingY {
        get => ScalingIndex < 0 ? 0 : _scalingY[ScalingIndex];
        set => SetScaling("hdmiScalingYPosition", _scalingY,
            Math.Round(Math.Clamp(value, -ScalingYMax, ScalingYMax), 1));
    }
    // ±1 wheel steps from the scaling spinners: 1 % for the size, 0.1 for X/Y.
    public void StepScaling(string field, int steps) {
        // Steps go through the property setters, so the same clamping and sending apply as for a
        // slider drag.
        if (ScalingIndex < 0 || steps == 0) return;
        if (field == "Size") ScalingSize += steps;
        else if (field == "X") ScalingX = Math.Round(ScalingX + steps * 0.1, 1);
        else if (field == "Y") ScalingY = Math.Round(ScalingY + steps * 0.1, 1);
    }
    /// <summary>
    /// Edit mode for the selected scaling window; turned off again when
    /// this panel turned it on and the panel leaves the window or closes.
    /// </summary>
    public bool ScalingEdit {
        get => ScalingIndex >= 0 && _scalingEdit[ScalingIndex];
        set {
            var index = ScalingIndex;
            // No window selected or no change: nothing is stored or sent.
            if (index < 0 || _scalingEdit[index] == value) return;
            _scalingEdit[index] = value;
            Changed(nameof(ScalingEdit));
            // During a refresh or a device update only the state is stored; a user toggle records
            // who turned it on (or clears that on off) and sends it.
            if (!_applying) {
                _editTurnedOnHere[index] = value;
                SendScalingEdit(index, value);
            }
        }
    }

    // The size/X/Y boxes echo the values above, committed on Enter /
    // focus loss and left as typed otherwise.
    private string _scalingSizeText = "";
    private string _scalingXText = "";
    private string _scalingYText = "";
    public string ScalingSizeText {
        get => _scalingSizeText;
        // A null from the binding is stored as "", so later parsing never sees null.
        set { if (_scalingSizeText != value) { _scalingSizeText = value ?? ""; Changed(nameof(ScalingSizeText)); } }
    }
    public string ScalingXText {
        get => _scalingXText;
        set { if (_scalingXText != value) { _scalingXText = value ?? ""; Changed(nameof(ScalingXText)); } }
    }
    public string ScalingYText {
        get => _scalingYText;
        set { if (_scalingYText != value) { _scalingYText = value ?? ""; Changed(nameof(ScalingYText)); } }
    }

    public int PanTiltSpeed {
        get => s_panTiltSpeed;
        set {
            // Clamped to 1..MaxPanSpeed; tilt commands further cap it at MaxTiltSpeed where they
            // are built. The backing field is static, so every instance shares one speed.
            var clamped = Math.Clamp(value, 1, MaxPanSpeed);
            if (s_panTiltSpeed == clamped) return;
            s_panTiltSpeed = clamped;
            Changed(nameof(PanTiltSpeed));
        }
    }

    /// <summary>Zoom max speed for the active camera (0-7); stored per
    /// camera on the device.</summary>
    public int ZoomSpeed {
        // Shows MaxZoomSpeed until the active camera's speed is known.
        get => _activeCamera < 0 || _zoomSpeeds[_activeCamera] < 0 ? MaxZoomSpeed : _zoomSpeeds[_activeCamera];
        set {
            int camera = _activeCamera;
            int speed = Math.Clamp(value, 0, MaxZoomSpeed);
            // No active camera, speed not reported yet, or unchanged: nothing is stored or sent.
            if (camera < 0 || _zoomSpeeds[camera] < 0 || _zoomSpeeds[camera] == speed) return;
            _zoomSpeeds[camera] = speed;
            // Starts the echo hold, so a device reply carrying the old speed can't overwrite this
            // one.
            _zoomSpeedLocalTick[camera] = Environment.TickCount64;
            Changed(nameof(ZoomSpeed));
            // The value is [camera, speed], e.g. [2,5] sets camera 3 in the panel to speed 5.
            Send($"{{\"id\":\"ptzZoomSpeed\",\"type\":\"set\",\"value\":[{camera},{speed}]}}");
        }
    }

    /// <summary>The active camera's zoom speed is known.</summary>
    public bool CanSetZoomSpeed => CanMove && _zoomSpeeds[_activeCamera] >= 0;

    /// <summary>Transport protocol of the selected camera — picking one
    /// sends this camera's whole info record.</summary>
    public string? Protocol {
        get => _protocol;
        set {
            if (_protocol == value) return;
            _protocol = value;
            Changed();
            // A user pick sends the whole record at once; a null (cleared combo) and programmatic
            // updates under _applying only store.
            if (!_applying && value != null) CommitInfo();
        }
    }

    public string IpAddress {
        get => _ipAddress;
        // IP, port, name and URL only hold text; nothing is sent until CommitInfo runs.
        set { if (_ipAddress != value) { _ipAddress = value ?? ""; Changed(); } }
    }

    public string PortText {
        get => _portText;
        set { if (_portText != value) { _portText = value ?? ""; Changed(); } }
    }

    public string CameraName {
        get => _cameraName;
        set { if (_cameraName != value) { _cameraName = value ?? ""; Changed(); } }
    }

    public string Url {
        get => _url;
        set { if (_url != value) { _url = value ?? ""; Changed(); } }
    }

    public PtzFoundCamera? SelectedFoundCamera {
        get => _selectedFoundCamera;
        set {
            if (_selectedFoundCamera == value) return;
            _selectedFoundCamera = value;
            Changed();
            // A pick from the discovery list fills the fields and protocol
            // and sends the camera's info record.
            if (_applying || value == null || !CanEditCameraInfo) return;
            // _applying suppresses the Protocol setter's own CommitInfo, so the record goes out
            // once, after every field is filled.
            _applying = true;
            IpAddress = value.Ip;
            PortText = value.Port.ToString(CultureInfo.InvariantCulture);
            // Added first so the combo has the protocol before it is selected.
            EnsureProtocol(value.Protocol);
            Protocol = value.Protocol;
            // Cleared before CommitInfo so the record is actually sent.
            _applying = false;
            CommitInfo();
        }
    }

    /// <summary>
    /// Fixed collections built once in the constructor (the protocol list can grow); later updates
    /// change their items' properties.
    /// </summary>
    public ObservableCollection<PtzCameraButton> Cameras { get; } = new();
    public ObservableCollection<PtzPresetButton> Presets { get; } = new();
    public ObservableCollection<string> Protocols { get; } = new();
    public ObservableCollection<PtzMatrixRow> MatrixRows { get; } = new();
    public ObservableCollection<PtzFoundCamera> CameraList { get; } = new();

    public PtzViewModel(Func<string, Task> send) {
        _send = send;
        for (var i = 0; i < CameraCount; i++) {
            Cameras.Add(new PtzCameraButton(i));
        }
        for (var i = 0; i < PresetCount; i++) {
            Presets.Add(new PtzPresetButton(i));
        }
        // Presets tab: one row per camera.
        foreach (var camera in Cameras) {
            // One row per camera button with PresetCount cells; RefreshMatrix keeps the cells'
            // names and flags current.
            MatrixRows.Add(new PtzMatrixRow(camera, PresetCount));
        }

        // Starting protocol choices; protocols the device reports are appended later by
        // EnsureProtocol.
        foreach (var protocol in new[] { "PTZ Optics Visca UDP", "NDI", "Sony VISCA over IP" }) {
            Protocols.Add(protocol);
        }

        // Joystick and scaling sends are throttled to one per 60 ms.
        _joystickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        // Both timers start only on the first change and tick until their flush finds nothing new.
        _joystickTimer.Tick += (_, _) => FlushJoystick();
        _scalingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        _scalingTimer.Tick += (_, _) => FlushScaling();

        // Wheel zoom stops once no notch has arrived for WheelZoomHoldMs.
        _wheelZoomTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(WheelZoomHoldMs) };
        // Stopped before StopZoom so it fires once per pause in the notches.
        _wheelZoomTimer.Tick += (_, _) => {
            _wheelZoomTimer.Stop();
            StopZoom();
        };

        // Sets the starting support state from the current device type.
        UpdateSupport();
    }

    public bool IsSupported {
        get => _isSupported;
        private set {
            if (_isSupported == value) return;
            _isSupported = value;
            Changed(nameof(IsSupported));
            Changed(nameof(IsNotSupported));
            // Every Can… flag depends on support, so all are re-raised.
            RefreshCommandStates();
        }
    }

    public bool IsNotSupported => !_isSupported;

    /// <summary>Camera the panel will send to the device (0-9).</summary>
    public int SelectedCamera => _selectedCamera;

    /// <summary>Camera the device has selected (0-9, -1 when none).</summary>
    public int ActiveCamera => _activeCamera;

    public bool HasSelectedCamera => _selectedCamera >= 0;

    /// <summary>
    /// Only cameras 0..6 have connection info; 7..9 are scaling windows.
    /// </summary>
    public bool CanEditCameraInfo => _selectedCamera >= 0 && _selectedCamera < FirstScalingCamera;

    /// <summary>
    /// Connect depends on the panel's selection, while the move and preset commands depend on the
    /// device's active camera.
    /// </summary>
    public bool CanConnect => _isSupported && _selectedCamera >= 0;

    public bool CanAdd => _isSupported && _activeCamera >= 0 && _selectedPreset >= 0 && !_isRecording;

    public bool CanSave => _isSupported && _isRecording;

    /// <summary>
    /// Running also needs the selected slot's bit set in the active camera's saved-slot mask.
    /// </summary>
    public bool CanRun => _isSupported && _activeCamera >= 0 && _selectedPreset >= 0 && !_isRecording
        && IsPresetSaved(_selectedPreset);

    public bool CanMove => _isSupported && _activeCamera >= 0;

    /// <summary>
    /// Asks for the device's current state (selection, camera info,
    /// presets, zoom speeds, recording preset, discovered cameras and the
    /// scaling windows).
    /// </summary>
    public void RequestAll() {
        // Re-checked first because the device type may have changed since construction.
        UpdateSupport();
        if (!_isSupported) return;
        // Replies come back through HandleMessage; none of these calls waits for them.
        Send("{\"id\":\"ptzSelect\",\"type\":\"get\"}");
        for (int i = 0; i < CameraCount; i++) {
            Send($"{{\"id\":\"ptzInfo\",\"type\":\"get\",\"value\":[{i}]}}");
            Send($"{{\"id\":\"ptzPreset\",\"type\":\"get\",\"value\":[{i}]}}");
            Send($"{{\"id\":\"ptzZoomSpeed\",\"type\":\"get\",\"value\":[{i}]}}");
        }
        Send("{\"id\":\"ptzPresetRecordIndex\",\"type\":\"get\"}");
        // Starts discovery, whose results arrive as ptzList; Dispose sends the matching
        // ptzSearchEnd.
        Send("{\"id\":\"ptzSearchBegin\",\"type\":\"set\",\"value\":[]}");
        // Five ids for each of the three windows, so fifteen requests, each carrying the window
        // index 0..2.
        for (int i = 0; i < ScalingCount; i++) {
            foreach (var id in new[] { "hdmiScalingSize", "hdmiScalingXPosition",
                     "hdmiScalingYPosition", "hdmiScalingEdit", "hdmiScalerPreset" }) {
                Send($"{{\"id\":\"{id}\",\"type\":\"get\",\"value\":[{i}]}}");
            }
        }
    }

    public void UpdateSupport() {
        // Only the one device type enables the panel; every other type leaves all commands
        // disabled.
        IsSupported = DeviceCapabilities.IsKnown && MultiSourceViewModel.DeviceType == SupportedDeviceType;
    }

    /// <summary>Switches the panel (no command is sent until Connect).</summary>
    public void SelectCamera(int index) {
        // Out-of-range indexes are ignored without changing the selection.
        if (index < 0 || index >= CameraCount) return;
        var leftScaling = ScalingIndex;
        // Moving off a scaling window turns off its edit mode if this panel turned it on; clicking
        // the same window again keeps it.
        if (leftScaling >= 0 && index != _selectedCamera) TurnOffScalingEdit(leftScaling);
        _selectedCamera = index;
        foreach (var camera in Cameras) {
            camera.IsSelected = camera.Index == index;
        }
        // Fills the connection fields (blank for scaling windows, which have no info), then
        // RefreshScalingView shows or hides the scaling block for the new selection.
        ShowCameraInfo();
        RefreshScalingView();
        Changed(nameof(SelectedCamera));
        RefreshCommandStates();
    }

    /// <summary>
    /// Commits the three scaling-settings boxes (Enter / focus loss); each
    /// valid entry goes through its property setter and the boxes are
    /// rewritten either way, dropping invalid entries.
    /// </summary>
    public void CommitScalingText() {
        if (ScalingIndex < 0) return;
        // Unparsable boxes are skipped; valid ones are clamped and rounded by their setters, e.g.
        // "12,34" in X becomes 12.3. All three are read first, since each setter rewrites the boxes.
        var (size, x, y) = (ParseScaling(ScalingSizeText), ParseScaling(ScalingXText), ParseScaling(ScalingYText));
        if (size is { } s) ScalingSize = s;
        if (x is { } xv) ScalingX = xv;
        if (y is { } yv) ScalingY = yv;
        // Rewrites all three boxes, so an invalid entry like "abc" falls back to the current
        // value.
        RefreshScalingView();
    }

    /// <summary>Escape in the settings boxes: back to the current values.</summary>
    public void ResetScalingText() => RefreshScalingView();

    public void Connect() {
        if (!CanConnect) return;
        // Asks the device to switch; the panel's active camera only changes when the ptzSelect
        // reply arrives.
        Send($"{{\"id\":\"ptzSelect\",\"type\":\"set\",\"value\":[{_selectedCamera}]}}");
    }

    /// <summary>Switches the panel (no command is sent until Add/Save/Run).</summary>
    public void SelectPreset(int index) {
        // Selection is locked while recording so the slot being recorded can't change under the
        // user.
        if (_isRecording || index < 0 || index >= PresetCount) return;
        _selectedPreset = index;
        foreach (var preset in Presets) {
            preset.IsSelected = preset.Index == index;
        }
        // Refreshes the name box for the new slot, then the command states that depend on it.
        RefreshPresetNames();
        RefreshCommandStates();
    }

    // Presets are named locally per (camera, preset index): the name box
    // edits the active camera's selected preset; the Presets tab edits
    // any camera's names.

    public void AddPreset() {
        if (!CanAdd) return;
        // Recording goes into the selected slot on the device's active camera.
        Send($"{{\"id\":\"ptzPresetRecord\",\"type\":\"set\",\"value\":[{_selectedPreset}]}}");
        // Makes Save the only preset command until the stop is sent.
        SetRecording(true);
    }

    public void SavePreset() {
        if (!CanSave) return;
        Send("{\"id\":\"ptzPresetRecordStop\",\"type\":\"set\",\"value\":[]}");
        SetRecording(false);
        // Re-read the camera's saved-slot mask shortly after the stop.
        var camera = _activeCamera;
        if (camera >= 0) {
            DispatcherTimer.RunOnce(() => Send($"{{\"id\":\"ptzPreset\",\"type\":\"get\",\"value\":[{camera}]}}"),
                TimeSpan.FromMilliseconds(300));
        }
    }

    public void RunPreset() {
        if (!CanRun) return;
        Send($"{{\"id\":\"ptzPresetRun\",\"type\":\"set\",\"value\":[{_selectedPreset}]}}");
        // CanRun guaranteed an active camera, so the index is in range; the run is recorded
        // locally without waiting for the device.
        _presetRun[_activeCamera] = _selectedPreset;
        RefreshMatrix();
    }

    // Buttons: a full-speed move on press. Up/down clamp at MaxTiltSpeed
    // while left/right use the full pan range.
    public void StartPanTilt(int panDirection, int tiltDirection) {
        if (!CanMove) return;
        // Stops the joystick timer so a pending joystick value can't override the button move.
        _joystickTimer.Stop();
        // Example: at speed 22, right sends pan 22 and up sends tilt 20, because tilt is capped at
        // MaxTiltSpeed.
        SendPanTilt(panDirection * PanTiltSpeed, tiltDirection * Math.Min(PanTiltSpeed, MaxTiltSpeed));
    }

    public void StopPanTilt() {
        _joystickTimer.Stop();
        // Cleared so a later joystick flush can't restart the motion.
        _pendingPanTilt = (0, 0);
        // A stop goes out only if the last command moved the camera, so repeated releases don't
        // repeat stops.
        if (_lastPanTilt != (0, 0)) SendPanTilt(0, 0);
    }

    // Joystick: the (−1,1) deflection maps into 1..max (squared unless
    // linear); values go out at most every ~60 ms.
    public void SetJoystick(double x, double y, bool linear = false) {
        if (!CanMove) return;
        // Pan uses the full speed and tilt the capped one, both reduced by the joystick curve.
        _pendingPanTilt = (JoystickSpeed(x, PanTiltSpeed, linear),
                           JoystickSpeed(y, Math.Min(PanTiltSpeed, MaxTiltSpeed), linear));
        // The first deflection goes out immediately; later ones wait for the timer, and
        // FlushJoystick skips unchanged values.
        if (!_joystickTimer.IsEnabled) {
            FlushJoystick();
            _joystickTimer.Start();
        }
    }

    public void Home() {
        // Sent only with an active camera; the value array is empty.
        if (CanMove) Send("{\"id\":\"ptzPanTiltHome\",\"type\":\"set\",\"value\":[]}");
    }

    /// <summary>
    /// Start continuous zoom (0 in, 1 out). Pair with StopZoom.
    /// </summary>
    public void StartZoom(bool tele) {
        if (!CanMove) return;
        // Stops a wheel timeout that could otherwise end this held zoom early.
        _wheelZoomTimer.Stop();
        _zooming = true;
        _zoomTele = tele;
        // The wire value is 0 for tele and 1 for wide.
        Send($"{{\"id\":\"ptzZoomStart\",\"type\":\"set\",\"value\":[{(tele ? 0 : 1)}]}}");
    }

    public void StopZoom() {
        // Without a start since the last stop there is nothing to stop, so releases and timer
        // ticks can call this freely.
        if (!_zooming) return;
        _zooming = false;
        Send("{\"id\":\"ptzZoomStop\",\"type\":\"set\",\"value\":[]}");
    }

    /// <summary>
    /// Mouse-wheel zoom: each notch keeps the zoom running in its
    /// direction; it stops WheelZoomHoldMs after the last notch.
    /// </summary>
    public void WheelZoom(bool tele) {
        if (!CanMove) return;
        // Reversing the wheel sends a stop before the start in the new direction.
        if (_zooming && _zoomTele != tele) StopZoom();
        if (!_zooming) StartZoom(tele);
        // Stop then Start restarts the hold period from this notch.
        _wheelZoomTimer.Stop();
        _wheelZoomTimer.Start();
    }

    public void SelectAndRunPreset(int index) {
        SelectPreset(index);
        // SelectPreset does nothing while recording, so the run only happens if the selection
        // took; RunPreset then checks CanRun itself.
        if (_selectedPreset == index) RunPreset();
    }

    /// <summary>
    /// Naming needs an active camera because names are keyed by (active camera, selected preset).
    /// </summary>
    public bool CanEditPresetName => _isSupported && _activeCamera >= 0 && _selectedPreset >= 0;

    public string PresetNameText {
        get => _presetNameText;
        set { if (_presetNameText != value) { _presetNameText = value ?? ""; Changed(); } }
    }

    /// <summary>Edits the active camera's selected preset name locally
    /// (Enter / focus loss on the name box).</summary>
    public void CommitPresetName() {
        if (!CanEditPresetName) return;
        var key = (_activeCamera, _selectedPreset);
        // Names live in a static dictionary shared by every instance.
        var names = PresetNames;
        var name = _presetNameText.Trim();
        // A missing entry leaves current null, treated as "".
        names.TryGetValue(key, out var current);
        // Unchanged after trimming: nothing is stored or saved.
        if ((current ?? "") == name) return;
        // An empty name deletes the entry instead of storing "".
        if (name.Length == 0) names.Remove(key);
        else names[key] = name;
        SavePresetNames();
        // Refreshes the preset buttons, the name box and the matrix.
        RefreshPresetNames();
    }

    /// <summary>A (camera, preset) name — "" when unnamed.</summary>
    public static string GetPresetName(int camera, int preset)
        => PresetNames.TryGetValue((camera, preset), out var name) ? name : "";

    /// <summary>Sets a (camera, preset) name from the Presets tab's name cell.</summary>
    public void SetPresetName(int camera, int preset, string name) {
        // Out-of-range coordinates are ignored, since the matrix only has CameraCount by
        // PresetCount cells.
        if (camera < 0 || camera >= CameraCount || preset < 0 || preset >= PresetCount) return;
        // Trimmed like the name box; an empty result removes the name.
        name = name.Trim();
        var names = PresetNames;
        names.TryGetValue((camera, preset), out var current);
        if ((current ?? "") == name) return;
        if (name.Length == 0) names.Remove((camera, preset));
        else names[(camera, preset)] = name;
        SavePresetNames();
        RefreshPresetNames();
    }

    /// <summary>Escape in the name box: back to the stored name.</summary>
    public void ResetPresetName() => RefreshPresetNames();

    /// <summary>
    /// Sends the selected camera's whole info record, not just the
    /// changed field. Called on Enter / focus loss in the name, IP and
    /// port boxes.
    /// </summary>
    public void CommitInfo() {
        // Runs for connectable cameras only, and only when the device type is supported.
        if (!_isSupported || !CanEditCameraInfo) return;
        var info = _infos[_selectedCamera];
        // The port must parse as an invariant integer in 0..65535; anything else reverts all
        // fields, not only the port.
        if (!int.TryParse(PortText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var port)
            || port < 0 || port > 65535) {
            // Invalid port: drop the edit, re-show what the device knows.
            ShowCameraInfo();
            return;
        }
        // Falls back from the chosen protocol to the stored one, then to the first listed, then
        // "".
        var protocol = Protocol ?? info?.Protocol ?? Protocols.FirstOrDefault() ?? "";
        // IP and URL are trimmed; the name is sent as typed.
        var value = (protocol, IpAddress.Trim(), port, CameraName, Url.Trim());
        // Nullable tuple equality compares all five fields, so an unchanged record is not resent.
        if (info == value) return;   // unchanged — nothing to send
        // Stored before sending, so the field display and the found-camera list reflect it at
        // once.
        _infos[_selectedCamera] = value;
        // Built with Utf8JsonWriter so user text is escaped; the value is [camera, protocol, ip,
        // port, name, url].
        Send(BuildSet("ptzInfo", writer => {
            writer.WriteNumberValue(_selectedCamera);
            writer.WriteStringValue(value.protocol);
            writer.WriteStringValue(value.Item2);
            writer.WriteNumberValue(value.Item3);
            writer.WriteStringValue(value.Item4);
            writer.WriteStringValue(value.Item5);
        }));
        // Rebuilt so the new address appears in, and is selected from, the found-camera list.
        RebuildCameraList();
    }

    /// <summary>Store armed for the next preset cell click.</summary>
    public bool IsStoreArmed
    {
        get => _storeArmed;
        set { if (_storeArmed != value) { _storeArmed = value; Changed(); } }
    }

    /// <summary>
    /// Example: a camera with a caption shows "label · caption"; without one, just the label.
    /// </summary>
    public string ActiveCameraTitle => _activeCamera < 0 ? "no camera connected"
        : Cameras[_activeCamera].Caption.Length > 0 ? Cameras[_activeCamera].Label + " · " + Cameras[_activeCamera].Caption : Cameras[_activeCamera].Label;
    public string PresetsTitle => "Presets · " + ActiveCameraTitle;
    public string MoveTitle => "Move · " + ActiveCameraTitle;

    /// <summary>
    /// Selects the camera on the panel and on the device; cancels any
    /// preset action still waiting for a camera switch.
    /// </summary>
    public void SwitchCamera(int index) {
        if (!_isSupported || index < 0 || index >= CameraCount) return;
        // Dropped first so a deferred preset action can't run on the camera chosen here.
        _pendingAction = null;
        SelectCamera(index);
        Send($"{{\"id\":\"ptzSelect\",\"type\":\"set\",\"value\":[{index}]}}");
    }

    /// <summary>
    /// Preset cell: with store off and the preset saved, run it; with
    /// store armed, record the camera's current position into the preset
    /// and re-read the camera's saved-slot mask. On another camera, the
    /// device is switched first and the action runs once it reports the
    /// switch (within PendingActionMs).
    /// </summary>
    public void PresetAction(int camera, int preset) {
        if (!_isSupported) return;
        if (camera < 0 || camera >= CameraCount || preset < 0 || preset >= PresetCount) return;
        // Read before disarming, since IsStoreArmed is cleared on every accepted click.
        var store = _storeArmed;
        // Running needs a saved slot; storing may target an empty one.
        if (!store && !IsPresetSavedOn(camera, preset)) return;
        IsStoreArmed = false;
        // Same camera as the device: act now with no switch.
        if (camera == _activeCamera) {
            RunPresetAction(camera, preset, store);
            return;
        }
        // On another camera, select it in the panel, remember the action and ask the device to
        // switch; SetActiveCamera runs it when the reply arrives within PendingActionMs.
        SelectCamera(camera);
        _pendingAction = (camera, preset, store);
        _pendingActionTick = Environment.TickCount64;
        Send($"{{\"id\":\"ptzSelect\",\"type\":\"set\",\"value\":[{camera}]}}");
    }

    private void RunPresetAction(int camera, int preset, bool store) {
        if (store) {
            // Storing records then stops 200 ms later, and at 500 ms re-reads the mask so the new
            // slot shows as saved.
            Send($"{{\"id\":\"ptzPresetRecord\",\"type\":\"set\",\"value\":[{preset}]}}");
            DispatcherTimer.RunOnce(() => Send("{\"id\":\"ptzPresetRecordStop\",\"type\":\"set\",\"value\":[]}"),
                TimeSpan.FromMilliseconds(200));
            DispatcherTimer.RunOnce(() => Send($"{{\"id\":\"ptzPreset\",\"type\":\"get\",\"value\":[{camera}]}}"),
                TimeSpan.FromMilliseconds(500));
        } else {
            Send($"{{\"id\":\"ptzPresetRun\",\"type\":\"set\",\"value\":[{preset}]}}");
        }
        // Set for both a store and a run, so the cell is marked as the camera's last preset either
        // way.
        _presetRun[camera] = preset;
        RefreshPresets();
    }

    /// <summary>
    /// Example: preset 3 is saved when bit 3 (value 8) of the camera's mask is set.
    /// </summary>
    private bool IsPresetSavedOn(int camera, int preset)
        => camera >= 0 && preset >= 0 && (_presetMasks[camera] & (1L << preset)) != 0;

    /// <summary>A scaling window's applied preset, otherwise the camera's
    /// last-run preset.</summary>
    private int LastRunOf(int camera)
        => camera >= FirstScalingCamera && _scalingPreset[camera - FirstScalingCamera] >= 0
            ? _scalingPreset[camera - FirstScalingCamera]
            : camera < 0 ? -1 : _presetRun[camera];

    private void RefreshMatrix() {
        var names = PresetNames;
        foreach (var row in MatrixRows) {
            var camera = row.Camera.Index;
            // The active camera's cell is marked active; other cameras mark their last preset as
            // lastActive.
            var last = LastRunOf(camera);
            // Only scaling windows have a device-reported applied preset; every other row gets -1,
            // so no cell matches it.
            var scalingApplied = camera >= FirstScalingCamera
                ? _scalingPreset[camera - FirstScalingCamera] : -1;
            foreach (var cell in row.Cells) {
                cell.Update(
                    names.TryGetValue((camera, cell.Preset), out var name) ? name : "",
                    IsPresetSavedOn(camera, cell.Preset),
                    active: camera == _activeCamera && cell.Preset == last,
                    lastActive: camera != _activeCamera && cell.Preset == last,
                    applied: cell.Preset == scalingApplied);
            }
        }
        // The main preset buttons mark the active camera's last preset; none is marked without an
        // active camera.
        var activeLast = LastRunOf(_activeCamera);
        foreach (var preset in Presets) {
            preset.IsLastRun = _activeCamera >= 0 && preset.Index == activeLast;
        }
    }

    /// <summary>Stops in-flight controls, sends pending scaling values,
    /// turns off edit modes this panel turned on and ends the camera
    /// search. Call when the controller window is closed.</summary>
    public void Dispose() {
        // Motion stops first; the wheel timer is stopped before StopZoom so it can't fire after
        // disposal.
        StopPanTilt();
        _wheelZoomTimer.Stop();
        StopZoom();
        _joystickTimer.Stop();
        // Any queued scaling values are sent while the timer still exists.
        FlushScaling();            // land the last scaling drag first
        _scalingTimer.Stop();
        // Turn off edit mode only where this panel turned it on.
        for (var i = 0; i < ScalingCount; i++) TurnOffScalingEdit(i);
        // Ends discovery only when the panel was supported, matching RequestAll, which starts it
        // only then.
        if (_isSupported) Send("{\"id\":\"ptzSearchEnd\",\"type\":\"set\",\"value\":[]}");
    }

    /// <summary>
    /// Applies a device message. Ids this panel doesn't use are ignored.
    /// </summary>
    public void HandleMessage(GoStreamMessage msg) {
        // Ordinal prefix checks skip every unrelated message before any parsing.
        if (!msg.Id.StartsWith("ptz", StringComparison.Ordinal)
            && !msg.Id.StartsWith("hdmiScal", StringComparison.Ordinal)) return;
        // Flattening makes [[1,95]] and [1,95] read the same.
        var elements = Flatten(msg.Value);
        switch (msg.Id) {
            case "hdmiScalingSize" or "hdmiScalingXPosition" or "hdmiScalingYPosition":
                // Needs a window index in 0..2 and a number (or numeric string); anything else is
                // ignored.
                if (elements.Count >= 2 && ReadInt(elements[0]) is { } sc
                    && sc is >= 0 and < ScalingCount && ReadNumber(elements[1]) is { } sv) {
                    ApplyScaling(msg.Id, sc, sv);
                }
                break;
            case "hdmiScalingEdit":
                if (elements.Count >= 2 && ReadInt(elements[0]) is { } ei
                    && ei is >= 0 and < ScalingCount && ReadBool(elements[1]) is { } ev) {
                    // Device state always wins for the edit flag, with no echo hold.
                    _scalingEdit[ei] = ev;
                    // Once the device reports off, this panel has nothing left to turn off later.
                    if (!ev) _editTurnedOnHere[ei] = false;   // already off — nothing to turn off later
                    if (ei == ScalingIndex) Changed(nameof(ScalingEdit));
                }
                break;
            case "hdmiScalerPreset":
                if (elements.Count >= 2 && ReadInt(elements[0]) is { } hi
                    && hi is >= 0 and < ScalingCount
                    && ReadInt(elements[1]) is { } hp) {
                    // The applied preset is stored unvalidated; -1 or any out-of-range value
                    // simply matches no preset button or cell.
                    _scalingPreset[hi] = hp;
                    RefreshPresets();
                }
                break;
            case "ptzSelect":
                // Out-of-range values reach SetActiveCamera, which treats them as no camera.
                if (elements.Count > 0 && ReadInt(elements[0]) is { } ci) SetActiveCamera(ci);
                break;
            case "ptzInfo":
                ApplyInfo(elements);
                break;
            case "ptzZoomSpeed":
                if (elements.Count >= 2 && ReadInt(elements[0]) is { } sCam
                    && sCam is >= 0 and < CameraCount && ReadInt(elements[1]) is { } s) {
                    // Within EchoHoldMs of a local change the reply is skipped; break leaves the
                    // switch without storing it.
                    if (_zoomSpeeds[sCam] >= 0   // local changes win while a set echo is pending
                        && Environment.TickCount64 - _zoomSpeedLocalTick[sCam] < EchoHoldMs) {
                        break;
                    }
                    // Clamped to 0..MaxZoomSpeed; the first report also enables the speed control.
                    _zoomSpeeds[sCam] = Math.Clamp(s, 0, MaxZoomSpeed);
                    if (sCam == _activeCamera) {
                        Changed(nameof(ZoomSpeed));
                        Changed(nameof(CanSetZoomSpeed));
                    }
                }
                break;
            case "ptzPreset":
                if (elements.Count >= 2 && ReadInt(elements[0]) is { } cam
                    && cam is >= 0 and < CameraCount
                    && ReadNumber(elements[1]) is { } mask) {
                    // Read as a double, so numbers and numeric strings both work, then rounded to
                    // the bit mask.
                    _presetMasks[cam] = (long)Math.Round(mask);
                    if (cam == _activeCamera) {
                        // RefreshPresets also reaches RefreshMatrix through RefreshPresetNames, so
                        // both paths update the matrix.
                        RefreshPresets();
                    } else {
                        RefreshMatrix();
                    }
                }
                break;
            case "ptzPresetRecordIndex":
                if (elements.Count > 0 && ReadInt(elements[0]) is { } ri) {
                    // An index in range means the device is recording into that slot: the panel
                    // mirrors the selection and enters recording mode.
                    if (ri >= 0 && ri < PresetCount) {
                        _selectedPreset = ri;
                        foreach (var preset in Presets) {
                            preset.IsSelected = preset.Index == ri;
                        }
                        SetRecording(true);
                    } else {
                        SetRecording(false);
                    }
                }
                break;
            case "ptzList":
                // The whole discovery list is replaced by each ptzList message.
                ApplyFoundCameras(elements);
                break;
        }
    }

    private void SetActiveCamera(int index) {
        // Any out-of-range index means the device has no camera selected.
        if (index < 0 || index >= CameraCount) {
            index = -1;
        }
        _activeCamera = index;
        foreach (var camera in Cameras) {
            camera.IsActive = camera.Index == index;
        }
        // Only an empty panel selection follows the device, so the user's own choice isn't
        // overwritten.
        if (_selectedCamera < 0 && index >= 0) {
            // The panel follows the device's selection until another camera is clicked.
            SelectCamera(index);
        }
        // Fresh mask and zoom speed requests for the new active camera.
        if (index >= 0) {
            Send($"{{\"id\":\"ptzPreset\",\"type\":\"get\",\"value\":[{index}]}}");
            Send($"{{\"id\":\"ptzZoomSpeed\",\"type\":\"get\",\"value\":[{index}]}}");
        }
        RefreshPresets();
        Changed(nameof(ActiveCamera));
        RaiseCameraTitles();
        // A pending action is consumed on any ptzSelect reply; it runs only when the reported
        // camera matches and under 2000 ms have passed, otherwise it is dropped.
        if (_pendingAction is { } pending) {
            _pendingAction = null;
            if (pending.Camera == index && Environment.TickCount64 - _pendingActionTick < PendingActionMs) {
                RunPresetAction(pending.Camera, pending.Preset, pending.Store);
            }
        }
        // Raised so the zoom control shows the new active camera's speed.
        Changed(nameof(ZoomSpeed));
        RefreshCommandStates();
    }

    private void ApplyInfo(IReadOnlyList<JsonElement> elements) {
        // Needs at least camera, protocol, IP and port; name and URL are optional.
        if (elements.Count < 4 || ReadInt(elements[0]) is not { } cam
            || cam < 0 || cam >= CameraCount) return;
        var protocol = ReadText(elements[1]);
        var ip = ReadText(elements[2]);
        // The port may arrive as a number or a numeric string; anything else becomes 0.
        var port = ReadInt(elements[3])
                   ?? (int.TryParse(ReadText(elements[3]), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : 0);
        var name = elements.Count > 4 ? ReadText(elements[4]) : "";
        var url = elements.Count > 5 ? ReadText(elements[5]) : "";
        // Added to the combo so the field can show it.
        EnsureProtocol(protocol);
        _infos[cam] = (protocol, ip, port, name, url);
        // Scaling windows keep a blank button name even if the device reports one.
        Cameras[cam].Name = cam < FirstScalingCamera ? name.Trim() : "";
        if (cam == _activeCamera) RaiseCameraTitles();
        // Only refreshes the fields when the selected camera changed, so edits on another camera
        // aren't overwritten.
        if (cam == _selectedCamera) ShowCameraInfo();
    }

    private void ApplyFoundCameras(IReadOnlyList<JsonElement> elements) {
        var found = new List<PtzFoundCamera>();
        // Elements are read in triples of protocol, name and address; a trailing incomplete triple
        // is ignored.
        for (var i = 0; i + 2 < elements.Count; i += 3) {
            var protocol = ReadText(elements[i]);
            var name = ReadText(elements[i + 1]);
            var address = elements[i + 2];
            // Entries without protocol or name are skipped.
            if (protocol.Length == 0 || name.Length == 0) continue;
            // The third element is either an "ip:port" string or a bare
            // port number paired with the IP in the second.
            if (address.ValueKind == JsonValueKind.String && address.GetString() is { } text && text.Contains(':')) {
                // LastIndexOf splits at the final colon, e.g. "host:1259" gives "host" and 1259;
                // an unparsable port stays 0.
                var colon = text.LastIndexOf(':');
                int.TryParse(text.AsSpan(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var port);
                found.Add(new PtzFoundCamera(protocol, text[..colon], port, $"{name} - {text}"));
            } else if (ReadInt(address) is { } portNumber) {
                found.Add(new PtzFoundCamera(protocol, name, portNumber, $"{name}:{portNumber.ToString(CultureInfo.InvariantCulture)}"));
            }
        }
        // SequenceEqual uses PtzFoundCamera's Equals; an unchanged list skips the rebuild, which
        // would reset the combo's selection.
        if (found.SequenceEqual(_foundCameras)) return;   // unchanged list
        _foundCameras.Clear();
        _foundCameras.AddRange(found);
        RebuildCameraList();
    }

    private void ShowCameraInfo() {
        // _applying keeps the Protocol setter from sending the record while the fields are filled.
        _applying = true;
        var info = _selectedCamera < 0 ? null : _infos[_selectedCamera];
        // An empty protocol shows as no selection.
        Protocol = info?.Item1 is { Length: > 0 } p ? p : null;
        IpAddress = info?.Item2 ?? "";
        // A record with port 0 and no IP counts as unset and leaves the port box blank.
        PortText = info is { } i && (i.Item3 > 0 || i.Item2.Length > 0)
            ? i.Item3.ToString(CultureInfo.InvariantCulture) : "";
        CameraName = info?.Item4 ?? "";
        Url = info?.Item5 ?? "";
        _applying = false;
        // _applying is cleared first because RebuildCameraList sets and clears it itself.
        RebuildCameraList();
    }

    /// <summary>
    /// The found-camera list shows every discovered camera when no
    /// protocol is chosen, otherwise only the selected protocol's ones,
    /// with the selected camera's own address added if discovery hasn't
    /// found it.
    /// </summary>
    private void RebuildCameraList() {
        // Holds _applying so any write-back through SelectedFoundCamera while the list changes
        // only stores the value.
        _applying = true;
        var protocol = Protocol;
        // No protocol chosen keeps every discovered camera; otherwise only that protocol's.
        var list = _foundCameras.Where(c => protocol == null || c.Protocol == protocol).ToList();
        PtzFoundCamera? selected = null;
        if (_selectedCamera >= 0 && _infos[_selectedCamera] is { } info && info.Ip.Length > 0) {
            // A camera counts as found when both IP and port match.
            selected = list.FirstOrDefault(c => c.Ip == info.Ip && c.Port == info.Port);
            if (selected == null) {
                selected = new PtzFoundCamera(info.Protocol, info.Ip, info.Port,
                    $"{info.Ip}:{info.Port.ToString(CultureInfo.InvariantCulture)}");
                // An unlisted address is inserted at the front, so the combo can still show it.
                list.Insert(0, selected);
            }
        }
        // Left untouched when identical, so an unchanged list isn't cleared.
        if (!list.SequenceEqual(CameraList)) {
            CameraList.Clear();
            foreach (var item in list) CameraList.Add(item);
        }
        // Clear the selection first so the ComboBox re-matches the new item.
        _selectedFoundCamera = null;
        Changed(nameof(SelectedFoundCamera));
        _selectedFoundCamera = selected;
        Changed(nameof(SelectedFoundCamera));
        _applying = false;
    }

    private void RefreshPresets() {
        // Only a scaling window can have an applied preset; for other cameras no button is marked
        // applied.
        var lastRunPreset = _activeCamera >= FirstScalingCamera ? _scalingPreset[_activeCamera - FirstScalingCamera] : -1;
        foreach (var preset in Presets) {
            preset.IsSaved = IsPresetSaved(preset.Index);
            preset.IsApplied = preset.Index == lastRunPreset;
        }
        RefreshPresetNames();
        RefreshCommandStates();
    }

    private void RefreshPresetNames() {
        var names = PresetNames;
        foreach (var preset in Presets) {
            // Names are per (active camera, preset); with no active camera every button is blank.
            preset.Name = _activeCamera >= 0 && names.TryGetValue((_activeCamera, preset.Index), out var name) ? name : "";
        }
        // Rewrites the name box, which also reverts an uncommitted edit.
        PresetNameText = _activeCamera >= 0 && _selectedPreset >= 0
            && names.TryGetValue((_activeCamera, _selectedPreset), out var selected) ? selected : "";
        Changed(nameof(CanEditPresetName));
        RefreshMatrix();
    }

    private void RaiseCameraTitles() {
        Changed(nameof(ActiveCameraTitle));
        Changed(nameof(PresetsTitle));
        Changed(nameof(MoveTitle));
    }

    /// <summary>
    /// Names are static and stored in PtzSettingsStore, so they outlive this instance.
    /// </summary>
    private static Dictionary<(int, int), string> PresetNames => PtzSettingsStore.PresetNames;

    /// <summary>
    /// Called after every name change made in this class.
    /// </summary>
    private static void SavePresetNames() => PtzSettingsStore.Save();

    private void SetRecording(bool recording) {
        // Only a real change refreshes the command flags.
        if (_isRecording == recording) {
            return;
        }
        _isRecording = recording;
        RefreshCommandStates();
    }

    /// <summary>Keeps a camera's protocol present in the combo.</summary>
    private void EnsureProtocol(string protocol) {
        // Empty protocols are never added.
        if (protocol.Length > 0 && !Protocols.Contains(protocol)) {
            Protocols.Add(protocol);
        }
    }

    /// <summary>
    /// Raises every Can… flag at once; each one is recomputed from state when read.
    /// </summary>
    private void RefreshCommandStates() {
        Changed(nameof(HasSelectedCamera));
        Changed(nameof(CanEditCameraInfo));
        Changed(nameof(CanConnect));
        Changed(nameof(CanAdd));
        Changed(nameof(CanSave));
        Changed(nameof(CanRun));
        Changed(nameof(CanMove));
        Changed(nameof(CanSetZoomSpeed));
        Changed(nameof(CanEditPresetName));
    }

    private bool IsPresetSaved(int index) {
        var cam = _activeCamera;
        // Uses the active camera's mask, unlike IsPresetSavedOn, which takes any camera.
        return cam >= 0 && index >= 0 && (_presetMasks[cam] & (1L << index)) != 0;
    }

    private void FlushJoystick() {
        // An unchanged value isn't resent, so a steady joystick sends nothing between ticks.
        if (_pendingPanTilt == _lastPanTilt) return;
        SendPanTilt(_pendingPanTilt.Pan, _pendingPanTilt.Tilt);
    }

    /// <summary>Maps a -1..1 deflection into -max..max (at least 1 outside
    /// the dead zone), squared unless linear.</summary>
    private static int JoystickSpeed(double deflection, int max, bool linear) {
        // Example with max 24: deflection 0.5 gives (0.5 - 0.15) / 0.85 = 0.41; squared 0.17 times
        // 24 rounds up to 5, or linear 9.9 rounds up to 10; deflection 1 gives 24.
        var abs = Math.Abs(deflection);
        if (abs < JoystickDeadZone) return 0;
        // Dividing by 0.85, i.e. 1 minus the dead zone, maps the live range back onto 0..1.
        var normalized = (abs - JoystickDeadZone) / 0.85;
        if (!linear) normalized *= normalized;
        // The clamp keeps any deflection just outside the dead zone at speed 1 or more, e.g. 0.16
        // squared still sends 1.
        var speed = Math.Clamp((int)Math.Ceiling(normalized * max), 1, max);
        return Math.Sign(deflection) * speed;
    }

    private void SendPanTilt(int pan, int tilt) {
        // Stored before sending so the flush and stop checks compare against it.
        _lastPanTilt = (pan, tilt);
        Send($"{{\"id\":\"ptzPanTilt\",\"type\":\"set\",\"value\":[{pan},{tilt}]}}");
    }

    /// <summary>Sends one command without waiting for it.</summary>
    private void Send(string json) {
        // Not awaited; each command is queued without waiting for the previous one to finish.
        _send(json);
    }

    /// <summary>Builds {"id":…,"type":"set","value":[…]}.</summary>
    private static string BuildSet(string id, Action<Utf8JsonWriter> writeValues) {
        using var stream = new MemoryStream();
        // The writer is disposed, which flushes it, before the stream is read.
        using (var writer = new Utf8JsonWriter(stream, default(JsonWriterOptions))) {
            writer.WriteStartObject();
            writer.WriteString("id", id);
            writer.WriteString("type", "set");
            writer.WriteStartArray("value");
            writeValues(writer);
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Flattens nested arrays into leaf elements.</summary>
    private static List<JsonElement> Flatten(JsonElement value) {
        var result = new List<JsonElement>();
        void Walk(JsonElement element) {
            if (element.ValueKind == JsonValueKind.Array) {
                foreach (var child in element.EnumerateArray()) Walk(child);
            } else {
                result.Add(element);
            }
        }
        // A default (Undefined) element yields an empty list; a scalar yields one element.
        if (value.ValueKind != JsonValueKind.Undefined) Walk(value);
        return result;
    }

    /// <summary>
    /// Accepts JSON numbers and invariant numeric strings; any other kind gives null.
    /// </summary>
    private static double? ReadNumber(JsonElement element) => element.ValueKind switch {
        JsonValueKind.Number => element.GetDouble(),
        JsonValueKind.String when double.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
        _ => null,
    };

    /// <summary>Converts an element to Boolean: true/false, "true"/"false",
    /// or any number (string or not), non-zero being <c>true</c>.</summary>
    private static bool? ReadBool(JsonElement element) => element.ValueKind switch {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String when bool.TryParse(element.GetString(), out var b) => b,
        JsonValueKind.String or JsonValueKind.Number when ReadNumber(element) is { } n => n != 0,
        _ => null,
    };

    /// <summary>
    /// Math.Round uses banker's rounding, e.g. 2.5 becomes 2 and 3.5 becomes 4.
    /// </summary>
    private static int? ReadInt(JsonElement element) => ReadNumber(element) is { } d ? (int)Math.Round(d) : null;

    /// <summary>
    /// Numbers come back as their raw text, e.g. 80 becomes "80"; other kinds become "".
    /// </summary>
    private static string ReadText(JsonElement element) => element.ValueKind switch {
        JsonValueKind.String => element.GetString() ?? "",
        JsonValueKind.Number => element.GetRawText(),
        _ => "",
    };

    /// <summary>Sets the selected window's value and queues it for sending;
    /// while the view is being refreshed only the value is stored.</summary>
    private void SetScaling(string id, double[] values, double value) {
        var index = ScalingIndex;
        // Captured before RefreshScalingView, which sets and clears _applying itself.
        var applying = _applying;
        if (index < 0 || values[index] == value) {
            // An equal value still refreshes the view so the boxes return to the formatted value.
            if (!applying) RefreshScalingView();
            return;
        }
        values[index] = value;
        if (applying) return;
        RefreshScalingView();
        // Starts the echo hold before queuing, so a reply carrying the old value is ignored.
        _scalingLocalTick[(id, index)] = Environment.TickCount64;
        _pendingScaling.Add((id, index));
        // The first change sends at once; later ones wait for the next tick.
        if (!_scalingTimer.IsEnabled) {
            FlushScaling();
            _scalingTimer.Start();
        }
    }

    /// <summary>Updates a window's settings from a device message — unless
    /// a local value is still pending or was set less than EchoHoldMs ago.</summary>
    private void ApplyScaling(string id, int index, double value) {
        // A value queued to send beats the device's report.
        if (_pendingScaling.Contains((id, index))) return;   // a local drag wins
        if (_scalingLocalTick.TryGetValue((id, index), out var tick)
            && Environment.TickCount64 - tick < EchoHoldMs) return;
        switch (id) {
            case "hdmiScalingSize":
                // Device values are clamped but not rounded, unlike local edits.
                _scalingSize[index] = Math.Clamp(value, ScalingSizeMin, ScalingSizeMax);
                break;
            case "hdmiScalingXPosition":
                _scalingX[index] = Math.Clamp(value, -ScalingXMax, ScalingXMax);
                break;
            case "hdmiScalingYPosition":
                _scalingY[index] = Math.Clamp(value, -ScalingYMax, ScalingYMax);
                break;
        }
        // Only the visible window's view is refreshed.
        if (index == ScalingIndex) RefreshScalingView();
    }

    /// <summary>Sends all pending scaling values.</summary>
    private void FlushScaling() {
        if (_pendingScaling.Count == 0) {
            // Stops once a tick finds nothing queued, so the timer only runs during changes.
            _scalingTimer.Stop();   // nothing pending — don't tick on forever
            return;
        }
        foreach (var (id, index) in _pendingScaling) {
            // The value is read at send time, so the latest one goes out even after several
            // changes.
            var value = id switch {
                "hdmiScalingSize" => _scalingSize[index],
                "hdmiScalingXPosition" => _scalingX[index],
                _ => _scalingY[index],
            };
            Send(BuildSet(id, writer => {
                writer.WriteNumberValue(index);
                // Size goes out as an integer, e.g. 87; X and Y as decimals, e.g. -3.5.
                if (id == "hdmiScalingSize") writer.WriteNumberValue((int)value);
                else writer.WriteNumberValue(value);
            }));
        }
        _pendingScaling.Clear();
    }

    /// <summary>
    /// The value is [window, true or false], written as JSON booleans.
    /// </summary>
    private void SendScalingEdit(int index, bool on)
        => Send($"{{\"id\":\"hdmiScalingEdit\",\"type\":\"set\",\"value\":[{index},{(on ? "true" : "false")}]}}");

    /// <summary>Turns a window's edit mode off if this panel turned it on.</summary>
    private void TurnOffScalingEdit(int index) {
        // Does nothing unless this panel turned the edit on.
        if (!_editTurnedOnHere[index]) return;
        _editTurnedOnHere[index] = false;
        _scalingEdit[index] = false;
        SendScalingEdit(index, false);
        // Raised only when the window is visible in the panel.
        if (index == ScalingIndex) Changed(nameof(ScalingEdit));
    }

    /// <summary>Reloads the scaling-settings view and its boxes from the
    /// current values.</summary>
    private void RefreshScalingView() {
        // Holds _applying so bound controls writing back during the notifications only store.
        _applying = true;
        Changed(nameof(IsScalingSelected));
        Changed(nameof(IsCameraSettingsVisible));
        Changed(nameof(ScalingTitle));
        Changed(nameof(ScalingSize));
        Changed(nameof(ScalingX));
        Changed(nameof(ScalingY));
        Changed(nameof(ScalingEdit));
        // Boxes show the current value, e.g. 87 as "87" and 3.25 as "3.3".
        ScalingSizeText = FormatScaling(ScalingSize);
        ScalingXText = FormatScaling(ScalingX);
        ScalingYText = FormatScaling(ScalingY);
        _applying = false;
    }

    /// <summary>The setting boxes' display text: one decimal, without a
    /// trailing ".0" on whole values.</summary>
    private static string FormatScaling(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>Parses a setting box entry, invariant or comma decimals.</summary>
    private static double? ParseScaling(string text)
        => double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d : null;

    private void Changed([CallerMemberName] string? name = null) {
        // Raised synchronously for bound controls on the calling thread.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
