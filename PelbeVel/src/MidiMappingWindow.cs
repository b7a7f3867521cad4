/*
 * Turns a captured GoStream event into a MIDI mapping and keeps the mapping grid in step with
 * MidiMappingStore. A mapping needs three steps in order: a captured event in _capturedEvent, a
 * mode chosen in SelectMode, then a MIDI control caught by MidiCapture, which arrives in
 * OnMidiTriggerCaptured. _captureTarget is shared by both capture sources and decides whether a
 * captured control creates a mapping or becomes the search filter. The grid shows _view, a
 * filtered and sorted copy of the store that RefreshView rebuilds. _multiSelection holds a
 * multi-row selection across clicks and edits, so Step and LED colour changes can be applied to
 * many rows at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using static PelbeVel.MidiService;

namespace PelbeVel;

/// <summary>Learn MIDI bindings, change values</summary>
public partial class MidiMappingWindow : Window
{
    // ---------- mode selection ----------

    private void SelectMode(MidiMappingMode mode, string? contextNote = null)
    {
        // Mode buttons do nothing until an event has been captured, because there is nothing to
        // map yet.
        if (_capturedEvent is null) return;
        _selectedMode = mode;
        Button_WaitMidi.IsEnabled = true;
        HighlightModeButton(mode);
        // Only Increment and Decrement read the step, so the box is enabled just for them;
        // ParseStep still stores a step on every mapping.
        SetStepBoxEnabled(mode is MidiMappingMode.Increment or MidiMappingMode.Decrement);

        // A context note such as "Loaded preset" becomes "Loaded preset\n" and is put ahead of
        // whichever status follows, including the listening message when auto-listen is on.
        string prefix = string.IsNullOrEmpty(contextNote) ? "" : contextNote + "\n";

        // With auto-listen the mode description below is never shown, because StartMidiListen
        // writes its own status and the method returns here.
        if (MidiMappingStore.AutoListenAfterMode)
        {
            // Skip the extra "Listen" step: start listening right away, so a
            // button mode only needs the MIDI press and a fader/knob mode only
            // the fader or knob to be moved.
            StartMidiListen(prefix);
            return;
        }

        // A mode not listed here gives an empty description, which leaves a gap in the sentence
        // rather than throwing.
        string behaviour = mode switch
        {
            MidiMappingMode.Fixed => "send the captured value as-is",
            MidiMappingMode.Decrement => "decrease the value by one step",
            MidiMappingMode.Increment => "increase the value by one step",
            MidiMappingMode.Fader or MidiMappingMode.Knob => "scale the value across the range",
            MidiMappingMode.Toggle => "read the current state and switch it",
            MidiMappingMode.Follow => "follow the button: on sends 1, off sends 0",
            _ => ""
        };

        bool wantsContinuous = mode is MidiMappingMode.Fader or MidiMappingMode.Knob;
        SetStatus(prefix + $"Mode: {mode} — the MIDI control will {behaviour}.\n" +
                  (wantsContinuous
                      ? "Press 'Listen for MIDI input', then move the fader or knob."
                      : "Press 'Listen for MIDI input', then press the MIDI button."));
    }

    private void OnWaitMidiClick(object? sender, RoutedEventArgs e) => StartMidiListen();

    /// <summary>
    /// Does nothing unless both an event and a mode are set, so the listen button cannot start a
    /// capture that OnMidiTriggerCaptured would drop anyway.
    /// </summary>
    private void StartMidiListen(string prefix = "")
    {
        if (_capturedEvent is null || _selectedMode is null) return;
        if (!IsInputConnected)
        {
            SetStatus(prefix + "No MIDI input device is connected. Connect one on the MIDI tab first.");
            return;
        }

        // Resetting the target to Assign overrides any search capture that is still pending, so
        // the next control builds a mapping instead of filtering the list.
        _captureTarget = CaptureTarget.Assign;
        // Every mode except Fader and Knob waits for a button; Toggle, Follow and Fixed all give
        // true here.
        bool wantsButton = _selectedMode is not (MidiMappingMode.Fader or MidiMappingMode.Knob);
        MidiCapture.StartCapture(wantsButton);
        SetStatus(prefix + (wantsButton
            ? "Listening for MIDI… Press a button (Note or Control Change)."
            : "Listening for MIDI… Move a fader or knob."));
    }

    /// <summary>
    /// Receives every captured MIDI control, and _captureTarget decides whether it becomes a search
    /// filter or a new mapping.
    /// </summary>
    private void OnMidiTriggerCaptured(ControlKind kind, int channel, int number, bool isCc)
    {
        // _captureTarget stays Search after this, so later controls keep replacing the filter
        // until StartMidiListen, Cancel or Clear search sets it back to Assign.
        if (_captureTarget == CaptureTarget.Search)
        {
            // The captured control becomes the free-text filter.
            string label = MidiMappingEntry.BuildTriggerLabel("midi", kind, channel, number, isCc);
            SearchBox.Text = label;
            RefreshView();
            SetStatus($"Filtered by MIDI control: {label} — {_view.Count} matching mapping(s).");
            return;
        }

        // A control that arrives after Cancel or after a finished assignment finds no event or
        // mode and is ignored.
        if (_capturedEvent is null || _selectedMode is null) return;

        MidiMappingMode mode = _selectedMode.Value;
        bool continuousMode = mode is MidiMappingMode.Fader or MidiMappingMode.Knob;
        // The kind is checked in both directions, so a fader cannot take a button mode and a
        // button cannot take Fader or Knob.
        if (continuousMode && kind != ControlKind.Continuous)
        {
            SetStatus("This mode needs a fader or knob (Control Change), not a button. Try again.");
            return;
        }
        if (!continuousMode && kind == ControlKind.Continuous)
        {
            SetStatus("This mode needs a button (Note or Control Change), not a fader or knob. Try again.");
            return;
        }

        // A control that the built-in APC mini control already uses cannot be
        // used at the same time, so refuse it rather than silently ignore it.
        string? blockedBy = MidiMappingStore.BuiltInApcControlEnabled
            ? MidiMappingStore.DescribeBuiltInConflict("midi",
                isCc ? ControlKind.Continuous : kind, number)
            : null;
        // The conflict check is made only while the built-in APC control is on. A button driven by
        // Control Change is looked up as Continuous, so it is compared with faders and knobs by CC
        // number, while a Note button is looked up as Button.
        if (blockedBy is not null)
        {
            SetStatus($"This control is reserved by the built-in APC mini control ('{blockedBy}').\n" +
                      "Turn off 'Use built-in APC mini control' on the MIDI tab to free it, or choose another control.");
            return;
        }

        // An empty, unreadable, zero or negative step becomes 1, so a stored mapping always has a
        // positive step.
        double step = ParseStep();
        // ToList gives the mapping its own lists, so clearing or reusing the captured event
        // afterwards leaves the stored values untouched. The script is copied only for vuScript
        // events.
        var mapping = new MidiMappingEntry
        {
            Source = "midi",
            DeviceName = ConnectedInputName ?? "",
            TriggerKind = kind,
            TriggerChannel = channel,
            TriggerNumber = number,
            // Only a button driven by Control Change is marked as CC.
            TriggerIsCc = kind == ControlKind.Button && isCc,
            InterfaceId = _capturedEvent.InterfaceId,
            DisplayName = _capturedEvent.DisplayName,
            Mode = mode,
            Values = _capturedEvent.Values.ToList(),
            RawValues = _capturedEvent.RawValues.ToList(),
            TargetIndex = _capturedEvent.TargetIndex,
            TargetName = _capturedEvent.TargetName,
            Min = _capturedEvent.Min,
            Max = _capturedEvent.Max,
            IsInteger = _capturedEvent.IsInteger,
            Step = step,
            Script = _capturedEvent.InterfaceId == "vuScript" ? _capturedScript ?? "" : "",
            // Note buttons start with the default LED colour for their number.
            // Faders, knobs and CC buttons keep no colour.
            LedVelocity = kind == ControlKind.Button && !isCc
                ? ApcLedColors.DefaultVelocityFor(number)
                : 0
        };

        // AddOrReplace may replace an existing assignment for the same control,
        // so remember whether there was one before adding the new mapping.
        bool replacedPrevious = MidiMappingStore.HasSameMessage(mapping);
        MidiMappingStore.AddOrReplace(mapping);

        string replaced = replacedPrevious ? "  The previous assignment for this control was replaced." : "";
        SetStatus($"Assigned: {mapping.MidiLabel} → {DescribeEvent(_capturedEvent)} ({mapping.ModeLabel}).{replaced}\n" +
                  "Press 'Listen for GoStream event' to add another mapping.");

        // All capture state is cleared and the mode, step and listen controls are disabled, so the
        // next mapping must start again from a fresh GoStream event.
        MidiCapture.StopCapture();
        _capturedEvent = null;
        _selectedMode = null;
        _capturedScript = null;
        SetModeButtonsEnabled(false);
        SetStepBoxEnabled(false);
        Button_WaitMidi.IsEnabled = false;
        EventText.Text = "No event captured.";
        ComboBox_DirectCommand.SelectedItem = null;
        ResetDirectCommand();
        HideReport();
        RefreshView();
    }

    // ---------- Step box ----------
    //
    // A comma is accepted as well as a point, so a German keyboard does not
    // need to switch its decimal separator just to type a step.
    private void OnStepBoxTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Setting Text below raises this handler again; on that pass there is no comma left, so it
        // returns here and the handler does not loop.
        string? text = StepBox.Text;
        if (string.IsNullOrEmpty(text) || !text.Contains(','))
            return;

        // The replacement keeps the length of the text, so the saved caret index is still valid
        // and typing carries on where it was.
        int caret = StepBox.CaretIndex;
        StepBox.Text = text.Replace(',', '.');
        StepBox.CaretIndex = caret;
    }

    /// <summary>
    /// "0,5" becomes "0.5" and parses as 0.5 under the invariant culture; "abc", "0" and "-2" all
    /// give 1. NumberStyles.Float also accepts forms such as "1e-1", which gives 0.1.
    /// </summary>
    private double ParseStep()
        => double.TryParse(StepBox.Text?.Replace(',', '.'),
               System.Globalization.NumberStyles.Float,
               System.Globalization.CultureInfo.InvariantCulture, out double step) && step > 0
            ? step : 1;

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        // Both capture sources are stopped, so a control or event arriving late cannot create a
        // mapping or change the filter after Cancel.
        GoStreamEventCapture.StopCapture();
        MidiCapture.StopCapture();
        _captureTarget = CaptureTarget.Assign;
        _capturedEvent = null;
        _selectedMode = null;
        _capturedScript = null;
        SetModeButtonsEnabled(false);
        SetStepBoxEnabled(false);
        Button_WaitMidi.IsEnabled = false;
        EventText.Text = "No event captured.";
        ComboBox_DirectCommand.SelectedItem = null;
        ResetDirectCommand();
        HideReport();
        SetStatus("Cancelled. Press 'Listen for GoStream event' to begin.");
    }

    // ---------- MIDI mapping grid ----------
    //
    // Rows can be selected singly, with Ctrl-click (individual rows) or with
    // Shift-click (a range). With more than one row selected, editing the
    // Step of one row sets that same value on all of them — see
    // OnMappingCellEditEnded below.

    private void OnMappingSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The selection may be restored on every refresh; do not let the
        // restoring itself look like the user selecting one row.
        if (_restoringSelection) return;

        // SelectedItems can be null, which is treated as an empty selection.
        List<MidiMappingEntry> selected =
            MappingGrid.SelectedItems?.OfType<MidiMappingEntry>().ToList() ?? new List<MidiMappingEntry>();

        // More than one row selected: hold that selection — a later single
        // cell edit must not collapse it back to one row.
        if (selected.Count > 1)
        {
            // A single click on a row outside this list later clears it; a click on a row inside
            // it brings it back through RestoreMultiSelection.
            _multiSelection = selected;
            return;
        }

        // One row that is part of a running multi-selection was just
        // clicked — most often the click needed to start an in-cell edit.
        // Collapsing here would end up editing a single row, so put the
        // multi-selection back.
        if (selected.Count == 1 && _multiSelection.Contains(selected[0]))
        {
            // The restore is posted to the dispatcher, and _restoringSelection keeps the selection
            // events it raises from reaching this logic again.
            RestoreMultiSelection();
            return;
        }

        // An ordinary single click (or nothing selected) ends any previous
        // multi-selection; a later edit then applies to one row only.
        _multiSelection.Clear();
    }

    private void OnMappingBeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        // With several rows selected, a single click that happens to land on
        // an editable cell must not start an edit: that edit would end as a
        // one-row change and throw the multi-selection away. F2 still works
        // (keyboard input) and applies to the whole selection.
        if (_multiSelection.Count > 1 && e.EditingEventArgs is not KeyEventArgs)
        {
            // Cancelling here keeps the multi-selection intact; an edit started from the keyboard
            // passes and is later spread over the rows by OnMappingCellEditEnded.
            e.Cancel = true;
            SetStatus("Several rows are selected — press F2 to edit the Step of the clicked cell.");
        }
    }

    private void OnMappingPreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
    {
        // Focus the inline editor once it exists: a double click starts the
        // edit on the cell, but without this the first character typed (e.g.
        // the leading "1" of a step) would not reach the TextBox.
        var editor = e.EditingElement;
        if (editor is null) return;

        // Background priority runs the focus after the editor has been placed in the cell; calling
        // Focus straight away could act on an element that is not yet shown.
        Dispatcher.UIThread.Post(() =>
        {
            editor.Focus();
            if (editor is TextBox tb)
                tb.SelectAll();
        }, DispatcherPriority.Background);
    }

    private void OnMappingCellEditEnded(object? sender, DataGridCellEditEndedEventArgs e)
    {
        // The new step is read from the edited entry's Step, so the cell's value must already be
        // on the entry when this runs.
        if (e.Row?.DataContext is not MidiMappingEntry edited) return;
        if (!edited.UsesStep)
        {
            SetStatus("Step has no effect for '" + edited.ModeLabel + "' mappings.");
            return;
        }

        // "0.####" drops trailing zeros and rounds to four places: 2 gives "2", 0.25 gives "0.25",
        // 0.123456 gives "0.1235".
        string stepText = edited.Step.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        // The bulk path is used only when the edited row belongs to the held multi-selection, and
        // only rows whose mode uses a step are changed.
        List<MidiMappingEntry> targets = _multiSelection.Contains(edited)
            ? _multiSelection.Where(m => m.UsesStep).ToList()
            : new List<MidiMappingEntry> { edited };

        if (targets.Count > 1)
        {
            foreach (MidiMappingEntry m in targets)
                m.Step = edited.Step;
            // With 5 rows selected of which 2 ignore the step, 3 rows are updated and the note
            // reports 2 skipped.
            int skipped = _multiSelection.Count - targets.Count;
            string skippedNote = skipped > 0 ? $" ({skipped} row(s) skipped — Step has no effect there.)" : "";
            SetStatus($"Step set to {stepText} for {targets.Count} mappings.{skippedNote}");
            RestoreMultiSelection();
        }
        else
        {
            SetStatus($"Step for {edited.MidiLabel} → {edited.DisplayName} is now {stepText}.");
        }
        // The store is saved in both branches, because the step was changed on the entries
        // directly.
        MidiMappingStore.SaveLast();
    }

    private void OnLedColorSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Setting LedVelocity on the other rows can raise this handler again from their own colour
        // boxes; the flag makes those nested calls return at once.
        if (_applyingLedColor) return;
        // Only Note-triggered buttons have an LED, so colour changes coming from other rows are
        // ignored.
        if (sender is not Control { DataContext: MidiMappingEntry edited } || !edited.IsNoteTrigger) return;

        List<MidiMappingEntry> targets = _multiSelection.Contains(edited)
            ? _multiSelection.Where(m => m.IsNoteTrigger).ToList()
            : new List<MidiMappingEntry> { edited };

        if (targets.Count > 1)
        {
            _applyingLedColor = true;
            try
            {
                foreach (MidiMappingEntry m in targets)
                    m.LedVelocity = edited.LedVelocity;
            }
            finally
            {
                _applyingLedColor = false;
            }
            // With 4 rows selected of which 1 is a fader, 3 buttons get the colour and 1 is
            // reported as skipped.
            int skipped = _multiSelection.Count - targets.Count;
            string skippedNote = skipped > 0 ? $" ({skipped} row(s) skipped — no LED on faders and knobs.)" : "";
            SetStatus($"Colour set to {edited.LedColorOption?.Name} for {targets.Count} buttons.{skippedNote}");
            RestoreMultiSelection();
        }
        // Saved even for a single-row change, since the colour was written to the entry directly.
        MidiMappingStore.SaveLast();
    }

    private void OnMappingLoadingRow(object? sender, DataGridRowEventArgs e)
    {
        // Rows are recycled as the grid scrolls, so opacity and tooltip are set again each time a
        // row is loaded for an entry.
        if (e.Row.DataContext is not MidiMappingEntry entry) return;
        // Opacity and the blocked-note tooltip come from the entry. The
        // duplicate background is applied by RecomputeDuplicateColors on
        // every refresh.
        e.Row.Opacity = entry.RowOpacity;
        string? note = entry.BlockedNote;
        // A null tip removes any tooltip left over from the entry the recycled row showed before.
        ToolTip.SetTip(e.Row, string.IsNullOrEmpty(note) ? null : note);
        ToolTip.SetShowDelay(e.Row, 100);
    }

    /// <summary>
    /// Gives every name that is assigned more than once a background from _duplicatePalette.
    /// Grouping is case-sensitive, while sorting the keys ignores case, so the same set of
    /// duplicates gets the same colours on every refresh. With three duplicate names and a
    /// two-colour palette, the names get colours 0, 1 and 0, so colours are reused once the palette
    /// runs out.
    /// </summary>
    private void RecomputeDuplicateColors()
    {
        // One distinct background per name that is assigned more than once.
        // Single occurrences get no background.
        List<string> duplicateKeys = MidiMappingStore.Mappings
            .Where(m => !string.IsNullOrEmpty(m.NameWithValue))
            .GroupBy(m => m.NameWithValue)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
            .ToList();

        _duplicateBrushes.Clear();
        for (int i = 0; i < duplicateKeys.Count; i++)
            _duplicateBrushes[duplicateKeys[i]] = _duplicatePalette[i % _duplicatePalette.Length];

        // Entries that belong to no duplicate group get null, which clears a colour left from an
        // earlier refresh.
        foreach (MidiMappingEntry m in MidiMappingStore.Mappings)
            m.DuplicateBrush = _duplicateBrushes.TryGetValue(m.NameWithValue, out IBrush? brush) ? brush : null;
    }

    // Re-apply the multi-selection once the click sequence has been
    // processed. The click-handler may still be running, so the restore
    // happens on the next dispatcher pass.
    private void RestoreMultiSelection()
    {
        // A single-row list has nothing to restore, and a restore already in progress is not
        // started twice.
        if (_multiSelection.Count <= 1 || _restoringSelection) return;

        Dispatcher.UIThread.Post(() =>
        {
            if (MappingGrid.SelectedItems is not { } sel) return;
            _restoringSelection = true;
            try
            {
                // Rows that the current filter hides are not reselected but stay in
                // _multiSelection, so they come back once the filter no longer hides them.
                sel.Clear();
                foreach (MidiMappingEntry row in _multiSelection)
                {
                    if (_view.Contains(row))
                        sel.Add(row);
                }
            }
            finally
            {
                _restoringSelection = false;
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Called when the store changes; the grid is rebuilt and the store saved on each change.
    /// </summary>
    private void OnStoreChanged()
    {
        // The store may change while a cell edit or a selection click is
        // still in flight. Rebuilding the grid rows right away would end that
        // edit, so refresh once the current interaction has been processed.
        Dispatcher.UIThread.Post(() =>
        {
            RefreshView();
            MidiMappingStore.SaveLast();
        });
    }

    private void RefreshView()
    {
        // Colours are computed before the rows are added again, so each row already carries its
        // brush when the grid loads it.
        RecomputeDuplicateColors();

        // The filter is trimmed, and an empty filter shows every mapping.
        string filter = SearchBox?.Text?.Trim() ?? "";
        IEnumerable<MidiMappingEntry> src = MidiMappingStore.Mappings;
        if (filter.Length > 0)
        {
            src = src.Where(m =>
                m.MidiLabel.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                m.InterfaceId.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                m.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                m.TargetName.Contains(filter, StringComparison.OrdinalIgnoreCase));
        }

        _view.Clear();
        // Rows are sorted by trigger kind and then by number; OrderBy is stable, so ties keep the
        // order they have in the store.
        foreach (var m in src.OrderBy(m => m.TriggerKind).ThenBy(m => m.TriggerNumber))
            _view.Add(m);
    }

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e) => RefreshView();

    /// <summary>
    /// Starts a search by MIDI control instead of by assignment; no event or mode is needed.
    /// </summary>
    private void OnFindByMidiClick(object? sender, RoutedEventArgs e)
    {
        if (!IsInputConnected)
        {
            SetStatus("No MIDI input device is connected. Connect one on the MIDI tab first.");
            return;
        }
        _captureTarget = CaptureTarget.Search;
        // Only one search source runs at a time, so the GoStream capture is stopped before the
        // MIDI capture starts.
        GoStreamEventCapture.StopCapture();
        // false is the same argument StartMidiListen passes for Fader and Knob modes.
        MidiCapture.StartCapture(false);
        SetStatus("Listening for MIDI… Press the button, or move the fader or knob to search for.");
    }

    private void OnFindByEventClick(object? sender, RoutedEventArgs e)
    {
        // Without the loaded protocol interfaces a captured GoStream event cannot be described, so
        // the search is refused.
        if (GoStreamProtocol.Interfaces.Count == 0)
        {
            SetStatus("Protocol description is not loaded. Connect to a GoStream device first.");
            return;
        }
        _captureTarget = CaptureTarget.Search;
        MidiCapture.StopCapture();
        GoStreamEventCapture.StartCapture();
        SetStatus("Listening… Change the setting on the GoStream device to search for.");
    }

    private void OnClearSearchClick(object? sender, RoutedEventArgs e)
    {
        // Going back to Assign and stopping both captures makes sure no late capture puts a filter
        // back after it has been cleared.
        _captureTarget = CaptureTarget.Assign;
        GoStreamEventCapture.StopCapture();
        MidiCapture.StopCapture();
        SearchBox.Text = "";
        RefreshView();
        SetStatus("Search cleared.");
    }

    private async void OnDeleteSelectedClick(object? sender, RoutedEventArgs e)
    {
        // The selection is copied before the dialog is awaited, so the rows removed are the ones
        // named in the message.
        var selected = MappingGrid.SelectedItems?.OfType<MidiMappingEntry>().ToList() ?? new List<MidiMappingEntry>();
        if (selected.Count == 0)
        {
            SetStatus("No mapping is selected.");
            return;
        }

        string message = selected.Count == 1
            ? "Delete this mapping?\n\n" + selected[0].MidiLabel + " → " + selected[0].NameWithValue
            : $"Delete the {selected.Count} selected mappings?";
        if (!await ConfirmWindow.ShowAsync(this, "Delete selected", message + "\n\nThis cannot be undone.", "Delete"))
        {
            SetStatus("Deletion cancelled.");
            return;
        }

        // Rows are removed one by one from the store; the held multi-selection is then cleared
        // because its rows no longer exist.
        foreach (var m in selected)
            MidiMappingStore.Remove(m);
        _multiSelection.Clear();
        SetStatus(selected.Count == 1
            ? "Removed: " + selected[0].MidiLabel + " → " + selected[0].DisplayName
            : $"Removed {selected.Count} mappings.");
    }

    private async void OnClearAllClick(object? sender, RoutedEventArgs e)
    {
        // The count is read before the dialog, so the message names the number of mappings present
        // when the button was pressed.
        int count = MidiMappingStore.Mappings.Count;
        if (count == 0)
        {
            SetStatus("The mapping list is already empty.");
            return;
        }

        if (!await ConfirmWindow.ShowAsync(this, "Delete all",
                $"Delete all {count} mappings?\n\nThis cannot be undone.", "Delete all"))
        {
            SetStatus("Deletion cancelled.");
            return;
        }

        MidiMappingStore.Clear();
        // The held selection is cleared along with the store, so no later bulk edit can reach the
        // removed entries.
        _multiSelection.Clear();
        SetStatus("All mappings cleared.");
    }

    private async void OnExportClick(object? sender, RoutedEventArgs e)
    {
        // Without a top-level window there is no storage provider for the file picker, so the
        // click does nothing.
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;

        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export MIDI mapping",
            DefaultExtension = "vumidimap",
            FileTypeChoices = new[] { new FilePickerFileType("VU MIDI Mapping") { Patterns = new[] { "*.vumidimap" } } },
            SuggestedFileName = "MidiMapping"
        });
        // A cancelled picker, or a file with no local path, ends the export without changing the
        // status.
        if (file?.Path?.LocalPath is not { } path) return;

        // The connected input name, or an empty string when none is known, is passed to
        // ExportToFile along with the mappings.
        bool ok = MidiMappingStore.ExportToFile(path, ConnectedInputName ?? "");
        SetStatus(ok ? "Mapping exported." : "Export failed.");
    }

    private async void OnImportClick(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;

        var result = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import MIDI mapping",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("VU MIDI Mapping") { Patterns = new[] { "*.vumidimap" } } }
        });
        // AllowMultiple is false, so only the first result is used; a cancelled picker gives null
        // and the import stops.
        var file = result?.FirstOrDefault();
        if (file?.Path?.LocalPath is not { } path) return;

        // Only a success or failure message is shown here.
        bool ok = MidiMappingStore.ImportFromFile(path);
        SetStatus(ok ? "Mapping imported." : "Import failed.");
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
