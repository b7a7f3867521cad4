/*
 * Ties settings-page models (AudioParam, AudioToggle, KeySourceSelector, KeyChoiceSelector,
 * TextSetting) to protocol ids. A user change of a bound model goes out as a "set" through the
 * send function; RequestAll asks for every bound id with a "get"; HandleMessage applies a device
 * value to every model bound to its id through the model's remote path, so nothing is sent back.
 * A value list is laid out as [sub-indices..., values...]: a binding matches a message when its
 * sub-indices lead the list, and reads the value at its position after them. The static helpers
 * read device lists and quote strings for the JSON the pages build themselves.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace PelbeVel;

public sealed class ProtocolBinder : IDisposable
{
    private sealed record Binding(string ReadId, int[] SubIndices, int Position, Action<JsonElement> Apply, Action Detach);

    private readonly Func<string, Task> _send;
    private readonly List<Binding> _bindings = new();
    private readonly List<(string Id, Action<IReadOnlyList<JsonElement>> Handler)> _lists = new();
    private readonly List<string> _requests = new();
    /// <summary>True while a device value is applied, so no change can be sent back.</summary>
    private bool _applying;
    private bool _disposed;

    public ProtocolBinder(Func<string, Task> send) => _send = send;

    /// <summary>
    /// Binds a model to an id it is read from, set and requested with: Bind(rate, "ftbRate") or,
    /// with sub-indices, Bind(hue, "colorHue", 1), which sets {"id":"colorHue","value":[1,v]}.
    /// </summary>
    public void Bind(INotifyPropertyChanged model, string id, params int[] subIndices) =>
        Bind(model, id, id, 0, subIndices, true, false);

    /// <summary>
    /// Binds a model that is read from a group value at <paramref name="position"/> (after the
    /// sub-indices) and set through its own <paramref name="id"/> as [sub-indices..., value].
    /// <paramref name="requestsGroup"/> adds the group's get to RequestAll (one member per group
    /// does); <paramref name="byName"/> makes a choice travel as its option text, not its index.
    /// </summary>
    public void Bind(INotifyPropertyChanged model, string groupId, string id, int position, int[] subIndices,
        bool requestsGroup, bool byName)
    {
        Action send = () =>
        {
            if (_applying || _disposed || ValueOf(model, byName) is not { } value) return;
            string prefix = string.Concat(subIndices.Select(i => i.ToString(CultureInfo.InvariantCulture) + ","));
            _send($"{{\"id\":\"{id}\",\"type\":\"set\",\"value\":[{prefix}{value}]}}");
        };
        Action detach = model switch
        {
            AudioParam p => Hook(() => p.UserChanged += send, () => p.UserChanged -= send),
            AudioToggle t => Hook(() => t.UserChanged += send, () => t.UserChanged -= send),
            KeySourceSelector s => Hook(() => s.UserChanged += send, () => s.UserChanged -= send),
            KeyChoiceSelector c => Hook(() => c.UserChanged += send, () => c.UserChanged -= send),
            TextSetting t => Hook(() => t.UserChanged += send, () => t.UserChanged -= send),
            _ => throw new ArgumentException("No protocol binding for " + model.GetType().Name, nameof(model)),
        };
        _bindings.Add(new Binding(groupId, subIndices, position, e => Apply(model, e), detach));
        if (requestsGroup) AddRequest(groupId, subIndices);
    }

    /// <summary>
    /// Reads a model from one more id without sending or requesting anything. A choice takes an
    /// option text or an index either way, so <paramref name="byName"/> changes nothing here.
    /// </summary>
    public void Listen(INotifyPropertyChanged model, string id, int position, int[] subIndices, bool byName)
    {
        if (model is not (AudioParam or AudioToggle or KeySourceSelector or KeyChoiceSelector or TextSetting))
            throw new ArgumentException("No protocol binding for " + model.GetType().Name, nameof(model));
        _bindings.Add(new Binding(id, subIndices, position, e => Apply(model, e), () => { }));
    }

    /// <summary>Calls <paramref name="handler"/> with the flattened value of every message of the id, and requests it.</summary>
    public void BindList(string id, Action<IReadOnlyList<JsonElement>> handler)
    {
        _lists.Add((id, handler));
        AddRequest(id);
    }

    /// <summary>Adds a get to the ones RequestAll sends (once per id and indices).</summary>
    public void AddRequest(string id, params int[] indices)
    {
        string request = SettingsHelpers.Get(id, indices);
        if (!_requests.Contains(request)) _requests.Add(request);
    }

    public void RequestAll()
    {
        if (_disposed) return;
        foreach (var request in _requests)
            _send(request);
    }

    public void RequestNow(string id, params int[] indices)
    {
        if (!_disposed) _send(SettingsHelpers.Get(id, indices));
    }

    /// <summary>Applies a device message to the models bound to its id and to the list handlers.</summary>
    public void HandleMessage(GoStreamMessage msg)
    {
        if (_disposed) return;
        List<JsonElement>? values = null;
        // Index loops: no copy per message (meters arrive many times a second), and a binding a
        // handler adds meanwhile is simply visited too.
        for (int b = 0; b < _bindings.Count; b++)
        {
            var binding = _bindings[b];
            if (binding.ReadId != msg.Id) continue;
            values ??= Flatten(msg.Value);
            int at = binding.SubIndices.Length + binding.Position;
            if (at >= values.Count) continue;
            bool matches = true;
            for (int i = 0; i < binding.SubIndices.Length && matches; i++)
                matches = SettingsHelpers.Int(values[i]) == binding.SubIndices[i];
            if (!matches) continue;
            _applying = true;
            try { binding.Apply(values[at]); }
            finally { _applying = false; }
        }
        for (int l = 0; l < _lists.Count; l++)
            if (_lists[l].Id == msg.Id) _lists[l].Handler(values ??= Flatten(msg.Value));
    }

    /// <summary>Unhooks every model; later messages and requests are ignored.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var binding in _bindings) binding.Detach();
        _bindings.Clear();
        _lists.Clear();
        _requests.Clear();
    }

    private static Action Hook(Action attach, Action detach)
    {
        attach();
        return detach;
    }

    /// <summary>The model's value as a JSON token, or null when it has none to send.</summary>
    private static string? ValueOf(INotifyPropertyChanged model, bool byName) => model switch
    {
        AudioParam p => p.ToProtocolValue(),
        AudioToggle t => t.IsOn ? "1" : "0",
        KeySourceSelector s => s.SourceId?.ToString(CultureInfo.InvariantCulture),
        KeyChoiceSelector c when byName => c.SelectedItem is { } item ? QuoteJson(item) : null,
        KeyChoiceSelector c => c.SelectedIndex >= 0 ? c.SelectedIndex.ToString(CultureInfo.InvariantCulture) : null,
        TextSetting t => t.ToProtocolValue(),
        _ => null,
    };

    /// <summary>Sets a model from one device value, through its remote path.</summary>
    private static void Apply(INotifyPropertyChanged model, JsonElement e)
    {
        double? number = e.ValueKind switch
        {
            JsonValueKind.Number => e.GetDouble(),
            JsonValueKind.True => 1,
            JsonValueKind.False => 0,
            _ => null,
        };
        switch (model)
        {
            case AudioParam p when number is { } v: p.SetFromRemote(v); break;
            case AudioToggle t when number is { } v: t.SetFromRemote(v != 0); break;
            case KeySourceSelector s when SettingsHelpers.Int(e) is { } id: s.SetSource(id, true); break;
            case KeyChoiceSelector c when SettingsHelpers.Int(e) is { } index: c.SetIndex(index, true); break;
            // An option text selects that option; one not in the list is added, as the device uses it.
            case KeyChoiceSelector c when e.ValueKind == JsonValueKind.String:
                string text = e.GetString() ?? "";
                if (!c.Options.Contains(text)) ListUpdateGuard.Update(c.Options, () => c.Options.Add(text));
                c.SetIndex(c.Options.IndexOf(text), true);
                break;
            case TextSetting t: t.SetFromRemote(SettingsHelpers.Str(e)); break;
        }
    }

    /// <summary>
    /// Refills a source list from a device list of source ids, named after the connected device.
    /// Returns false, changing nothing, when the list already holds exactly those sources.
    /// </summary>
    public static bool FillSourceList(ObservableCollection<DskSourceOption> list, IReadOnlyList<JsonElement> elements)
    {
        var options = elements.Select(SettingsHelpers.Int).OfType<int>()
            .Select(id => new DskSourceOption(id, DeviceCapabilities.Current.GetSourceName(id))).ToList();
        if (options.Select(o => (o.Id, o.Name)).SequenceEqual(list.Select(o => (o.Id, o.Name))))
            return false;
        ListUpdateGuard.Update(list, () =>
        {
            list.Clear();
            foreach (var option in options) list.Add(option);
        });
        return true;
    }

    /// <summary>
    /// Refills a list of names from a device list. An entry that is not a non-blank string is named
    /// by <paramref name="fallbackName"/> and its position ("Disk 2"). Returns false, changing
    /// nothing, when the list already holds exactly those names.
    /// </summary>
    public static bool FillStringList(ObservableCollection<string> list, IEnumerable<JsonElement> elements, string fallbackName)
    {
        var names = elements.Select((e, i) => e.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(e.GetString())
            ? e.GetString()! : $"{fallbackName} {i + 1}").ToList();
        if (names.SequenceEqual(list)) return false;
        ListUpdateGuard.Update(list, () =>
        {
            list.Clear();
            foreach (var name in names) list.Add(name);
        });
        return true;
    }

    /// <summary>Flattens nested arrays into their leaf elements; a scalar gives itself, nothing gives an empty list.</summary>
    public static List<JsonElement> Flatten(JsonElement value)
    {
        var result = new List<JsonElement>();
        void Walk(JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Array)
                foreach (var child in element.EnumerateArray()) Walk(child);
            else
                result.Add(element);
        }
        if (value.ValueKind != JsonValueKind.Undefined) Walk(value);
        return result;
    }

    /// <summary>
    /// Whether the loaded protocol map has the id. With no map loaded, a core setting
    /// (<paramref name="optional"/> false) counts as available and an optional one does not.
    /// </summary>
    public static bool IsAvailable(string id, bool optional = false) =>
        GoStreamProtocol.Interfaces.Count == 0 ? !optional : GoStreamProtocol.HasInterface(id);

    /// <summary>A JSON string literal, quotes included: He said "hi" gives "He said \"hi\"".</summary>
    public static string QuoteJson(string? text) =>
        "\"" + JsonEncodedText.Encode(text ?? "", JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString() + "\"";
}
