/*
 * The Switcher module: transition style and rate, preview transition, the next-transition layers,
 * upstream keys and DSKs on air, fade to black, the PIP source and the two multi-source windows.
 * Every control sends its "set" through the main view model; the device's status messages come
 * back through GoStreamBejovoUzenetek, which calls the *FromRemote and Update* methods here. While
 * such a call updates a control, _fromRemote stops the control's handler from sending it back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace PelbeVel;

public class SwitcherControlWindow : Window
{
    /// <summary>
    /// The order of these names is the order of the style box's items. Incoming styles are matched
    /// against them with case ignored, so a style the device reports as "wipe" selects "Wipe".
    /// </summary>
    private static readonly string[] Styles = { "Mix", "Dip", "Wipe" };

    private readonly MainViewModel _vm;
    /// <summary>
    /// This flag is true only while FromRemote runs its action. Send checks it, so a handler fired
    /// by a value the device reported sends nothing back.
    /// </summary>
    private bool _fromRemote;

    private readonly ComboBox _styleBox = new() { ItemsSource = Styles, Width = 120 };
    private readonly NumericUpDown _mixRate = Rate();
    private readonly CheckBox _previewTransition = new() { Content = "Preview transition" };
    private readonly CheckBox _background = new() { Content = "Background" };
    private readonly TextBlock _nextLayers = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel _keys = Row();
    private readonly StackPanel _dsks = Row();
    private readonly NumericUpDown _ftbRate = Rate();
    private readonly Button _ftbButton = new() { Content = "FTB" };
    private readonly TextBlock _ftbStatus = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly ComboBox _pipSource = new() { Width = 160 };
    private readonly CheckBox[] _msEnable = { new() { Content = "Window 1" }, new() { Content = "Window 2" } };
    private readonly ComboBox[] _msSource = { new() { Width = 160 }, new() { Width = 160 } };
    /// <summary>
    /// Both maps are keyed by 0-based key or DSK index and hold that index's on-air box with its
    /// last reported enable state. Fill rebuilds them whenever a count arrives.
    /// </summary>
    private readonly Dictionary<int, (CheckBox OnAir, bool Enabled)> _keyItems = new();
    private readonly Dictionary<int, (CheckBox OnAir, bool Enabled)> _dskItems = new();

    public SwitcherControlWindow(MainViewModel vm)
    {
        _vm = vm;
        Title = "Switcher";
        Width = 560;
        SizeToContent = SizeToContent.Height;

        // A null selection gives a null value from Quote, and Send then drops it. Choosing "Wipe"
        // sends {"id":"transitionStyle","type":"set","value":["Wipe"]}.
        _styleBox.SelectionChanged += (_, _) => Send("transitionStyle", Quote(_styleBox.SelectedItem as string));
        // A cleared box has a null Value, which Num turns into null, so nothing is sent. A rate of
        // 1.5 goes out as [1.5].
        _mixRate.ValueChanged += (_, _) => Send("transitionMixRate", Num(_mixRate.Value));
        _previewTransition.IsCheckedChanged += (_, _) => Send("previewTransition", Flag(_previewTransition));
        _background.IsCheckedChanged += (_, _) => Send("backgroundEnable", Flag(_background));
        _ftbRate.ValueChanged += (_, _) => Send("ftbRate", Num(_ftbRate.Value));
        // The fade is a bare set with no value, and it bypasses Send and its flag. The device's
        // answer comes back through SetFtbStatusFromRemote.
        _ftbButton.Click += (_, _) => _ = _vm.SendJsonAsyncFromVm("{\"id\":\"ftb\",\"type\":\"set\"}");
        _pipSource.SelectionChanged += (_, _) =>
        {
            // The value is [0, id]: the first element is always 0 and the second is the chosen
            // source's Id.
            if (_pipSource.SelectedItem is FillSourceItem item) Send("pipFillSource", "0," + item.Id);
        };
        for (int w = 0; w < 2; w++)
        {
            // The for-loop variable is shared by all iterations. Without this copy, every handler
            // would see w after the loop ends, which is 2, and would index past both arrays.
            int window = w;
            // Checking window 2 sends multiSourceWindowEnable [1,1], because windows are 0-based.
            _msEnable[w].IsCheckedChanged += (_, _) => Send("multiSourceWindowEnable", window + "," + Flag(_msEnable[window]));
            _msSource[w].SelectionChanged += (_, _) =>
            {
                if (_msSource[window].SelectedItem is FillSourceItem item) Send("multiSourceWindowSource", window + "," + item.Id);
            };
        }

        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(12),
                Spacing = 10,
                Children =
                {
                    Section("Transition", Row(Label("Style"), _styleBox, Label("Mix rate (s)"), _mixRate), Row(_previewTransition)),
                    Section("Next transition", Row(_background, _nextLayers)),
                    Section("Keys on air", _keys),
                    Section("DSK on air", _dsks),
                    Section("Fade to black", Row(_ftbButton, Label("Rate (s)"), _ftbRate, _ftbStatus)),
                    Section("PIP", Row(Label("Source"), _pipSource)),
                    Section("Multi-source windows", Row(_msEnable[0], _msSource[0]), Row(_msEnable[1], _msSource[1])),
                },
            },
        };

        // Every time the window opens it asks for its full state again. Each answer arrives
        // through the matching *FromRemote or Update* method.
        Opened += (_, _) => RequestAll();
    }

    private void RequestAll()
    {
        // The list ids come before their selections because SelectSourceCore can only select an
        // item that is already in the box. A keyCount or dskCount answer leads to Fill, which then
        // asks for each on-air state.
        foreach (var id in new[] { "transitionStyle", "transitionMixRate", "previewTransition", "backgroundEnable",
                     "nextTransition", "keyCount", "dskCount", "ftbRate", "ftbStatus", "pipFillSourceList", "pipFillSource",
                     "multiSourceWindowSourceList" })
            _ = _vm.SendJsonAsyncFromVm($"{{\"id\":\"{id}\",\"type\":\"get\"}}");
        for (int w = 0; w < 2; w++)
        {
            // Each window's enable flag and source are indexed values, so they are asked for once
            // per window index.
            _ = _vm.SendJsonAsyncFromVm($"{{\"id\":\"multiSourceWindowEnable\",\"type\":\"get\",\"value\":[{w}]}}");
            _ = _vm.SendJsonAsyncFromVm($"{{\"id\":\"multiSourceWindowSource\",\"type\":\"get\",\"value\":[{w}]}}");
        }
    }

    /// <summary>Sends a set unless the change came from the device.</summary>
    private void Send(string id, string? values)
    {
        if (_fromRemote || values == null) return;
        // For example, Send("ftbRate", "2") writes {"id":"ftbRate","type":"set","value":[2]}.
        _ = _vm.SendJsonAsyncFromVm($"{{\"id\":\"{id}\",\"type\":\"set\",\"value\":[{values}]}}");
    }

    /// <summary>Applies a device value to the controls without sending it back.</summary>
    private void FromRemote(Action apply)
    {
        // The finally block clears the flag even when the action throws. These calls are never
        // nested; an inner call would clear the flag for the rest of the outer one.
        _fromRemote = true;
        try { apply(); }
        finally { _fromRemote = false; }
    }

    /// <summary>
    /// A style not found in Styles gives null and clears the box. The SelectionChanged that follows
    /// sends nothing, because the flag is set and Quote returns null.
    /// </summary>
    public void SetTransitionStyleFromRemote(string style) =>
        FromRemote(() => _styleBox.SelectedItem = Styles.FirstOrDefault(s => s.Equals(style, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// The cast from double to decimal throws OverflowException for NaN or out-of-range values. The
    /// flag is still reset on the way out.
    /// </summary>
    public void SetTransitionMixRateFromRemote(double rate) => FromRemote(() => _mixRate.Value = (decimal)rate);

    public void SetFtbRateFromRemote(double rate) => FromRemote(() => _ftbRate.Value = (decimal)rate);

    /// <summary>
    /// There is no FromRemote here because the text block has no handler. Any nonzero status shows
    /// "Black", and 0 shows an empty text.
    /// </summary>
    public void SetFtbStatusFromRemote(int status) => _ftbStatus.Text = status != 0 ? "Black" : "";

    public void SetPreviewTransitionFromRemote(bool enabled) => FromRemote(() => _previewTransition.IsChecked = enabled);

    public void SetBackgroundEnableFromRemote(bool enabled) => FromRemote(() => _background.IsChecked = enabled);

    public void SetNextTransitionFromRemote(List<string> layers)
    {
        // The Background box is ticked only when the list holds exactly "Background". An empty
        // list unticks it and blanks the text.
        FromRemote(() => _background.IsChecked = layers.Contains("Background"));
        _nextLayers.Text = string.Join(", ", layers);
    }

    /// <summary>
    /// Three keys give boxes "Key 1" to "Key 3" at indices 0 to 2.
    /// </summary>
    public void SetKeyCountFromRemote(int count) => Fill(_keys, _keyItems, count, "Key", "keyOnAir");

    public void SetDskCountFromRemote(int count) => Fill(_dsks, _dskItems, count, "DSK", "dskOnAir");

    /// <summary>
    /// Enable changes only IsEnabled, which has no handler, so no flag is needed. Indices that Fill
    /// did not create are ignored.
    /// </summary>
    public void SetKeyEnableFromRemote(int index, bool enabled) => SetEnabled(_keyItems, index, enabled);

    public void SetDskEnableFromRemote(int index, bool enabled) => SetEnabled(_dskItems, index, enabled);

    public void SetKeyOnAirFromRemote(int index, bool onAir) => SetOnAir(_keyItems, index, onAir);

    public void SetDskOnAirFromRemote(int index, bool onAir) => SetOnAir(_dskItems, index, onAir);

    public void UpdatePipSources(List<int> sourceIds) => FillSources(_pipSource, sourceIds);

    public void SetPipSourceFromRemote(int sourceId) => SelectSource(_pipSource, sourceId);

    /// <summary>
    /// Both window boxes get the same source list. Each box keeps its own selection if its id is
    /// still in the list.
    /// </summary>
    public void UpdateMultiSourceWindowSources(List<int> sourceIds)
    {
        foreach (var box in _msSource) FillSources(box, sourceIds);
    }

    public void SetMultiSourceWindowEnableFromRemote(int windowIndex, bool enabled)
    {
        // A window index outside 0..1 is ignored.
        if (windowIndex is >= 0 and < 2) FromRemote(() => _msEnable[windowIndex].IsChecked = enabled);
    }

    public void SetMultiSourceWindowSourceFromRemote(int windowIndex, int sourceId)
    {
        if (windowIndex is >= 0 and < 2) SelectSource(_msSource[windowIndex], sourceId);
    }

    /// <summary>Rebuilds the on-air toggles of the keys or DSKs and asks for their state.</summary>
    private void Fill(StackPanel panel, Dictionary<int, (CheckBox OnAir, bool Enabled)> items, int count, string label, string id)
    {
        // Both the panel and the map are cleared, so going from 4 keys to 2 drops indices 2 and 3.
        // A later SetKeyOnAirFromRemote(3) then does nothing.
        panel.Children.Clear();
        items.Clear();
        for (int i = 0; i < count; i++)
        {
            int index = i;
            var box = new CheckBox { Content = $"{label} {i + 1}" };
            // Ticking "Key 2" sends keyOnAir [1,1]: the index plus its 0 or 1 flag.
            box.IsCheckedChanged += (_, _) => Send(id, index + "," + Flag(box));
            // Each box counts as enabled until the device reports otherwise.
            items[i] = (box, true);
            panel.Children.Add(box);
            // Only the on-air state is asked for here. Enable states arrive only when the device
            // sends them.
            _ = _vm.SendJsonAsyncFromVm($"{{\"id\":\"{id}\",\"type\":\"get\",\"value\":[{i}]}}");
        }
    }

    private static void SetEnabled(Dictionary<int, (CheckBox OnAir, bool Enabled)> items, int index, bool enabled)
    {
        if (!items.TryGetValue(index, out var item)) return;
        item.OnAir.IsEnabled = enabled;
        // The tuple is a value copy, so the new Enabled must be written back into the map to be
        // kept.
        items[index] = (item.OnAir, enabled);
    }

    private void SetOnAir(Dictionary<int, (CheckBox OnAir, bool Enabled)> items, int index, bool onAir)
    {
        if (items.TryGetValue(index, out var item)) FromRemote(() => item.OnAir.IsChecked = onAir);
    }

    private void FillSources(ComboBox box, List<int> sourceIds)
    {
        // The old selection is noted by id before the items are replaced. The new FillSourceItem
        // objects are fresh, so the old item itself cannot be reselected.
        var selected = (box.SelectedItem as FillSourceItem)?.Id;
        FromRemote(() =>
        {
            // This runs inside FromRemote so that the selection change caused by the swap sends no
            // set.
            box.ItemsSource = sourceIds.Select(id => new FillSourceItem(id, MultiSourceViewModel.GetSourceDisplayName(id))).ToList();
            // If the previous id is missing from the new list, the box ends up with no selection.
            if (selected is int id) SelectSourceCore(box, id);
        });
    }

    private void SelectSource(ComboBox box, int sourceId) => FromRemote(() => SelectSourceCore(box, sourceId));

    /// <summary>
    /// Items are matched by Id. If ItemsSource is not a sequence of FillSourceItem, as before the
    /// first list arrives, the selection becomes null.
    /// </summary>
    private static void SelectSourceCore(ComboBox box, int sourceId) =>
        box.SelectedItem = (box.ItemsSource as IEnumerable<FillSourceItem>)?.FirstOrDefault(s => s.Id == sourceId);

    private static string? Quote(string? text) => text == null ? null : "\"" + text + "\"";

    /// <summary>
    /// The invariant culture keeps "." as the decimal mark under any locale, so 0.5 is always sent
    /// as 0.5.
    /// </summary>
    private static string? Num(decimal? value) => value?.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// An indeterminate box, where IsChecked is null, counts as "0".
    /// </summary>
    private static string Flag(CheckBox box) => box.IsChecked == true ? "1" : "0";

    /// <summary>
    /// Both rate boxes range from 0 to 8 seconds in steps of 0.1 and show one decimal place.
    /// </summary>
    private static NumericUpDown Rate() => new() { Minimum = 0, Maximum = 8, Increment = 0.1m, FormatString = "0.0", Width = 120 };

    private static StackPanel Row(params Control[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.AddRange(children);
        return row;
    }

    private static TextBlock Label(string text) => new() { Text = text, VerticalAlignment = VerticalAlignment.Center };

    private static Control Section(string title, params Control[] rows)
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock { Text = title, FontWeight = Avalonia.Media.FontWeight.Bold });
        panel.Children.AddRange(rows);
        return panel;
    }
}
