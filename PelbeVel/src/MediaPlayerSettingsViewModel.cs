/*
 * Builds one slot model per media player and one option per still. It sends a "set" message
 * whenever the operator changes a slot's type or still, and folds incoming "mediaPlayerTypeList",
 * "mediaPlayer" and "still" messages back into those models. Slot counts come from the protocol's
 * index ranges when known, otherwise from fixed or capability defaults. All slots share the one
 * Stills collection, so renaming a still refreshes every slot's selector. RequestAll fills in
 * types, current selections and still names; until a "mediaPlayer" report arrives a slot stays
 * unloaded and sends nothing.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;

namespace PelbeVel;

/// <summary>
/// Media player slot model.
/// </summary>
public sealed class MediaPlayerSettingsViewModel : IDisposable
{
    private readonly Func<string, Task> _send;
    private readonly ProtocolBinder _binder;

    /// <summary>One entry per media player slot.</summary>
    public ObservableCollection<MediaPlayerSlot> Players { get; } = new();
    /// <summary>Still bank entries for the per-player source selectors.</summary>
    public ObservableCollection<DskSourceOption> Stills { get; } = new();
    public TextSetting BrowserUrl { get; } = new TextSetting("URL", false);

    public MediaPlayerSettingsViewModel(Func<string, Task> send)
    {
        _send = send;
        _binder = new ProtocolBinder(send);

        // The reported maximum index is inclusive, so a range ending at 3 gives four players; with
        // no range, two players are assumed.
        int count = GoStreamProtocol.TryGetIndexRange("mediaPlayer", out _, out var maxIndex)
            ? maxIndex + 1
            : 2;
        int stills = GoStreamProtocol.TryGetIndexRange("still", out _, out var maxStill)
            ? maxStill + 1
            : DeviceCapabilities.Current.StillSlotCount;
        // Still ids are zero-based while labels start at 1, so id 0 shows as "1" until its name
        // arrives.
        for (int i = 0; i < stills; i++)
            Stills.Add(new DskSourceOption(i, (i + 1).ToString()));
        for (int i = 0; i < count; i++)
        {
            var slot = new MediaPlayerSlot(i, Stills);
            // Both selectors report through the same method, so every send carries the full index,
            // type and source triple.
            slot.Type.UserChanged += () => SendPlayer(slot);
            slot.Still.UserChanged += () => SendPlayer(slot);
            Players.Add(slot);
        }
        _binder.Bind(BrowserUrl, "browser", 0);
    }

    private void SendPlayer(MediaPlayerSlot slot)
    {
        // Nothing is sent until the device has reported this slot, so selector changes made while
        // loading never go out.
        if (!slot.IsLoaded || slot.Type.SelectedItem is not { } type)
            return;
        int source = 0;
        if (slot.IsStill)
        {
            // With no still selected, this falls back to the last still seen for the slot and
            // remembers the result; non-still types always send source 0.
            source = slot.Still.SourceId ?? slot.LastStill;
            slot.LastStill = source;
        }
        // Example: slot 1 set to type "Still" with still id 2 sends the value [1,"Still",2].
        _send($"{{\"id\":\"mediaPlayer\",\"type\":\"set\",\"value\":[{slot.Index},{ProtocolBinder.QuoteJson(type)},{source}]}}");
    }

    public void RequestAll()
    {
        foreach (var slot in Players)
        {
            _send(SettingsHelpers.Get("mediaPlayerTypeList", slot.Index));
            _send(SettingsHelpers.Get("mediaPlayer", slot.Index));
        }
        foreach (var still in Stills)
            _send(SettingsHelpers.Get("still", still.Id));
        _binder.RequestAll();
    }

    public void HandleMessage(GoStreamMessage msg)
    {
        _binder.HandleMessage(msg);
        // The binder sees every message first; only the three media ids are parsed further here.
        if (msg.Id is not ("mediaPlayerTypeList" or "mediaPlayer" or "still"))
            return;
        var elements = ProtocolBinder.Flatten(msg.Value);
        // Each handled message starts with the slot or still index, followed by at least one
        // value.
        if (elements.Count < 2 || SettingsHelpers.Int(elements[0]) is not { } index)
            return;
        switch (msg.Id)
        {
            case "mediaPlayerTypeList":
                {
                    var slot = Players.FirstOrDefault(p => p.Index == index);
                    // Unknown slot indexes are ignored, and empty type names are dropped from the
                    // list.
                    if (slot != null)
                        ApplyTypeList(slot,
                            SettingsHelpers.Strings(elements.Skip(1))
                                .Where(s => s.Length > 0).ToList());
                    break;
                }
            case "mediaPlayer":
                {
                    var slot = Players.FirstOrDefault(p => p.Index == index);
                    // A player report needs index, type and source; a non-string type becomes
                    // empty and ApplyPlayer then ignores it.
                    if (slot != null && elements.Count >= 3)
                        ApplyPlayer(slot, elements[1].ValueKind == JsonValueKind.String
                            ? elements[1].GetString() ?? "" : "",
                            SettingsHelpers.Int(elements[2]) ?? 0);
                    break;
                }
            case "still":
                ApplyStillName(index, elements[1].ValueKind == JsonValueKind.String
                    ? elements[1].GetString() ?? "" : "");
                break;
        }
    }

    private static void ApplyTypeList(MediaPlayerSlot slot, List<string> types)
    {
        // An empty or unchanged list is left alone, so the selector keeps its current state.
        if (types.Count == 0 || types.SequenceEqual(slot.Types))
            return;
        // The selection is captured before the rebuild clears the list, then restored by its text,
        // so a type that moved to a new position stays selected.
        var selected = slot.Type.SelectedItem;
        ListUpdateGuard.Update(slot.Types, () =>
        {
            slot.Types.Clear();
            foreach (var t in types)
                slot.Types.Add(t);
        });
        int selectedIndex = selected == null ? -1 : slot.Types.IndexOf(selected);
        if (selectedIndex >= 0)
            slot.Type.SetIndex(selectedIndex, true);
        else
            slot.Type.Refresh();
    }

    private static void ApplyPlayer(MediaPlayerSlot slot, string type, int source)
    {
        // An empty type carries nothing to show and leaves the slot unloaded.
        if (type.Length == 0)
            return;
        // A type can be active before it's been published in the list.
        if (!slot.Types.Contains(type))
            ListUpdateGuard.Update(slot.Types, () => slot.Types.Add(type));
        // Marking the slot loaded here is what lets later user changes be sent.
        slot.IsLoaded = true;
        slot.Type.SetIndex(slot.Types.IndexOf(type), true);
        // Only the Still type uses the source; the comparison ignores case.
        if (string.Equals(type, "Still", StringComparison.OrdinalIgnoreCase))
        {
            slot.LastStill = source;
            slot.Still.SetSource(source, true);
        }
    }

    private void ApplyStillName(int index, string path)
    {
        // The list position is looked up by id rather than assumed to equal the index.
        int position = Stills.ToList().FindIndex(s => s.Id == index);
        if (position < 0)
            return;
        // Switchers send the bank path; the file name is what the
        // operator needs to pick the right frame.
        string fileName = Path.GetFileName(path);
        // Example: index 2 with a path ending in logo.png becomes "3: logo.png"; an empty path
        // gives just "3".
        string name = string.IsNullOrEmpty(fileName)
            ? (index + 1).ToString()
            : (index + 1) + ": " + fileName;
        // An unchanged name skips the replacement and the refresh of every slot.
        if (Stills[position].Name == name)
            return;
        // The entry is replaced by a new option with the same id, and each slot's Still selector
        // is then refreshed so it shows the new name.
        ListUpdateGuard.Update(Stills, () => Stills[position] = new DskSourceOption(index, name));
        foreach (var slot in Players)
            slot.Still.Refresh();
    }

    public void Dispose() => _binder.Dispose();
}
