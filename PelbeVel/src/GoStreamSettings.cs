/*
 * Groups the smaller switcher settings models. A network input slot watches its fields,
 * republishes its dirty and confirm state, then confirms, cancels or clears all fields together
 * and asks its owner to re-read. Route, rotation and source map rows each pair an id and a name
 * with a selector over their own options. The input mode holds user changes until the owner
 * confirms or cancels them. Mix-minus channels only report user toggles once the switcher has
 * reported their state.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace PelbeVel;

/// <summary>
/// Network input slot: a set of editable fields that are confirmed,
/// cancelled or cleared together.
/// </summary>
public sealed class NetworkInputSlot : INotifyPropertyChanged
{
    public TextSetting Status { get; } = new("Status", editable: false);

    public NetworkInputSlot(string title, int index,
        IReadOnlyList<TextSetting> fields, AudioParam? buffer)
    {
        Title = title;
        Index = index;
        Fields = fields;
        Buffer = buffer;
        // Dirty/invalid state of any field changes Confirm
        // enablement in this slot.
        foreach (var field in fields)
            field.PropertyChanged += (_, e) =>
            {
                // Only these two field properties affect the slot; both derived properties are
                // re-announced because CanConfirm depends on IsDirty as well as on validity.
                if (e.PropertyName is nameof(TextSetting.IsDirty) or nameof(TextSetting.IsInvalid))
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDirty)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanConfirm)));
                }
            };
    }

    /// <summary>Buffer size parameter, or null when there is none.</summary>
    public AudioParam? Buffer { get; }

    public bool HasBuffer => Buffer != null;

    public string Title { get; }
    public int Index { get; }
    public IReadOnlyList<TextSetting> Fields { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>True when any field has unsent edits.</summary>
    public bool IsDirty => Fields.Any(f => f.IsDirty);

    /// <summary>Confirm needs a change that every field validates; malformed
    /// input must be fixed or cancelled, not silently reverted.</summary>
    public bool CanConfirm => IsDirty && !Fields.Any(f => f.IsInvalid);

    /// <summary>True when any field can be cleared.</summary>
    public bool CanClear => Fields.Any(f => f.Clearable);

    /// <summary>Raised once after a confirm or clear so the owner can
    /// re-read the settings.</summary>
    public Action? RefreshRequested { get; set; }

    /// <summary>Strips a typed prefix from each field, then commits every
    /// field when the edit is valid.</summary>
    public void Confirm()
    {
        foreach (var field in Fields)
        {
            // Example: for a field with prefix "abc", the typed text " ABC123 " becomes "123".
            var text = field.Text.Trim();
            if (field.HasPrefix && text.StartsWith(field.Prefix, StringComparison.OrdinalIgnoreCase))
                text = text.Substring(field.Prefix.Length);
            field.Text = text;
        }

        // Validity is judged on the cleaned text; when it fails, the cleaned text stays in the
        // fields and nothing is committed.
        if (!CanConfirm)
            return;

        // Every field is committed, not only the dirty ones, and a single refresh follows.
        foreach (var field in Fields)
            field.Commit(false);
        RefreshRequested?.Invoke();
    }

    /// <summary>Discards unsent edits and restores the last controller values.</summary>
    public void Cancel()
    {
        foreach (var field in Fields)
            field.Revert();
    }

    /// <summary>Sends every clearable field as an empty string; fields
    /// without that concept restore their last accepted value.</summary>
    public void Clear()
    {
        foreach (var field in Fields)
        {
            // A clearable field sends empty text; every other field drops its edits, and one
            // refresh follows in all cases.
            if (field.Clearable)
            {
                field.Text = "";
                field.Commit(true);
            }
            else
            {
                field.Revert();
            }
        }
        RefreshRequested?.Invoke();
    }
}

/// <summary>
/// Source selection for one output. The selector carries the actual
/// source id.
/// </summary>
public sealed class OutputRouteRow
{
    public int OutputId { get; }
    public string Name { get; }
    public ObservableCollection<DskSourceOption> Options { get; } = new();
    public KeySourceSelector Source { get; }

    public OutputRouteRow(int outputId, string name)
    {
        OutputId = outputId;
        Name = name;
        Source = new KeySourceSelector(Options);
    }
}

/// <summary>Rotation mode for one landscape input slot.</summary>
public sealed class LandscapeInputRow
{
    public int SourceId { get; }
    public string Name { get; }
    public ObservableCollection<string> RotationOptions { get; } = new();
    public KeyChoiceSelector Rotation { get; }

    public LandscapeInputRow(int sourceId, string name)
    {
        SourceId = sourceId;
        Name = name;
        Rotation = new KeyChoiceSelector(RotationOptions);
        // The order fixes the indexes: 0 is Clockwise and 1 is Counterclockwise.
        RotationOptions.Add("Clockwise");
        RotationOptions.Add("Counterclockwise");
    }
}

/// <summary>
/// Source map entry: one selector per source.
/// </summary>
public sealed class SourceMapRow
{
    public int SourceId { get; }
    public string Name { get; }
    public ObservableCollection<string> Options { get; } = new();
    public KeyChoiceSelector Choice { get; }

    /// <summary>Index into Options for the last accepted value; -1 until the
    /// device reports one.</summary>
    public int RemoteIndex { get; set; } = -1;

    /// <summary>Last reported value as text.</summary>
    public string? RemoteText { get; set; }

    public SourceMapRow(int sourceId, string name)
    {
        SourceId = sourceId;
        Name = name;
        Choice = new KeyChoiceSelector(Options);
    }
}

/// <summary>
/// Input port mode. User changes are reported through ChangeRequested and
/// only sent once confirmed; a cancelled change restores the last reported
/// mode.
/// </summary>
public sealed class InputModeSetting
{
    /// <summary>
    /// The position of each label is the mode number sent and received.
    /// </summary>
    private static readonly string[] Duet8IsoInputModes =
    {
        "4 ports: SDI or HDMI",
        "8 ports Interlaced",
        "8 ports HDMI first",
        "8 ports SDI first",
    };

    private readonly Func<string, Task> _send;
    /// <summary>
    /// Set while a device value is being applied, so that selection is not reported as a user
    /// change.
    /// </summary>
    private bool _applyingRemote;
    /// <summary>
    /// Last mode reported or confirmed; -1 means none is known yet.
    /// </summary>
    private int _remote = -1;

    public ObservableCollection<string> Options { get; } = new();
    public KeyChoiceSelector Choice { get; }

    public InputModeSetting(Func<string, Task> send)
    {
        _send = send;
        Choice = new KeyChoiceSelector(Options);
        foreach (var mode in Duet8IsoInputModes)
            Options.Add(mode);
        Choice.UserChanged += () =>
        {
            if (!_applyingRemote)
                ChangeRequested?.Invoke();
        };
    }

    /// <summary>
    /// Needs device type 10 and an available "inputMode" entry in the protocol.
    /// </summary>
    public static bool IsAvailable =>
        MultiSourceViewModel.DeviceType == 10 &&
        ProtocolBinder.IsAvailable("inputMode", false);

    public event Action? ChangeRequested;

    public void Request()
    {
        if (IsAvailable)
            _send(SettingsHelpers.Get("inputMode"));
    }

    public void HandleMessage(GoStreamMessage msg, IReadOnlyList<JsonElement> elements)
    {
        // The mode is read from the last element, so a value of [0,2] gives mode 2; a non-integer
        // value is ignored.
        if (msg.Id != "inputMode" || elements.Count == 0 ||
            SettingsHelpers.Int(elements[elements.Count - 1]) is not { } mode)
            return;
        _remote = mode;
        Revert(mode);
    }

    public void Confirm(bool confirmed)
    {
        // A confirmed selection becomes the remote mode at once, before any reply; on cancel, or
        // with nothing selected, the selector returns to the last remote mode.
        if (confirmed && Choice.SelectedIndex >= 0)
        {
            _remote = Choice.SelectedIndex;
            _send($"{{\"id\":\"inputMode\",\"type\":\"set\",\"value\":[{Choice.SelectedIndex}]}}");
            return;
        }
        Revert(_remote);
    }

    private void Revert(int index)
    {
        _applyingRemote = true;
        try
        {
            // With no known mode, the selector is only refreshed.
            if (index >= 0)
                Choice.SetIndex(index, true);
            else
                Choice.Refresh();
        }
        finally
        {
            // The flag is cleared even if applying the selection throws.
            _applyingRemote = false;
        }
    }
}

/// <summary>
/// Mix Minus toggle for one audio channel on one output. Knowledge is
/// explicit (IsKnown) rather than inferred from the value: user changes
/// are only reported once the switcher has reported the state.
/// </summary>
public sealed class MixMinusChannel : INotifyPropertyChanged
{
    private readonly Action<MixMinusChannel> _userChanged;
    private bool _isOn;

    public MixMinusChannel(int outputId, string outputName, int sourceId,
        Action<MixMinusChannel> userChanged)
    {
        OutputId = outputId;
        SourceId = sourceId;
        // The channel name comes from the device capabilities by source id, and the tooltip joins
        // it with the output name.
        Name = DeviceCapabilities.Current.GetAudioChannelName(sourceId);
        Tooltip = "Mix Minus: " + Name + " on " + outputName;
        _userChanged = userChanged;
    }

    public int OutputId { get; }
    public int SourceId { get; }
    public string Name { get; }
    public string Tooltip { get; }
    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsOn
    {
        get => _isOn;
        set
        {
            if (_isOn == value)
                return;
            _isOn = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOn)));
            // Until the state is known, a toggle only changes the local value and isn't reported.
            if (IsKnown)
                _userChanged(this);
        }
    }

    /// <summary>False until the switcher has reported the state.</summary>
    public bool IsKnown { get; private set; }

    public void SetFromRemote(bool on)
    {
        // Writes the field directly rather than IsOn, so a device report is never passed back as a
        // user change.
        _isOn = on;
        IsKnown = true;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOn)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsKnown)));
    }
}

/// <summary>
/// One output of the Mix Minus grid with its channel toggles.
/// </summary>
public sealed record MixMinusOutput(int Id, string Name)
{
    /// <summary>
    /// Each output owns its own channel collection, created empty.
    /// </summary>
    public ObservableCollection<MixMinusChannel> Channels { get; } = new();
}
