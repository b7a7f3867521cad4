/*
 * Builds and keeps in sync the switcher's I/O settings page: the constructor creates the rows and
 * bindings, RequestAll asks the device for every list and current value, and HandleMessage routes
 * each reply into the matching collection. List replies such as the source list, output lists and
 * mix-minus sources rebuild rows and then send follow-up requests for each row's options and
 * current value. So rows usually exist before their values arrive. User edits go back as JSON
 * "set" commands, either through ProtocolBinder bindings or through hand-built strings. Input mode
 * and output format changes are not sent at once: they raise an event and wait for a Confirm call,
 * which sends the change or restores the last value the device reported.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using Avalonia.Threading;

namespace PelbeVel;

/// <summary>
/// Owns the binder and must be disposed so the binder is disposed with it; HasSourceMap is the only
/// property it announces through PropertyChanged.
/// </summary>
public sealed class IoSetupViewModel : System.ComponentModel.INotifyPropertyChanged, System.IDisposable
{
    /// <summary>
    /// Sends one JSON command string; the returned tasks are never awaited here, so requests go out
    /// in call order without waiting for replies.
    /// </summary>
    private readonly System.Func<string, System.Threading.Tasks.Task> _send;
    private readonly ProtocolBinder _binder;
    /// <summary>
    /// Handles the confirm-before-send flow for input mode; this class only forwards requests,
    /// replies and confirmations to it.
    /// </summary>
    private readonly InputModeSetting _inputMode;
    /// <summary>
    /// Index in OutFormats of the format the device last reported or that was last confirmed; -1
    /// until either happens, and then a rejected change falls back to Refresh.
    /// </summary>
    private int _outFormatRemote = -1;
    /// <summary>
    /// True only while RevertChoice is moving the selection, so a UserChanged raised by that
    /// programmatic move does not ask the user to confirm again.
    /// </summary>
    private bool _applyingRemote;

    public ObservableCollection<string> OutFormats { get; } = new();
    public ObservableCollection<string> LandscapeModes { get; } = new();
    public ObservableCollection<LandscapeInputRow> LandscapeInputs { get; } = new();
    public ObservableCollection<SourceMapRow> SourceMap { get; } = new();
    public ObservableCollection<ColorSpaceRow> InputColorSpaces { get; } = new();
    public ObservableCollection<ColorSpaceRow> OutputColorSpaces { get; } = new();
    public ObservableCollection<OutputRouteRow> VideoOutputs { get; } = new();
    public ObservableCollection<OutputRouteRow> AudioOutputs { get; } = new();
    public ObservableCollection<NetworkInputSlot> RtmpPullSlots { get; } = new();
    public ObservableCollection<NetworkInputSlot> SrtListenerSlots { get; } = new();
    public ObservableCollection<NetworkInputSlot> SrtCallerSlots { get; } = new();

    public KeyChoiceSelector LandscapeMode { get; }
    public bool HasLandscapeMode => DeviceCapabilities.Current.DeviceType == DeviceTypes.Whitebox;
    public KeyChoiceSelector InputMode => _inputMode.Choice;
    public KeyChoiceSelector OutFormat { get; }
    public bool HasInputMode => InputModeSetting.IsAvailable;
    public event System.Action? InputModeChangeRequested
    {
        add => _inputMode.ChangeRequested += value;
        remove => _inputMode.ChangeRequested -= value;
    }
    public event System.Action? OutFormatChangeRequested;
    /// <summary>
    /// Becomes true once either the input-mode source list or the port-type ranges have added rows.
    /// </summary>
    public bool HasSourceMap => SourceMap.Count > 0;

    private static readonly string[] DefaultColorSpaces =
    {
        "Auto", "RGB Full", "RGB Limit", "YC422 Full", "YC422 Limit",
        "YC444 Full", "YC444 Limit"
    };
    private static readonly int[] AuxInputIds = { 4001, 4002, 4003, 4004 };
    /// <summary>
    /// Built fresh on each read; Whitebox devices get color-space rows for eight inputs, others for
    /// four.
    /// </summary>
    private static int[] ColorSpaceInputIds =>
        DeviceCapabilities.Current.DeviceType == DeviceTypes.Whitebox
            ? new[] { 1, 2, 3, 4, 5, 6, 7, 8 }
            : new[] { 1, 2, 3, 4 };
    private static readonly int[] ColorSpaceOutputIds = { 21001, 21002 };

    private static readonly System.Collections.Generic.Dictionary<int, string> IoNames = new()
    {
        [IoSource.Black] = "Black",
        [IoSource.Input1] = "In1", [IoSource.Input2] = "In2", [IoSource.Input3] = "In3",
        [IoSource.Input4] = "In4", [IoSource.Input5] = "In5", [IoSource.Input6] = "In6",
        [IoSource.Input7] = "In7", [IoSource.Input8] = "In8",
        [IoSource.ColorBar] = "Color Bar",
        [IoSource.Color] = "Color", [IoSource.Color2] = "Color 2",
        [IoSource.Multiview] = "Multiview", [IoSource.Program] = "PGM", [IoSource.Preview] = "PVW",
        [IoSource.MP] = "MP", [IoSource.MPK] = "MPK", [IoSource.MP2] = "MP2", [IoSource.MP2K] = "MP2K",
        [IoSource.Aux] = "AUX", [IoSource.Aux2] = "AUX2", [IoSource.Aux3] = "AUX3", [IoSource.Aux4] = "AUX4",
        [IoSource.MultiSource] = "MultiSource",
        [IoSource.SdiOut] = "SDI Output", [IoSource.SdiOut2] = "SDI Output 2",
        [IoSource.HdmiOut] = "HDMI Output", [IoSource.HdmiOut2] = "HDMI Output 2",
        [IoSource.UsbOut] = "USB Output", [IoSource.StreamingOut] = "Streaming Output",
        [IoSource.DpOut] = "DP Out",
        [IoSource.Mic1] = "MIC 1", [IoSource.Mic2] = "MIC 2", [IoSource.Mic3] = "MIC 3",
        [IoSource.Mic4] = "MIC 4", [IoSource.Headphone] = "Headphone",
        [IoSource.Clean] = "Clean",
    };

    /// <summary>
    /// On Whitebox, names reported by the device win; otherwise the static table is used, and ids
    /// missing from both get their name from MultiSourceViewModel.
    /// </summary>
    private static string IoName(int id)
    {
        var caps = DeviceCapabilities.Current;
        if (caps.DeviceType == DeviceTypes.Whitebox && caps.SourceNames.TryGetValue(id, out var name))
            return name;
        return IoNames.TryGetValue(id, out var fallback) ? fallback : MultiSourceViewModel.GetSourceDisplayName(id);
    }

    // Ids 4001-4004 name inputs In5-In8.
    private static string OutputSourceName(int id) =>
        DeviceCapabilities.Current.DeviceType == DeviceTypes.WhiteboxOG &&
        id is >= 4001 and <= 4004
            ? $"In{id - 4001 + 5}"
            : IoName(id);

    /// <summary>
    /// Color-space rows are created for every known port, but they stay hidden until the device
    /// reports a value. Landscape bindings exist only on Whitebox, and every network slot type gets
    /// the same number of slots.
    /// </summary>
    public IoSetupViewModel(System.Func<string, System.Threading.Tasks.Task> send)
    {
        _send = send;
        _binder = new ProtocolBinder(send);
        _inputMode = new InputModeSetting(send);

        OutFormat = new KeyChoiceSelector(OutFormats);
        // Only user picks reach the confirmation event; picks made during RevertChoice are
        // filtered out by the _applyingRemote flag.
        OutFormat.UserChanged += () =>
        {
            if (!_applyingRemote) OutFormatChangeRequested?.Invoke();
        };

        foreach (var id in ColorSpaceInputIds)
            InputColorSpaces.Add(CreateColorSpaceRow(id));
        foreach (var id in ColorSpaceOutputIds)
            OutputColorSpaces.Add(CreateColorSpaceRow(id));

        bool whitebox = DeviceCapabilities.Current.DeviceType == DeviceTypes.Whitebox;
        int slotCount = SettingsHelpers.NetworkInputCount;

        LandscapeMode = new KeyChoiceSelector(LandscapeModes);
        LandscapeModes.Add("Landscape");
        LandscapeModes.Add("Portrait");
        // Twelve rotation rows are bound on Whitebox: inputs 1-8 and aux ids 4001-4004, each
        // sending its own id with the rotation command.
        if (whitebox)
        {
            _binder.Bind(LandscapeMode, IoCommand.LandscapeMode);
            foreach (var id in new[] { 1, 2, 3, 4, 5, 6, 7, 8, 4001, 4002, 4003, 4004 })
            {
                var row = new LandscapeInputRow(id, IoName(id));
                _binder.Bind(row.Rotation, IoCommand.LandscapeInputRotate, id);
                LandscapeInputs.Add(row);
            }
        }

        // Each slot index gets one RTMP pull, one SRT listener and one SRT caller entry; the
        // buffer setting is only created on Whitebox because a null buffer id skips it in
        // CreateSlot.
        for (int i = 0; i < slotCount; i++)
        {
            RtmpPullSlots.Add(CreateSlot("RTMP", i, whitebox ? IoCommand.RtmpPullInputBufferDuration : null,
                IoCommand.RtmpPullInputValue,
                new TextSetting("URL", false)
                    { Id = IoCommand.RtmpPullInputUrl, Prefix = "rtmp://", SendsPrefix = true, Clearable = true, Placeholder = "RTMP Server IP Address and app name." },
                new TextSetting("Key", false)
                    { Id = IoCommand.RtmpPullInputKey, Clearable = true, Placeholder = "Enter the Stream Key provided by the RTMP server." }));
            SrtListenerSlots.Add(CreateSlot("SRT Listener", i, whitebox ? IoCommand.SrtListenerInputBufferDuration : null,
                IoCommand.SrtListenerInputValue,
                new TextSetting("IP Address", false)
                    { Id = IoCommand.SrtListenerInputIpAddress, Prefix = "srt://", Required = true, Placeholder = "Enter the IP address of the SRT Listener." },
                PortField(IoCommand.SrtListenerInputPort)));
            SrtCallerSlots.Add(CreateSlot("SRT Caller", i, whitebox ? IoCommand.SrtCallerInputBufferDuration : null,
                IoCommand.SrtCallerInputValue,
                new TextSetting("IP Address", false)
                    { Id = IoCommand.SrtCallerInputIpAddress, Prefix = "srt://", Required = true, Placeholder = "Enter the IP address of the SRT Caller." },
                PortField(IoCommand.SrtCallerInputPort),
                new TextSetting("Stream ID", false)
                    { Id = IoCommand.SrtCallerInputStreamId, Clearable = true, Placeholder = "Empty or 0-256 characters", MaxLength = 256 }));
        }
    }

    /// <summary>
    /// Five fixed mix-minus outputs; their channel lists stay empty until the device's audio input
    /// source list arrives.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<MixMinusOutput> MixMinusOutputs { get; } = new[]
    {
        new MixMinusOutput(21001, "Out 1"),
        new MixMinusOutput(21002, "Out 2"),
        new MixMinusOutput(20001, "Out 3"),
        new MixMinusOutput(20002, "Out 4"),
        new MixMinusOutput(22001, "Webcam"),
    };
    public bool HasMixMinus => DeviceCapabilities.Current.DeviceType == DeviceTypes.Whitebox;

    /// <summary>
    /// If the device list is empty, nothing is rebuilt or requested. An output's channels are
    /// rebuilt only when its source ids differ in order or content, so unchanged rows keep their
    /// state. Either way a get is sent for every output and source pair: with 4 sources that is 5 ×
    /// 4 = 20 requests.
    /// </summary>
    private void BuildMixMinus(System.Collections.Generic.List<JsonElement> elements)
    {
        var ids = elements.Select(SettingsHelpers.Int).OfType<int>().ToList();
        if (ids.Count == 0) return;
        foreach (var output in MixMinusOutputs)
        {
            if (!ids.SequenceEqual(output.Channels.Select(c => c.SourceId)))
            {
                output.Channels.Clear();
                foreach (var sourceId in ids)
                    output.Channels.Add(new MixMinusChannel(output.Id, output.Name, sourceId, SendMixMinus));
            }
            foreach (var channel in ids) _send(SettingsHelpers.Get(IoCommand.AudioMixerMixMinus, output.Id, channel));
        }
    }

    /// <summary>
    /// Value is [output, source, state]; state is 1 unless IsOn is exactly false.
    /// </summary>
    private void SendMixMinus(MixMinusChannel channel) =>
        _send($"{{\"id\":\"audioMixerMixMinus\",\"type\":\"set\",\"value\":[{channel.OutputId},{channel.SourceId},{(channel.IsOn != false ? 1 : 0)}]}}");

    /// <summary>
    /// Needs three integers: output id, source id and a state where any nonzero value means on.
    /// Replies for an unknown output or source are dropped.
    /// </summary>
    private void ApplyMixMinus(System.Collections.Generic.List<JsonElement> elements)
    {
        if (elements.Count < 3 || SettingsHelpers.Int(elements[0]) is not int outputId ||
            SettingsHelpers.Int(elements[1]) is not int sourceId || SettingsHelpers.Int(elements[2]) is not int state) return;
        var output = MixMinusOutputs.FirstOrDefault(o => o.Id == outputId);
        output?.Channels.FirstOrDefault(c => c.SourceId == sourceId)?.SetFromRemote(state != 0);
    }

    /// <summary>
    /// Edits are sent only after ApplyColorSpace has marked the row visible, so ports the device
    /// never reported cannot be changed, and a cleared selection sends nothing.
    /// </summary>
    private ColorSpaceRow CreateColorSpaceRow(int id)
    {
        var row = new ColorSpaceRow(id, IoName(id), DefaultColorSpaces);
        row.Choice.UserChanged += () =>
        {
            if (!row.IsVisible || row.Choice.SelectedItem is not { } value) return;
            _send($"{{\"id\":\"colorSpace\",\"type\":\"set\",\"value\":[{id},{ProtocolBinder.QuoteJson(value)}]}}");
        };
        return row;
    }

    /// <summary>
    /// Text fields keep local edits while they are bound per slot index. The status is listened to
    /// and added to the request set for that index. RefreshRequested waits 500 ms on the UI
    /// dispatcher before asking again for every field and the status, and repeated calls each
    /// schedule their own refresh.
    /// </summary>
    private NetworkInputSlot CreateSlot(string title, int index, string? bufferId, string statusId,
        params TextSetting[] fields)
    {
        // Buffer range is 20 to 8000 ms.
        var buffer = bufferId == null ? null
            : new AudioParam("Buffer", "ms", 20, 8000, 0, 10);
        var slot = new NetworkInputSlot($"{title} {index + 1}", index, fields, buffer);
        foreach (var field in fields)
        {
            field.HoldsLocalEdits = true;
            _binder.Bind(field, field.Id, index);
        }
        if (buffer != null) _binder.Bind(buffer, bufferId!, index);
        _binder.Listen(slot.Status, statusId, 0, new[] { index }, false);
        _binder.AddRequest(statusId, index);
        slot.RefreshRequested = () => DispatcherTimer.RunOnce(() =>
        {
            foreach (var field in fields) _binder.RequestNow(field.Id, index);
            _binder.RequestNow(statusId, index);
        }, System.TimeSpan.FromMilliseconds(500));
        return slot;
    }

    // Whole-number ports with the usual 1-65535 bound.
    private static TextSetting PortField(string id) =>
        new TextSetting("Port", true)
        {
            Id = id,
            Placeholder = "1-65535",
            NumericRange = (1, 65535),
        };

    /// <summary>
    /// Passes the user's answer to the input-mode setting, which decides whether to send or
    /// restore.
    /// </summary>
    public void ConfirmInputMode(bool confirmed) => _inputMode.Confirm(confirmed);

    /// <summary>
    /// On confirm, the chosen index becomes the fallback before the set is sent, and a get follows
    /// so the device's own answer replaces the selection through the OutFormat reply. On cancel, or
    /// when nothing is selected, the last known index is restored.
    /// </summary>
    public void ConfirmOutFormat(bool confirmed)
    {
        if (confirmed && OutFormat.SelectedItem is { } format)
        {
            _outFormatRemote = OutFormat.SelectedIndex;
            _send($"{{\"id\":\"outFormat\",\"type\":\"set\",\"value\":[{ProtocolBinder.QuoteJson(format)}]}}");
            _send(SettingsHelpers.Get(IoCommand.OutFormat));
        }
        else RevertChoice(OutFormat, _outFormatRemote);
    }

    /// <summary>
    /// A negative index means no known device value, so the selector is only refreshed instead of
    /// being moved.
    /// </summary>
    private void RevertChoice(KeyChoiceSelector choice, int index)
    {
        _applyingRemote = true;
        try
        {
            if (index >= 0) choice.SetIndex(index, true);
            else choice.Refresh();
        }
        finally { _applyingRemote = false; }
    }

    /// <summary>
    /// Port-type devices start from InputList, other devices from InputModeSourceList when
    /// available, so only one of the two source-map paths is used. Each color-space row asks for
    /// its options first (when ranges are supported) and then its value, so options are usually in
    /// place before the value is selected.
    /// </summary>
    public void RequestAll()
    {
        _inputMode.Request();
        if (UsesPortTypes)
            _send(SettingsHelpers.Get(IoCommand.InputList));
        else if (ProtocolBinder.IsAvailable(IoCommand.InputModeSourceList, false))
            _send(SettingsHelpers.Get(IoCommand.InputModeSourceList));
        _send(SettingsHelpers.Get(IoCommand.OutFormatList));
        _send(SettingsHelpers.Get(IoCommand.OutFormat));
        _send(SettingsHelpers.Get(IoCommand.OutSourceList));
        _send(SettingsHelpers.Get(IoCommand.AudioMixerOutSourceList));
        if (HasMixMinus) _send(SettingsHelpers.Get(IoCommand.AudioMixerInputSourceList));
        bool hasRange = ProtocolBinder.IsAvailable(IoCommand.ColorSpaceRange, true);
        foreach (var row in InputColorSpaces.Concat(OutputColorSpaces))
        {
            if (hasRange) _send(SettingsHelpers.Get(IoCommand.ColorSpaceRange, row.SourceId));
            _send(SettingsHelpers.Get(IoCommand.ColorSpace, row.SourceId));
        }
        _binder.RequestAll();
    }

    /// <summary>
    /// The binder sees every message first, for bound settings; the switch then handles the ids
    /// this class manages itself, using the flattened value list.
    /// </summary>
    public void HandleMessage(GoStreamMessage msg)
    {
        _binder.HandleMessage(msg);
        var e = ProtocolBinder.Flatten(msg.Value);
        switch (msg.Id)
        {
            case GoResponse.InputMode:
                _inputMode.HandleMessage(msg, e);
                break;
            // A changed format list can drop the selection, so the last known format index is
            // selected again; the current format is always asked for afterwards.
            case IoCommand.OutFormatList:
                if (ProtocolBinder.FillStringList(OutFormats, e, "Format") && _outFormatRemote >= 0)
                    RevertChoice(OutFormat, _outFormatRemote);
                _send(SettingsHelpers.Get(IoCommand.OutFormat));
                break;
            case IoCommand.OutFormat:
                // The format is read from the last element. A format missing from the list is
                // appended first, so IndexOf always finds it and the selection can follow the
                // device.
                if (e.Count > 0 && e[^1].ValueKind == JsonValueKind.String)
                {
                    var format = e[^1].GetString() ?? "";
                    if (!OutFormats.Contains(format)) ListUpdateGuard.Update(OutFormats, () => OutFormats.Add(format));
                    _outFormatRemote = OutFormats.IndexOf(format);
                    RevertChoice(OutFormat, _outFormatRemote);
                }
                break;
            case IoCommand.InputModeSourceList:
                BuildSourceMap(e);
                break;
            case IoCommand.InputModeSourceRange:
                ApplySourceMapRange(e);
                break;
            case IoCommand.InputModeSource:
                ApplySourceMap(e);
                break;
            case IoCommand.InputList:
                if (UsesPortTypes)
                    RequestPortTypes(e);
                break;
            // Aux type replies count only on port-type devices, while external port type replies
            // are always handled.
            case IoCommand.AuxTypeRange when UsesPortTypes:
            case IoCommand.InputExternalPortTypeRange:
                ApplyPortTypeRange(e);
                break;
            case IoCommand.AuxType when UsesPortTypes:
            case IoCommand.InputExternalPortType:
                ApplyPortType(e);
                break;
            case IoCommand.ColorSpace:
                ApplyColorSpace(e);
                break;
            case IoCommand.ColorSpaceRange:
                ApplyColorSpaceRange(e);
                break;
            case IoCommand.OutSourceList:
                BuildOutputs(VideoOutputs, e, "outSource", IoCommand.OutSourceRange);
                break;
            case IoCommand.AudioMixerInputSourceList:
                if (HasMixMinus) BuildMixMinus(e);
                break;
            case IoCommand.AudioMixerMixMinus:
                if (HasMixMinus) ApplyMixMinus(e);
                break;
            case IoCommand.AudioMixerOutSourceList:
                BuildOutputs(AudioOutputs, e, "audioMixerOutSource", IoCommand.AudioMixerOutSourceRange);
                break;
            case IoCommand.OutSourceRange:
                ApplyOutputRange(VideoOutputs, e, OutputSourceName);
                break;
            case IoCommand.AudioMixerOutSourceRange:
                ApplyOutputRange(AudioOutputs, e, OutputSourceName);
                break;
        }
    }

    /// <summary>
    /// Rows are rebuilt only when the id list changes. A row's user change is ignored until the
    /// device has reported its index, and the index is then sent as the new source. Each row asks
    /// for its range and then its current value.
    /// </summary>
    private void BuildSourceMap(System.Collections.Generic.List<JsonElement> elements)
    {
        var ids = elements.Select(SettingsHelpers.Int).OfType<int>().ToList();
        if (ids.Count == 0 || ids.SequenceEqual(SourceMap.Select(r => r.SourceId))) return;
        SourceMap.Clear();
        foreach (var id in ids)
        {
            var row = new SourceMapRow(id, OutputSourceName(id));
            row.Choice.UserChanged += () =>
            {
                if (row.RemoteIndex < 0 || row.Choice.SelectedIndex < 0) return;
                row.RemoteIndex = row.Choice.SelectedIndex;
                _send($"{{\"id\":\"inputModeSource\",\"type\":\"set\",\"value\":[{id},{row.Choice.SelectedIndex}]}}");
            };
            SourceMap.Add(row);
            _send(SettingsHelpers.Get(IoCommand.InputModeSourceRange, id));
            _send(SettingsHelpers.Get(IoCommand.InputModeSource, id));
        }
        PropertyChanged?.Invoke(this, new(nameof(HasSourceMap)));
    }

    /// <summary>
    /// Port-type mode needs a Whitebox that also supports InputExternalPortType; RequestAll and
    /// HandleMessage use it to pick between port types and the input-mode source map.
    /// </summary>
    private static bool UsesPortTypes =>
        DeviceCapabilities.Current.DeviceType == DeviceTypes.Whitebox &&
        ProtocolBinder.IsAvailable(IoCommand.InputExternalPortType, true);

    /// <summary>
    /// Aux ids 4001-4004 use the aux type command; every other input uses the external port type
    /// command.
    /// </summary>
    private static string PortTypeCommand(int id) =>
        AuxInputIds.Contains(id) ? IoCommand.AuxType : IoCommand.InputExternalPortType;

    /// <summary>
    /// Takes input ids 1-99 from the list, adds the four aux ids, and skips any id that already has
    /// a row. For each one it asks for the range, using the command id with "Range" appended.
    /// </summary>
    private void RequestPortTypes(System.Collections.Generic.List<JsonElement> elements)
    {
        var ids = elements.Select(SettingsHelpers.Int).OfType<int>().Where(id => id is >= 1 and < 100)
            .Concat(AuxInputIds)
            .Where(id => SourceMap.All(r => r.SourceId != id));
        foreach (var id in ids)
            _send(SettingsHelpers.Get(PortTypeCommand(id) + "Range", id));
    }

    // One row per input, added when its options arrive.
    private void ApplyPortTypeRange(System.Collections.Generic.List<JsonElement> elements)
    {
        if (elements.Count < 2 || SettingsHelpers.Int(elements[0]) is not int id) return;
        var row = SourceMap.FirstOrDefault(r => r.SourceId == id);
        if (row == null)
        {
            row = new SourceMapRow(id, OutputSourceName(id));
            // The handler captures this local, so it keeps pointing at the new row even though the
            // variable row is reassigned.
            var created = row;
            row.Choice.UserChanged += () =>
            {
                // User picks are sent only after the device's type is known; the picked text is
                // sent and also stored, so a later options refill selects it again.
                if (created.RemoteIndex < 0 || created.Choice.SelectedItem is not { } value) return;
                created.RemoteIndex = created.Choice.SelectedIndex;
                created.RemoteText = value;
                _send($"{{\"id\":\"{PortTypeCommand(id)}\",\"type\":\"set\",\"value\":[{id},{ProtocolBinder.QuoteJson(value)}]}}");
            };
            var index = SourceMap.TakeWhile(r => r.SourceId < id).Count();
            SourceMap.Insert(index, row);
            PropertyChanged?.Invoke(this, new(nameof(HasSourceMap)));
            _send(SettingsHelpers.Get(PortTypeCommand(id), id));
        }
        if (ProtocolBinder.FillStringList(row.Options, elements.Skip(1).ToList(), "Type") && row.RemoteText is { } text)
            SelectPortType(row, text);
    }

    /// <summary>
    /// Replies for ids without a row are dropped. A non-string value is kept as its raw JSON text,
    /// so the number 3 becomes "3".
    /// </summary>
    private void ApplyPortType(System.Collections.Generic.List<JsonElement> elements)
    {
        if (elements.Count < 2 || SettingsHelpers.Int(elements[0]) is not int id) return;
        if (SourceMap.FirstOrDefault(r => r.SourceId == id) is not { } row) return;
        var value = elements[1].ValueKind == JsonValueKind.String ? elements[1].GetString() ?? "" : elements[1].GetRawText();
        row.RemoteText = value;
        SelectPortType(row, value);
    }

    /// <summary>
    /// An empty type is not added to the options; it finds no match, so RemoteIndex becomes -1, the
    /// selection is left alone, and user picks for that row are held back.
    /// </summary>
    private static void SelectPortType(SourceMapRow row, string type)
    {
        if (type.Length > 0 && !row.Options.Contains(type))
            ListUpdateGuard.Update(row.Options, () => row.Options.Add(type));
        row.RemoteIndex = row.Options.IndexOf(type);
        if (row.RemoteIndex >= 0)
            row.Choice.SetIndex(row.RemoteIndex, true);
    }

    /// <summary>
    /// Only rows built by BuildSourceMap take options here. After a refill, the index the device
    /// reported earlier is selected again.
    /// </summary>
    private void ApplySourceMapRange(System.Collections.Generic.List<JsonElement> elements)
    {
        if (elements.Count < 2 || SettingsHelpers.Int(elements[0]) is not int id) return;
        var row = SourceMap.FirstOrDefault(r => r.SourceId == id);
        if (row == null) return;
        if (ProtocolBinder.FillStringList(row.Options, elements.Skip(1).ToList(), "Type") && row.RemoteIndex >= 0)
            row.Choice.SetIndex(row.RemoteIndex, true);
    }

    /// <summary>
    /// The device reports an index into the row's options. It is stored even if the options have
    /// not arrived yet, so ApplySourceMapRange can apply it later.
    /// </summary>
    private void ApplySourceMap(System.Collections.Generic.List<JsonElement> elements)
    {
        if (elements.Count < 2 || SettingsHelpers.Int(elements[0]) is not int id ||
            SettingsHelpers.Int(elements[1]) is not int value) return;
        if (SourceMap.FirstOrDefault(r => r.SourceId == id) is not { } row) return;
        row.RemoteIndex = value;
        row.Choice.SetIndex(value, true);
    }

    /// <summary>
    /// A string value is required. A value missing from the options is appended so it can be
    /// selected, and the first reported value makes the row visible and able to send edits.
    /// </summary>
    private void ApplyColorSpace(System.Collections.Generic.List<JsonElement> elements)
    {
        if (elements.Count < 2 || SettingsHelpers.Int(elements[0]) is not int id ||
            elements[1].ValueKind != JsonValueKind.String) return;
        var row = InputColorSpaces.Concat(OutputColorSpaces).FirstOrDefault(r => r.SourceId == id);
        if (row == null) return;
        var value = elements[1].GetString() ?? "";
        if (!row.Options.Contains(value))
            ListUpdateGuard.Update(row.Options, () => row.Options.Add(value));
        row.IsVisible = true;
        row.Choice.SetIndex(row.Options.IndexOf(value), true);
    }

    /// <summary>
    /// The selected text is saved before the refill and then looked up again, so the same color
    /// space stays selected when its position in the new list moves.
    /// </summary>
    private void ApplyColorSpaceRange(System.Collections.Generic.List<JsonElement> elements)
    {
        if (elements.Count < 2 || SettingsHelpers.Int(elements[0]) is not int id) return;
        var row = InputColorSpaces.Concat(OutputColorSpaces).FirstOrDefault(r => r.SourceId == id);
        if (row == null) return;
        var selected = row.Choice.SelectedItem;
        if (ProtocolBinder.FillStringList(row.Options, elements.Skip(1).ToList(), "Color space") && selected != null)
            row.Choice.SetIndex(row.Options.IndexOf(selected), true);
    }

    /// <summary>
    /// Rows are rebuilt only when the output id list changes, each with its source bound to the
    /// given command. Then a general range request goes out, one range request per output, and
    /// finally the current source for each output.
    /// </summary>
    private void BuildOutputs(ObservableCollection<OutputRouteRow> rows, System.Collections.Generic.List<JsonElement> elements, string sourceId, string rangeId)
    {
        var ids = elements.Select(SettingsHelpers.Int).OfType<int>().ToList();
        if (ids.Count == 0 || ids.SequenceEqual(rows.Select(r => r.OutputId))) return;
        rows.Clear();
        foreach (var id in ids)
        {
            var row = new OutputRouteRow(id, IoName(id));
            _binder.Bind(row.Source, sourceId, id);
            rows.Add(row);
        }
        _send(SettingsHelpers.Get(rangeId));
        foreach (var id in ids) _send(SettingsHelpers.Get(rangeId, id));
        foreach (var id in ids) _binder.RequestNow(sourceId, id);
    }

    /// <summary>
    /// Handles two reply shapes. When the first value matches an existing output and more values
    /// follow, the rest are that output's sources: [21001, 1, 2, 3] gives row 21001 the sources 1,
    /// 2 and 3. Otherwise the whole list is applied to every row.
    /// </summary>
    private static void ApplyOutputRange(ObservableCollection<OutputRouteRow> rows,
        System.Collections.Generic.List<JsonElement> elements, System.Func<int, string> name)
    {
        if (elements.Count == 0) return;
        var target = SettingsHelpers.Int(elements[0]) is { } id && elements.Count > 1
            ? rows.FirstOrDefault(r => r.OutputId == id) : null;
        var sources = (target != null ? elements.Skip(1) : elements).Select(SettingsHelpers.Int)
            .OfType<int>().ToList();
        foreach (var row in target != null ? new[] { target } : rows.ToArray())
        {
            // An empty source list, or one equal to the current options in the same order, leaves
            // the row unchanged.
            if (sources.Count == 0 || sources.SequenceEqual(row.Options.Select(o => o.Id))) continue;
            ListUpdateGuard.Update(row.Options, () =>
            {
                row.Options.Clear();
                foreach (var source in sources) row.Options.Add(new DskSourceOption(source, name(source)));
            });
            // After the options are replaced, the bound source is refreshed so its selection
            // matches the new list.
            row.Source.Refresh();
        }
    }

    /// <summary>
    /// Only the binder holds resources here; the collections and events stay in place.
    /// </summary>
    public void Dispose() => _binder.Dispose();

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
