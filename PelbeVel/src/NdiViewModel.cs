/*
 * Lets each network video input be wired to a discovered NDI source. All input slots share one
 * Sources collection, so a single search fills every slot's picker. Search clears that collection
 * and asks the device to scan. ndiList replies then add unique sources. Connect sends the chosen
 * source for a slot and immediately reads it back. The ndiSource read-back updates that slot's
 * Current text, so the displayed connection always reflects what the device reports.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace PelbeVel;

public sealed class NdiSourceItem
{
    public NdiSourceItem(string name, string url) { Name = name; Url = url; }
    public string Name { get; }
    public string Url { get; }
    /// <summary>
    /// With a URL the display is "name  (url)" with two spaces. Without one it is the name alone.
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(Url) ? Name : Name + "  (" + Url + ")";
}

/// <summary>One NDI input slot: the source it is wired to and the source to connect to it.
/// Every slot shares the same NDI source scan.</summary>
public sealed class NdiInputSlot : INotifyPropertyChanged
{
    private NdiSourceItem _selected;
    public NdiInputSlot(int index, ObservableCollection<NdiSourceItem> sources)
    {
        Index = index;
        Sources = sources;
    }
    public int Index { get; }
    public ObservableCollection<NdiSourceItem> Sources { get; }
    /// <summary>
    /// Titles are 1-based, so index 0 is shown as "NDI 1".
    /// </summary>
    public string Title => $"NDI {Index + 1}";
    public InfoValue Current { get; } = new("Connected source");
    public NdiSourceItem Selected { get => _selected;
        set { if (ReferenceEquals(_selected, value)) return; _selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected))); }
    }
    public event PropertyChangedEventHandler PropertyChanged;
}

/// <summary>NDI inputs: each input can connect to an NDI source. Sources are
/// discovered with ndiInputSearch (watch for ndiList) and connected with
/// ndiSource = [index, name, url]; ndiSource read-back = [index, name, url].</summary>
public sealed class NdiViewModel
{
    private readonly Func<string, Task> _send;
    public NdiViewModel(Func<string, Task> send)
    {
        _send = send;
        // One slot is created per network input, each given the same Sources instance.
        for (int i = 0; i < SettingsHelpers.NetworkInputCount; i++)
            Inputs.Add(new NdiInputSlot(i, Sources));
    }
    public ObservableCollection<NdiInputSlot> Inputs { get; } = new();
    public ObservableCollection<NdiSourceItem> Sources { get; } = new();
    public void Search()
    {
        // Clearing first means sources that vanished since the last scan drop out. Results arrive
        // later as ndiList messages.
        Sources.Clear();
        _send("{\"id\":\"ndiInputSearch\",\"type\":\"set\"}");
    }
    public void Connect(NdiInputSlot slot)
    {
        var source = slot.Selected;
        if (source is null) return;
        _send($"{{\"id\":\"ndiSource\",\"type\":\"set\",\"value\":[{slot.Index},{ProtocolBinder.QuoteJson(source.Name)},{ProtocolBinder.QuoteJson(source.Url)}]}}");
        // The read-back request lets the device's reply, not the local choice, set the slot's
        // Current text.
        _send(SettingsHelpers.Get("ndiSource", slot.Index));
    }
    public void RequestAll()
    {
        foreach (var slot in Inputs)
            _send(SettingsHelpers.Get("ndiSource", slot.Index));
        Search();
    }
    public void HandleMessage(GoStreamMessage msg)
    {
        var args = ProtocolBinder.Flatten(msg.Value);
        switch (msg.Id)
        {
            case "ndiList":
                var texts = SettingsHelpers.Strings(args);  // alternating name, url
                // Pairs are read two at a time and a trailing unpaired entry is ignored. Nameless
                // entries are skipped, and pairs already in Sources are not added again, so
                // repeated ndiList replies accumulate without duplicates.
                for (int i = 0; i + 1 < texts.Count; i += 2)
                    if (texts[i].Length > 0 && !Sources.Any(s => s.Name == texts[i] && s.Url == texts[i + 1]))
                        Sources.Add(new NdiSourceItem(texts[i], texts[i + 1]));
                break;
            case "ndiSource" when args.Count >= 3 && SettingsHelpers.Int(args[0]) is { } index:
                var slot = Inputs.FirstOrDefault(i => i.Index == index);
                // Replies for an index with no matching slot are ignored.
                if (slot is null) break;
                var name = SettingsHelpers.Str(args[1]);
                var url = SettingsHelpers.Str(args[2]);
                // Both fields being empty means the slot has no source.
                slot.Current.Value = name.Length == 0 && url.Length == 0 ? "Not connected" : new NdiSourceItem(name, url).ToString();
                break;
        }
    }
}
