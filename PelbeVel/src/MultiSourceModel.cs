/*
 * Keeps two views of the switcher's multi-window layout. MultiSourceStateMonitor parses incoming
 * device messages into a locked cache, which holds four window snapshots plus the place-in and
 * fill-source strings, and hands out deep-copied presets. MultiSourceViewModel is what the panel
 * binds to. Each setter clamps the value, stores it, raises PropertyChanged, and then raises an
 * OnRequestSet* event for the device, unless that property group's suppress flag is set. The
 * *FromRemote methods set that flag around the assignment, so values coming from the device update
 * the UI without being echoed back. Both classes turn source IDs into names and back through the
 * static helpers at the end, which rely on DeviceCapabilities.Current.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;

namespace PelbeVel;

/// <summary>
/// 디바이스 측 multi-source 상태를 GoStreamMessage로 파싱·캐시하는 컨트롤러.
/// </summary>
public static class MultiSourceStateMonitor
{
    /// <summary>
    /// Observe and GetSnapshot both take this lock, so a snapshot never sees a message that is only
    /// partly applied to the cached fields.
    /// </summary>
    private static readonly object _lock = new();

    /// <summary>
    /// Invoked at the end of Observe after the lock is released; exceptions thrown by subscribers
    /// are caught there and discarded.
    /// </summary>
    public static event System.Action? StateChanged;

    // ── 상태 필드 ────────────────────────────────────────────────────────────

    private static readonly VideoInputSnapshot[] _windows =
    {
        new(), new(), new(), new()
    };
    /// <summary>
    /// Defaults held until the device reports its own place-in and fill-source values; GetSnapshot
    /// returns them as they are before that.
    /// </summary>
    private static string _placeIn     = "Background";
    private static string _fillSource  = "Black";

    // ── 공개 메서드 ──────────────────────────────────────────────────────────

    /// <summary>디바이스에서 수신한 GoStreamMessage를 파싱합니다.</summary>
    public static void Observe(GoStreamMessage msg)
    {
        // Null messages and messages with no Id are dropped before any parsing.
        if (msg == null || string.IsNullOrEmpty(msg.Id)) return;
        // Every recognized payload is a JSON array, so scalar or object values are ignored without
        // raising StateChanged.
        if (msg.Value.ValueKind != JsonValueKind.Array) return;
        var arr = msg.Value.EnumerateArray().ToArray();
        // ToArray materializes the elements once so they can be indexed; an empty array carries
        // nothing to apply.
        if (arr.Length == 0) return;

        lock (_lock)
        {
            switch (msg.Id)
            {
                // Payload is [name]; a JSON null string falls back to "Background", and a
                // non-string element is ignored.
                case "multiSourcePlaceIn":
                    if (arr[0].ValueKind == JsonValueKind.String)
                        _placeIn = arr[0].GetString() ?? "Background";
                    break;

                // Payload is [sourceId]; the number is stored as a display name, so the cached
                // text depends on the device capabilities in effect when the message arrives.
                case "multiSourceFillSource":
                    if (arr[0].ValueKind == JsonValueKind.Number)
                        _fillSource = MultiSourceViewModel.GetSourceDisplayName(arr[0].GetInt32());
                    break;

                default:
                    // Ordinal prefix test, so matching is case-sensitive and does not depend on
                    // culture; any other Id is ignored.
                    if (!msg.Id.StartsWith("multiSourceWindow", System.StringComparison.Ordinal)) return;
                    // Window messages are [windowIndex, value], so both elements are required.
                    if (arr.Length < 2) return;
                    if (arr[0].ValueKind != JsonValueKind.Number) return;
                    int wi = arr[0].GetInt32();
                    // Only indices 0–3 address the fixed four-entry cache; for example [4, 50] is
                    // dropped.
                    if (wi < 0 || wi > 3) return;
                    // The cached entry is mutated in place; the array slots are never replaced.
                    var w = _windows[wi];
                    switch (msg.Id)
                    {
                        case "multiSourceWindowEnable":
                            // Enabled when the value is JSON true or exactly the number 1; false,
                            // 0, 2 or a string all give false.
                            w.IsEnabled = arr[1].ValueKind == JsonValueKind.True
                                || (arr[1].ValueKind == JsonValueKind.Number && arr[1].GetInt32() == 1);
                            break;
                        case "multiSourceWindowSource":
                            // Numeric source ID converted to its display name, the same form
                            // MultiSourceFillSource uses.
                            w.VideoSource = MultiSourceViewModel.GetSourceDisplayName(arr[1].GetInt32());
                            break;
                        // JsonElement.GetDouble and GetInt32 throw when arr[1] is not a number or
                        // does not fit, and the exception leaves Observe; the lock statement still
                        // releases the lock.
                        case "multiSourceWindowXPosition":  w.PositionX        = arr[1].GetDouble(); break;
                        case "multiSourceWindowYPosition":  w.PositionY        = arr[1].GetDouble(); break;
                        case "multiSourceWindowSize":       w.Scale            = arr[1].GetDouble(); break;
                        case "multiSourceWindowCropLeft":   w.CropLeft         = arr[1].GetDouble(); break;
                        case "multiSourceWindowCropRight":  w.CropRight        = arr[1].GetDouble(); break;
                        case "multiSourceWindowCropTop":    w.CropTop          = arr[1].GetDouble(); break;
                        case "multiSourceWindowCropBottom": w.CropBottom       = arr[1].GetDouble(); break;
                        case "multiSourceWindowCornerRadius": w.CornerRadius   = arr[1].GetInt32();  break;
                        case "multiSourceWindowBorderWidth":  w.BorderWidth       = arr[1].GetInt32(); break;
                        case "multiSourceWindowBorderHue":    w.BorderHue         = arr[1].GetInt32(); break;
                        case "multiSourceWindowBorderSaturation": w.BorderSaturation = arr[1].GetInt32(); break;
                        case "multiSourceWindowBorderBrightness": w.BorderBrightness = arr[1].GetInt32(); break;
                        // Unrecognized multiSourceWindow* Ids return here, so nothing is raised
                        // for them.
                        default: return;
                    }
                    break;
            }
        }

        // Called after the lock is released, so handlers run without holding it; a throwing
        // handler cannot make Observe throw back to its caller.
        try { StateChanged?.Invoke(); } catch { }
    }

    /// <summary>현재 캐시된 스냅샷을 반환합니다.</summary>
    public static MultiSourcePreset GetSnapshot()
    {
        lock (_lock)
        {
            // Version is always "1.0" and Windows always has exactly four entries, in the same
            // order as the cache.
            var snap = new MultiSourcePreset
            {
                Version   = "1.0",
                PlaceIn   = _placeIn,
                FillSource = _fillSource,
                Windows   = new VideoInputSnapshot[4]
            };
            for (int i = 0; i < 4; i++)
                snap.Windows[i] = Copy(_windows[i]);
            return snap;
        }
    }

    /// <summary>
    /// Field-by-field copy: a property added to VideoInputSnapshot must also be listed here, or
    /// snapshots will carry that property's default value.
    /// </summary>
    private static VideoInputSnapshot Copy(VideoInputSnapshot s) => new()
    {
        IsEnabled       = s.IsEnabled,
        VideoSource     = s.VideoSource,
        PositionX       = s.PositionX,
        PositionY       = s.PositionY,
        Scale           = s.Scale,
        CropLeft        = s.CropLeft,
        CropRight       = s.CropRight,
        CropTop         = s.CropTop,
        CropBottom      = s.CropBottom,
        CornerRadius    = s.CornerRadius,
        BorderWidth     = s.BorderWidth,
        BorderHue       = s.BorderHue,
        BorderSaturation = s.BorderSaturation,
        BorderBrightness = s.BorderBrightness
    };
}

/// <summary>
/// 원격 패널용 multi-source 상태.
/// setter 는 디바이스로 보내는 이벤트(OnRequestSetWindow*)를 발생시킵니다.
/// </summary>
public class MultiSourceViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters call this with no
    /// argument.
    /// </summary>
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    // ==================== Flow 3: 원격 → 디바이스 이벤트 (multi-source) ====================

    public event Action<int, bool>?    OnRequestSetWindowEnable;
    /// <summary>
    /// Each request event carries a 0-based window index and the new value. Subscribers turn them
    /// into device commands, and nothing here checks whether a subscriber exists.
    /// </summary>
    public event Action<int, int>?     OnRequestSetWindowSource;
    public event Action<int, double>?  OnRequestSetWindowXPosition;
    public event Action<int, double>?  OnRequestSetWindowYPosition;
    public event Action<int, double>?  OnRequestSetWindowSize;
    public event Action<int, double>?  OnRequestSetWindowCropLeft;
    public event Action<int, double>?  OnRequestSetWindowCropRight;
    public event Action<int, double>?  OnRequestSetWindowCropTop;
    public event Action<int, double>?  OnRequestSetWindowCropBottom;
    public event Action<int, int>?     OnRequestSetWindowCornerRadius;
    public event Action<int, int>?     OnRequestSetWindowBorderWidth;
    public event Action<int, int>?     OnRequestSetWindowBorderHue;
    public event Action<int, int>?     OnRequestSetWindowBorderSaturation;
    public event Action<int, int>?     OnRequestSetWindowBorderBrightness;
    public event System.Action<string>? OnRequestSetPlaceIn;
    public event System.Action<int>?    OnRequestSetFillSource;

    /// <summary>
    /// -1 means nothing is selected; the setter stores it and notifies, but never sends a request
    /// for a negative ID.
    /// </summary>
    private int _selectedGraphicInputId = -1;
    public int SelectedGraphicInputId
    {
        get => _selectedGraphicInputId;
        set
        {
            if (_selectedGraphicInputId != value)
            {
                _selectedGraphicInputId = value;
                OnPropertyChanged();
                // Reuses OnRequestSetFillSource, the same event SelectedFillSource raises, so both
                // paths end in a single fill-source request.
                if (!_suppressGraphicInputEvent && value >= 0)
                    OnRequestSetFillSource?.Invoke(value);
            }
        }
    }

    /// <summary>
    /// Set only for the duration of SetSelectedGraphicInputIdFromRemote and
    /// UpdateAvailableGraphicInputs.
    /// </summary>
    private bool _suppressGraphicInputEvent;
    /// <summary>원격에서 디바이스 그래픽 입력(toplogic) source ID를 수신해 반영. 이벤트는 발생하지 않음.</summary>
    public void SetSelectedGraphicInputIdFromRemote(int sourceId)
    {
        // The assignment goes through the property so bindings are notified; the finally clears
        // the flag even if a PropertyChanged handler throws.
        _suppressGraphicInputEvent = true;
        try { SelectedGraphicInputId = sourceId; }
        finally { _suppressGraphicInputEvent = false; }
    }

    /// <summary>
    /// Rebuilds the graphic input list from IDs and keeps the current selection only if its ID is
    /// still present. For example, prev 5 with new IDs [1, 2] gives -1, while an existing -1 stays
    /// -1 without a notification.
    /// </summary>
    public void UpdateAvailableGraphicInputs(System.Collections.Generic.IEnumerable<int> sourceIds)
    {
        int prev = _selectedGraphicInputId;
        _suppressGraphicInputEvent = true;
        try
        {
            // The suppress flag is already set, so any setter call made while the list is cleared
            // and refilled sends no request.
            AvailableGraphicInputs.Clear();
            foreach (var id in sourceIds)
                AvailableGraphicInputs.Add(new FillSourceItem(id, GetSourceDisplayName(id)));
            bool found = false;
            foreach (var item in AvailableGraphicInputs)
            {
                if (item.Id == prev)
                {
                    found = true;
                    break;
                }
            }
            if (!found && prev >= 0)
            {
                // The reset writes the field directly and raises only PropertyChanged, so dropping
                // a vanished source never sends a device request.
                _selectedGraphicInputId = -1;
                OnPropertyChanged(nameof(SelectedGraphicInputId));
            }
        }
        finally
        {
            _suppressGraphicInputEvent = false;
        }
    }

    /// <summary>
    /// Win1 maps to window index 0 in the request; the same -1 "no selection" rule applies as for
    /// the graphic input.
    /// </summary>
    private int _selectedWin1SourceId = -1;
    public int SelectedWin1SourceId
    {
        get => _selectedWin1SourceId;
        set
        {
            if (_selectedWin1SourceId != value)
            {
                _selectedWin1SourceId = value;
                OnPropertyChanged();
                if (!_suppressWin1SourceEvent && value >= 0)
                    OnRequestSetWindowSource?.Invoke(0, value);
            }
        }
    }

    /// <summary>
    /// Win2 maps to window index 1.
    /// </summary>
    private int _selectedWin2SourceId = -1;
    public int SelectedWin2SourceId
    {
        get => _selectedWin2SourceId;
        set
        {
            if (_selectedWin2SourceId != value)
            {
                _selectedWin2SourceId = value;
                OnPropertyChanged();
                if (!_suppressWin2SourceEvent && value >= 0)
                    OnRequestSetWindowSource?.Invoke(1, value);
            }
        }
    }

    /// <summary>
    /// Separate flags let a remote update for one window leave requests for the other window
    /// unaffected.
    /// </summary>
    private bool _suppressWin1SourceEvent;
    private bool _suppressWin2SourceEvent;

    /// <summary>원격에서 디바이스 윈도우 source ID를 수신해 반영. 이벤트는 발생하지 않음.</summary>
    public void SetWinSourceIdFromRemote(int windowIndex, int sourceId)
    {
        // Only indices 0 and 1 are handled; any other windowIndex is ignored.
        if (windowIndex == 0)
        {
            _suppressWin1SourceEvent = true;
            try { SelectedWin1SourceId = sourceId; }
            finally { _suppressWin1SourceEvent = false; }
        }
        else if (windowIndex == 1)
        {
            _suppressWin2SourceEvent = true;
            try { SelectedWin2SourceId = sourceId; }
            finally { _suppressWin2SourceEvent = false; }
        }
    }

    /// <summary>
    /// Same rebuild rule as UpdateAvailableGraphicInputs, but both window selections are tested in
    /// a single pass over the new list.
    /// </summary>
    public void UpdateAvailableWindowSources(System.Collections.Generic.IEnumerable<int> sourceIds)
    {
        int prev1 = _selectedWin1SourceId;
        int prev2 = _selectedWin2SourceId;
        _suppressWin1SourceEvent = true;
        _suppressWin2SourceEvent = true;
        try
        {
            AvailableWindowSources.Clear();
            foreach (var id in sourceIds)
                AvailableWindowSources.Add(new FillSourceItem(id, GetSourceDisplayName(id)));
            bool found1 = false, found2 = false;
            foreach (var item in AvailableWindowSources)
            {
                if (item.Id == prev1) found1 = true;
                if (item.Id == prev2) found2 = true;
            }
            // Each selection is reset independently: if only Win2's source disappeared, Win1 keeps
            // its ID.
            if (!found1 && prev1 >= 0) { _selectedWin1SourceId = -1; OnPropertyChanged(nameof(SelectedWin1SourceId)); }
            if (!found2 && prev2 >= 0) { _selectedWin2SourceId = -1; OnPropertyChanged(nameof(SelectedWin2SourceId)); }
        }
        finally
        {
            _suppressWin1SourceEvent = false;
            _suppressWin2SourceEvent = false;
        }
    }

    // ── Per-window Crop bindings ──
    private int _win1CropLeft, _win1CropRight, _win1CropTop, _win1CropBottom;
    /// <summary>
    /// These integer crop fields are separate from the double crop values on VideoInputs; this view
    /// model does not synchronize the two.
    /// </summary>
    private int _win2CropLeft, _win2CropRight, _win2CropTop, _win2CropBottom;
    /// <summary>
    /// One flag per window covers all four crop edges of that window.
    /// </summary>
    private bool _suppressWin1CropEvent, _suppressWin2CropEvent;

    public int Win1CropLeft
    {
        get => _win1CropLeft;
        set
        {
            // Clamping happens before the comparison, so 150 is stored as 100, and if the edge is
            // already 100 nothing is raised at all.
            int c = Math.Clamp(value, 0, 100);
            if (_win1CropLeft != c)
            {
                _win1CropLeft = c;
                OnPropertyChanged();
                if (!_suppressWin1CropEvent) OnRequestSetWindowCropLeft?.Invoke(0, c);
            }
        }
    }
    public int Win1CropRight
    {
        get => _win1CropRight;
        set
        {
            int c = Math.Clamp(value, 0, 100);
            if (_win1CropRight != c)
            {
                _win1CropRight = c;
                OnPropertyChanged();
                if (!_suppressWin1CropEvent) OnRequestSetWindowCropRight?.Invoke(0, c);
            }
        }
    }
    public int Win1CropTop
    {
        get => _win1CropTop;
        set
        {
            int c = Math.Clamp(value, 0, 100);
            if (_win1CropTop != c)
            {
                _win1CropTop = c;
                OnPropertyChanged();
                if (!_suppressWin1CropEvent) OnRequestSetWindowCropTop?.Invoke(0, c);
            }
        }
    }
    public int Win1CropBottom
    {
        get => _win1CropBottom;
        set
        {
            int c = Math.Clamp(value, 0, 100);
            if (_win1CropBottom != c)
            {
                _win1CropBottom = c;
                OnPropertyChanged();
                if (!_suppressWin1CropEvent) OnRequestSetWindowCropBottom?.Invoke(0, c);
            }
        }
    }
    public int Win2CropLeft
    {
        get => _win2CropLeft;
        set
        {
            int c = Math.Clamp(value, 0, 100);
            if (_win2CropLeft != c)
            {
                _win2CropLeft = c;
                OnPropertyChanged();
                if (!_suppressWin2CropEvent) OnRequestSetWindowCropLeft?.Invoke(1, c);
            }
        }
    }
    public int Win2CropRight
    {
        get => _win2CropRight;
        set
        {
            int c = Math.Clamp(value, 0, 100);
            if (_win2CropRight != c)
            {
                _win2CropRight = c;
                OnPropertyChanged();
                if (!_suppressWin2CropEvent) OnRequestSetWindowCropRight?.Invoke(1, c);
            }
        }
    }
    public int Win2CropTop
    {
        get => _win2CropTop;
        set
        {
            int c = Math.Clamp(value, 0, 100);
            if (_win2CropTop != c)
            {
                _win2CropTop = c;
                OnPropertyChanged();
                if (!_suppressWin2CropEvent) OnRequestSetWindowCropTop?.Invoke(1, c);
            }
        }
    }
    public int Win2CropBottom
    {
        get => _win2CropBottom;
        set
        {
            int c = Math.Clamp(value, 0, 100);
            if (_win2CropBottom != c)
            {
                _win2CropBottom = c;
                OnPropertyChanged();
                if (!_suppressWin2CropEvent) OnRequestSetWindowCropBottom?.Invoke(1, c);
            }
        }
    }

    /// <summary>원격에서 multisource crop 값을 수신해 반영. 이벤트는 발생하지 않음.</summary>
    public void SetWinCropFromRemote(int windowIndex, string edge, int value)
    {
        // Edge names must be exactly lowercase "left", "right", "top" or "bottom"; any other name
        // changes nothing, although the flag is still set and cleared.
        if (windowIndex == 0)
        {
            _suppressWin1CropEvent = true;
            try
            {
                switch (edge)
                {
                    // Remote values go through the same 0–100 clamp as local edits.
                    case "left":   Win1CropLeft = value; break;
                    case "right":  Win1CropRight = value; break;
                    case "top":    Win1CropTop = value; break;
                    case "bottom": Win1CropBottom = value; break;
                }
            }
            finally { _suppressWin1CropEvent = false; }
        }
        else if (windowIndex == 1)
        {
            _suppressWin2CropEvent = true;
            try
            {
                switch (edge)
                {
                    case "left":   Win2CropLeft = value; break;
                    case "right":  Win2CropRight = value; break;
                    case "top":    Win2CropTop = value; break;
                    case "bottom": Win2CropBottom = value; break;
                }
            }
            finally { _suppressWin2CropEvent = false; }
        }
    }

    // ── Per-window Border (Width/Hue/Saturation/Brightness) ──
    // The setters clamp to the native value ranges directly.
    private int _win1BorderWidth, _win1BorderHue;
    /// <summary>
    /// The ranges are: width 0–10, hue 0–359, and saturation and brightness 1–100.
    /// </summary>
    private int _win2BorderWidth, _win2BorderHue;
    /// <summary>
    /// Saturation and brightness start at 1, the lower clamp bound, so the initial values already
    /// lie within range.
    /// </summary>
    private int _win1BorderSaturation = 1, _win1BorderBrightness = 1;
    private int _win2BorderSaturation = 1, _win2BorderBrightness = 1;
    private bool _suppressWin1BorderEvent;
    private bool _suppressWin2BorderEvent;

    public int Win1BorderWidth
    {
        get => _win1BorderWidth;
        set
        {
            // For example, a width of 12 is stored and sent as 10, and -3 becomes 0.
            int c = Math.Clamp(value, 0, 10);
            if (_win1BorderWidth != c)
            {
                _win1BorderWidth = c;
                OnPropertyChanged();
                if (!_suppressWin1BorderEvent) OnRequestSetWindowBorderWidth?.Invoke(0, c);
            }
        }
    }
    public int Win1BorderHue
    {
        get => _win1BorderHue;
        set
        {
            int c = Math.Clamp(value, 0, 359);
            if (_win1BorderHue != c)
            {
                _win1BorderHue = c;
                OnPropertyChanged();
                if (!_suppressWin1BorderEvent) OnRequestSetWindowBorderHue?.Invoke(0, c);
            }
        }
    }
    public int Win1BorderSaturation
    {
        get => _win1BorderSaturation;
        set
        {
            // 0 is below range, so a saturation of 0 is stored and sent as 1.
            int c = Math.Clamp(value, 1, 100);
            if (_win1BorderSaturation != c)
            {
                _win1BorderSaturation = c;
                OnPropertyChanged();
                if (!_suppressWin1BorderEvent) OnRequestSetWindowBorderSaturation?.Invoke(0, c);
            }
        }
    }
    public int Win1BorderBrightness
    {
        get => _win1BorderBrightness;
        set
        {
            int c = Math.Clamp(value, 1, 100);
            if (_win1BorderBrightness != c)
            {
                _win1BorderBrightness = c;
                OnPropertyChanged();
                if (!_suppressWin1BorderEvent) OnRequestSetWindowBorderBrightness?.Invoke(0, c);
            }
        }
    }
    public int Win2BorderWidth
    {
        get => _win2BorderWidth;
        set
        {
            int c = Math.Clamp(value, 0, 10);
            if (_win2BorderWidth != c)
            {
                _win2BorderWidth = c;
                OnPropertyChanged();
                if (!_suppressWin2BorderEvent) OnRequestSetWindowBorderWidth?.Invoke(1, c);
            }
        }
    }
    public int Win2BorderHue
    {
        get => _win2BorderHue;
        set
        {
            int c = Math.Clamp(value, 0, 359);
            if (_win2BorderHue != c)
            {
                _win2BorderHue = c;
                OnPropertyChanged();
                if (!_suppressWin2BorderEvent) OnRequestSetWindowBorderHue?.Invoke(1, c);
            }
        }
    }
    public int Win2BorderSaturation
    {
        get => _win2BorderSaturation;
        set
        {
            int c = Math.Clamp(value, 1, 100);
            if (_win2BorderSaturation != c)
            {
                _win2BorderSaturation = c;
                OnPropertyChanged();
                if (!_suppressWin2BorderEvent) OnRequestSetWindowBorderSaturation?.Invoke(1, c);
            }
        }
    }
    public int Win2BorderBrightness
    {
        get => _win2BorderBrightness;
        set
        {
            int c = Math.Clamp(value, 1, 100);
            if (_win2BorderBrightness != c)
            {
                _win2BorderBrightness = c;
                OnPropertyChanged();
                if (!_suppressWin2BorderEvent) OnRequestSetWindowBorderBrightness?.Invoke(1, c);
            }
        }
    }

    /// <summary>
    /// Field names are exactly "width", "hue", "saturation" or "brightness"; unknown fields and
    /// window indices other than 0 and 1 change nothing.
    /// </summary>
    public void SetWinBorderFromRemote(int windowIndex, string field, int value)
    {
        if (windowIndex == 0)
        {
            _suppressWin1BorderEvent = true;
            try
            {
                switch (field)
                {
                    case "width":      Win1BorderWidth = value; break;
                    case "hue":        Win1BorderHue = value; break;
                    case "saturation": Win1BorderSaturation = value; break;
                    case "brightness": Win1BorderBrightness = value; break;
                }
            }
            finally { _suppressWin1BorderEvent = false; }
        }
        else if (windowIndex == 1)
        {
            _suppressWin2BorderEvent = true;
            try
            {
                switch (field)
                {
                    case "width":      Win2BorderWidth = value; break;
                    case "hue":        Win2BorderHue = value; break;
                    case "saturation": Win2BorderSaturation = value; break;
                    case "brightness": Win2BorderBrightness = value; break;
                }
            }
            finally { _suppressWin2BorderEvent = false; }
        }
    }

    // ── Place In (source bus: Background / Foreground) ──
    private string _placeIn = "";
    /// <summary>
    /// Fixed list of the only two values offered to the picker.
    /// </summary>
    public ObservableCollection<string> AvailablePlaceInOptions { get; } =
        new ObservableCollection<string> { "Background", "Foreground" };

    /// <summary>
    /// Starts empty, unlike the monitor's "Background" default, until a remote value or a user
    /// choice arrives.
    /// </summary>
    public string PlaceIn
    {
        get => _placeIn;
        set
        {
            // Null is treated as empty; an empty value is stored and notified but never sent to
            // the device.
            value ??= "";
            if (_placeIn != value)
            {
                _placeIn = value;
                OnPropertyChanged();
                if (!_suppressPlaceInEvent && value.Length > 0)
                    OnRequestSetPlaceIn?.Invoke(value);
            }
        }
    }

    private bool _suppressPlaceInEvent;

    /// <summary>원격에서 디바이스 PlaceIn 값을 수신해 반영. 이벤트는 발생하지 않음.</summary>
    public void SetPlaceInFromRemote(string value)
    {
        _suppressPlaceInEvent = true;
        try { PlaceIn = value; }
        finally { _suppressPlaceInEvent = false; }
        // Raises PropertyChanged again even when the setter saw no change, so bindings re-read
        // PlaceIn after every remote update.
        OnPropertyChanged(nameof(PlaceIn));
    }

    // ── Fill Source ──
    private string _selectedFillSource = "";
    public ObservableCollection<string> AvailableFillSources { get; } =
        new ObservableCollection<string>();

    public string SelectedFillSource
    {
        get => _selectedFillSource;
        set
        {
            value ??= "";
            if (_selectedFillSource != value)
            {
                _selectedFillSource = value;
                OnPropertyChanged();
                if (!_suppressFillSourceEvent && value.Length > 0)
                {
                    // The name is converted back to an ID; a name that is neither a capability
                    // name nor "Input N" resolves to 0, and 0 is still sent.
                    int sourceId = GetSourceIdFromDisplayName(value);
                    OnRequestSetFillSource?.Invoke(sourceId);
                }
            }
        }
    }

    private bool _suppressFillSourceEvent;

    /// <summary>원격에서 디바이스 FillSource 값을 수신해 반영. 이벤트는 발생하지 않음.</summary>
    public void SetFillSourceFromRemote(string displayName)
    {
        _suppressFillSourceEvent = true;
        try { SelectedFillSource = displayName; }
        finally { _suppressFillSourceEvent = false; }
        // Same extra notification as SetPlaceInFromRemote, raised whether or not the value
        // changed.
        OnPropertyChanged(nameof(SelectedFillSource));
    }

    private bool _isGraphicEnabled;

    public event System.Action<bool>? OnRequestSetMultiSourceEnable;

    /// <summary>디바이스의 multi-source 사용 여부와 동기화되는 Graphic 사용 여부.</summary>
    public bool IsGraphicEnabled
    {
        get => _isGraphicEnabled;
        set
        {
            if (_isGraphicEnabled != value)
            {
                _isGraphicEnabled = value;
                OnPropertyChanged();
                // Unlike the ID pickers, both true and false are sent, because a bool has no
                // "unset" value.
                if (!_suppressGraphicEnableEvent)
                    OnRequestSetMultiSourceEnable?.Invoke(value);
            }
        }
    }

    private bool _suppressGraphicEnableEvent;

    /// <summary>원격에서 Graphic enable을 수신해 반영. 이벤트는 발생하지 않음.</summary>
    public void SetGraphicEnabledFromRemote(bool value)
    {
        _suppressGraphicEnableEvent = true;
        try { IsGraphicEnabled = value; }
        finally { _suppressGraphicEnableEvent = false; }
    }

    private int _selectedLayoutStyleId = -1;

    public event System.Action<int>? OnRequestSetMultiSourceControlStyle;

    public ObservableCollection<LayoutStyleItem> AvailableLayoutStyles { get; } =
        new ObservableCollection<LayoutStyleItem>
        {
            new LayoutStyleItem(0, "Zoom out"),
            new LayoutStyleItem(1, "Crop-Zoom out"),
            new LayoutStyleItem(2, "Zoom out-Crop"),
            new LayoutStyleItem(3, "Crop"),
            new LayoutStyleItem(4, "Crop-zoom out 1:2"),
            new LayoutStyleItem(5, "Zoom out-crop 2:1"),
        };

    /// <summary>디바이스와 동기화되는 레이아웃 스타일 ID.</summary>
    public int SelectedLayoutStyleId
    {
        get => _selectedLayoutStyleId;
        set
        {
            if (_selectedLayoutStyleId != value)
            {
                _selectedLayoutStyleId = value;
                OnPropertyChanged();
                // -1 is the initial "unset" value and is never sent; IDs 0–5 match
                // AvailableLayoutStyles.
                if (!_suppressLayoutStyleEvent && value >= 0)
                    OnRequestSetMultiSourceControlStyle?.Invoke(value);
            }
        }
    }

    private bool _suppressLayoutStyleEvent;

    /// <summary>원격에서 레이아웃 스타일을 수신해 반영. 이벤트는 발생하지 않음.</summary>
    public void SetLayoutStyleIdFromRemote(int styleId)
    {
        _suppressLayoutStyleEvent = true;
        try { SelectedLayoutStyleId = styleId; }
        finally { _suppressLayoutStyleEvent = false; }
    }

    private double _controlYPosition;

    public event System.Action<double>? OnRequestSetMultiSourceControlYPosition;

    /// <summary>디바이스와 동기화되는 제어 바 Y 위치.</summary>
    public double ControlYPosition
    {
        get => _controlYPosition;
        set
        {
            // Clamped to ±4.5. Changes within 0.0001 of the stored value count as no change:
            // moving 1.0 to 1.00005 raises nothing.
            double clamped = Math.Clamp(value, -4.5, 4.5);
            if (Math.Abs(_controlYPosition - clamped) > 0.0001)
            {
                _controlYPosition = clamped;
                OnPropertyChanged();
                if (!_suppressControlYPositionEvent)
                    OnRequestSetMultiSourceControlYPosition?.Invoke(clamped);
            }
        }
    }

    private bool _suppressControlYPositionEvent;

    /// <summary>원격에서 제어 바 Y 위치를 수신해 반영. 이벤트는 발생하지 않음.</summary>
    public void SetControlYPositionFromRemote(double value)
    {
        _suppressControlYPositionEvent = true;
        try { ControlYPosition = value; }
        finally { _suppressControlYPositionEvent = false; }
    }

    /// <summary>
    /// Filled with exactly four entries by the constructor; SelectedVideoInput and
    /// HandleVideoInputValueChanged rely on that count and order.
    /// </summary>
    public ObservableCollection<VideoInputData> VideoInputs { get; } =
        new ObservableCollection<VideoInputData>();

    public ObservableCollection<string> AvailableSources { get; } =
        new ObservableCollection<string>();

    /// <summary>그래픽 입력 소스 목록 (id = toplogic graphic source id).</summary>
    public ObservableCollection<FillSourceItem> AvailableGraphicInputs { get; } =
        new ObservableCollection<FillSourceItem>();

    /// <summary>Win1/Win2 비디오 소스로 선택 가능한 입력 소스 목록.</summary>
    public ObservableCollection<FillSourceItem> AvailableWindowSources { get; } =
        new ObservableCollection<FillSourceItem>();

    private int _selectedWindowIndex = 0;
    public int SelectedWindowIndex
    {
        get => _selectedWindowIndex;
        set
        {
            if (_selectedWindowIndex != value)
            {
                // Also notifies SelectedVideoInput, because that property is computed from this
                // index.
                _selectedWindowIndex = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SelectedVideoInput));
            }
        }
    }

    /// <summary>
    /// Computed on each read; an index outside 0–3 makes the ObservableCollection indexer throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    public VideoInputData SelectedVideoInput => VideoInputs[SelectedWindowIndex];

    public event Action? AvailableSourcesUpdated;

    /// <summary>
    /// Creates windows numbered 1–4, all enabled at scale 100, then subscribes to each one so edits
    /// made on a window become device requests.
    /// </summary>
    public MultiSourceViewModel()
    {
        for (int i = 0; i < 4; i++)
        {
            var input = new VideoInputData
            {
                WindowNumber = i + 1,
                IsEnabled = true,
                PositionX = 0,
                PositionY = 0,
                Scale = 100,
                CropLeft = 0,
                CropRight = 0,
                CropTop = 0,
                CropBottom = 0,
                BorderWidth = 0,
                BorderHue = 0,
                BorderSaturation = 0,
                BorderBrightness = 100
            };
            VideoInputs.Add(input);
        }

        // VideoInputData의 값 변경 이벤트를 구독하여 ViewModel로 전파
        foreach (var videoInput in VideoInputs)
        {
            // Every value change on a VideoInputData is reported here with the property name; this
            // is the only path from those objects to the request events.
            videoInput.OnValueChanged += HandleVideoInputValueChanged;
        }
    }

    // ==================== Flow 3: Remote → Device Event Forwarding ====================

    /// <summary>
    /// VideoInputData 컨트롤에서 값이 변경되면 WindowNumber-1 인덱스를 계산하여
    /// ViewModel의 이벤트를 발생시킵니다.
    /// </summary>
    private void HandleVideoInputValueChanged(VideoInputData input, string propertyName)
    {
        // WindowNumber is 1-based, while request indices are 0-based: window 3 is sent as index 2.
        int windowIndex = input.WindowNumber - 1;

        switch (propertyName)
        {
            case nameof(VideoInputData.IsEnabled):
                OnRequestSetWindowEnable?.Invoke(windowIndex, input.IsEnabled);
                break;
            case nameof(VideoInputData.VideoSource):
                // The name is converted back to an ID, so a name that cannot be resolved is sent
                // as source 0.
                int sourceId = GetSourceIdFromDisplayName(input.VideoSource);
                OnRequestSetWindowSource?.Invoke(windowIndex, sourceId);
                break;
            case nameof(VideoInputData.PositionX):
                OnRequestSetWindowXPosition?.Invoke(windowIndex, input.PositionX);
                break;
            case nameof(VideoInputData.PositionY):
                OnRequestSetWindowYPosition?.Invoke(windowIndex, input.PositionY);
                break;
            case nameof(VideoInputData.Scale):
                OnRequestSetWindowSize?.Invoke(windowIndex, input.Scale);
                break;
            case nameof(VideoInputData.CropLeft):
                OnRequestSetWindowCropLeft?.Invoke(windowIndex, input.CropLeft);
                break;
            case nameof(VideoInputData.CropRight):
                OnRequestSetWindowCropRight?.Invoke(windowIndex, input.CropRight);
                break;
            case nameof(VideoInputData.CropTop):
                OnRequestSetWindowCropTop?.Invoke(windowIndex, input.CropTop);
                break;
            case nameof(VideoInputData.CropBottom):
                OnRequestSetWindowCropBottom?.Invoke(windowIndex, input.CropBottom);
                break;
            case nameof(VideoInputData.CornerRadius):
                OnRequestSetWindowCornerRadius?.Invoke(windowIndex, input.CornerRadius);
                break;
            case nameof(VideoInputData.BorderWidth):
                OnRequestSetWindowBorderWidth?.Invoke(windowIndex, input.BorderWidth);
                break;
            case nameof(VideoInputData.BorderHue):
                OnRequestSetWindowBorderHue?.Invoke(windowIndex, input.BorderHue);
                break;
            case nameof(VideoInputData.BorderSaturation):
                OnRequestSetWindowBorderSaturation?.Invoke(windowIndex, input.BorderSaturation);
                break;
            case nameof(VideoInputData.BorderBrightness):
                OnRequestSetWindowBorderBrightness?.Invoke(windowIndex, input.BorderBrightness);
                // Property names not listed above fall through without raising anything.
                break;
        }
    }

    /// <summary>
    /// The list is refilled before each input's binding is refreshed, so the refresh sees the new
    /// names; listeners on AvailableSourcesUpdated run last.
    /// </summary>
    public void UpdateAvailableSources(IEnumerable<int> sourceIds)
    {
        AvailableSources.Clear();

        foreach (int id in sourceIds)
        {
            string displayName = GetSourceDisplayName(id);
            AvailableSources.Add(displayName);
        }

        foreach (var input in VideoInputs)
        {
            input.RefreshVideoSourceBinding();
        }

        OnPropertyChanged(nameof(SelectedVideoInput));
        AvailableSourcesUpdated?.Invoke();
    }

    public void UpdateAvailableFillSources(IEnumerable<int> sourceIds)
    {
        // Remembers the selection before the list is cleared, so it survives the rebuild.
        string currentSelection = _selectedFillSource;
        _suppressFillSourceEvent = true;
        try
        {
            AvailableFillSources.Clear();
            foreach (int id in sourceIds)
            {
                string displayName = GetSourceDisplayName(id);
                AvailableFillSources.Add(displayName);
            }

            // Written to the field directly, so the selection is kept even if the new list lacks
            // it, and no fill-source request is sent.
            _selectedFillSource = currentSelection;
        }
        finally
        {
            _suppressFillSourceEvent = false;
        }
        // Raised after the flag is cleared, so bindings re-read the kept selection against the new
        // list.
        OnPropertyChanged(nameof(SelectedFillSource));
    }

    public string NormalizeVideoSource(string rawSource)
    {
        // Round-trips through the ID to get the canonical name; for example "Input 3" resolves to
        // ID 3 and then to whatever name the capabilities give for 3.
        string normalized = GetSourceDisplayName(GetSourceIdFromDisplayName(rawSource));

        // With no list loaded there is nothing to check against, so the canonical name is returned
        // as it is.
        if (AvailableSources.Count == 0)
            return normalized;

        if (AvailableSources.Contains(normalized))
            return normalized;

        // A name that is not in the list is replaced by the first available source rather than
        // left invalid.
        return AvailableSources[0];
    }

    /// <summary>
    /// -1 until assigned; every assignment, including a repeat of the same value, is forwarded to
    /// DeviceCapabilities.SetDeviceType.
    /// </summary>
    private static int _deviceType = -1;
    public static int DeviceType
    {
        get { return _deviceType; }
        set
        {
            _deviceType = value;
            DeviceCapabilities.SetDeviceType(value);
        }
    }

    /// <summary>
    /// Used by both classes, so names follow DeviceCapabilities.Current at the moment of each call.
    /// </summary>
    public static string GetSourceDisplayName(int sourceId) =>
        DeviceCapabilities.Current.GetSourceName(sourceId);

    /// <summary>
    /// Null or empty names map to 0. Capability names are tried first; only when they don't match
    /// is the "Input N" form parsed.
    /// </summary>
    public static int GetSourceIdFromDisplayName(string displayName)
    {
        if (string.IsNullOrEmpty(displayName))
            return 0;

        // Device capability names win.
        if (DeviceCapabilities.Current.TryGetSourceId(displayName) is { } manifestId)
            return manifestId;

        // Fallback: "Input N" parsing.
        return ParseInputNumber(displayName);
    }

    /// <summary>
    /// Maps any sourceId-bearing name to its canonical display string.
    /// Returns the name unchanged while the device type is unknown.
    /// </summary>
    public static string CanonicalSourceName(string name)
    {
        // While the device type is unknown the name passes through unchanged instead of being
        // forced through ID 0.
        if (!DeviceCapabilities.IsKnown) return name;
        return GetSourceDisplayName(GetSourceIdFromDisplayName(name));
    }

    private static int ParseInputNumber(string displayName)
    {
        // Case-sensitive prefix: "Input 12" gives 12, but "input 12" and "Input x" give 0;
        // int.TryParse also accepts a sign, so "Input -2" gives -2.
        if (!string.IsNullOrEmpty(displayName) &&
            displayName.StartsWith("Input ") &&
            int.TryParse(displayName.Substring(6), out int inputNum))
        {
            return inputNum;
        }
        return 0;
    }
}
