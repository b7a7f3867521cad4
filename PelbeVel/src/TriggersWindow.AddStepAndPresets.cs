/*
 * Turns a captured switcher setting change or script into an action step, either appended to the
 * selected trigger or put in place of the step being edited. It also saves and loads trigger
 * presets and handles the main on/off switch. Step building reads the capture state
 * (_capturedEvent, _selectedMode, _capturedScript, _editing), and every path ends with
 * ResetCapture so the next step starts from empty boxes. Presets go through TriggerStore from a
 * file picker or a dropped file. Loading asks for confirmation while unsaved changes exist, and it
 * ends any edit and capture before the triggers are replaced. Closing the window detaches the
 * event handlers and saves the triggers.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ValsaRo.Licensing;

namespace PelbeVel;

/// <summary>Window: editor for all triggers.</summary>
public partial class TriggersWindow : Window
{
    #region Steps and presets

    // Texts of the choice lists.
    private static readonly string[] KindTexts =
        ["a GoStream setting changes", "at a time", "on an application event"];
    private static readonly string[] MatchTexts =
        ["changes", "becomes", "changes from … to …", "turns on", "turns off", "is no longer"];
    /// <summary>
    /// The first time mode runs at a clock time each day and the second repeats at an interval;
    /// EveryUnitTexts gives that interval's unit.
    /// </summary>
    private static readonly string[] TimeModeTexts = ["every day at", "every"];
    private static readonly string[] EveryUnitTexts = ["seconds", "minutes"];
    private static readonly string[] AppEventTexts =
        ["the application starts", "the GoStream connects", "the GoStream disconnects",
         "VU Titler connects", "VU Titler disconnects", "Replay turns on", "Replay turns off",
         "a replay clip goes on air", "Replay returns to live"];

    /// <summary>Filter of the load/save dialogs for preset files.</summary>
    private static readonly FilePickerFileType PresetFileType = new("VU Triggers preset")
    {
        Patterns = new[] { "*.vutriggers" }
    };

    /// <summary>
    /// Fires for every property of the toggle, so only a bool change of IsChecked counts; while
    /// _loading is set the change is ignored, so setting the toggle from code never writes back
    /// into TriggerStore.
    /// </summary>
    private void OnMasterToggleChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != Controls.CustomToggle.IsCheckedProperty || e.NewValue is not bool isChecked || _loading) return;
        TriggerStore.MasterEnabled = isChecked;
        SetStatus(isChecked
            ? "Triggers are on."
            : "Triggers are off — no trigger starts, and the running ones stopped.");
    }

    /// <summary>Adds a wait step of 'Delay (ms)' to the selected trigger.</summary>
    private void OnAddWaitClick(object? sender, RoutedEventArgs e)
    {
        // The pattern also matches a null value, so an empty box is refused just like zero or a
        // negative delay.
        if (DelayBox.Value is not > 0)
        {
            SetStatus("Set the length of the wait in 'Delay (ms)' first.");
            return;
        }
        // The delay shown in the status comes from the entry, so TryCreateStep is where DelayMs is
        // filled; a failed creation or no selected trigger returns without a message here.
        if (!TryCreateStep(out var entry) || _selected is null) return;
        entry.StepKind = ButtonActionStepKind.Wait;
        entry.DisplayName = "Wait";
        _selected.Steps.Add(entry);
        StepsChanged([entry]);
        SetStatus($"Added: wait {entry.DelayMs} ms.");
    }

    /// <summary>Adds the captured step to the selected trigger's execution list.</summary>
    private void OnAddClick(object? sender, RoutedEventArgs e)
    {
        if (!TryCreateStep(out var entry) || _selected is null) return;

        // A captured script wins over a captured event; an event needs a chosen mode too, and with
        // neither nothing is added.
        if (_capturedScript is not null)
        {
            entry.StepKind = ButtonActionStepKind.Script;
            entry.DisplayName = "Script";
            entry.Script = _capturedScript;
        }
        else if (_capturedEvent is not null && _selectedMode is not null)
        {
            entry.InterfaceId = _capturedEvent.InterfaceId;
            entry.DisplayName = _capturedEvent.DisplayName;
            entry.Mode = _selectedMode.Value;
            // The spread builds new collections, so later changes to the captured event do not
            // reach the stored step.
            entry.Values = [.. _capturedEvent.Values];
            entry.RawValues = [.. _capturedEvent.RawValues];
            entry.TargetIndex = _capturedEvent.TargetIndex;
            entry.TargetName = _capturedEvent.TargetName;
            entry.Min = _capturedEvent.Min;
            entry.Max = _capturedEvent.Max;
            entry.IsInteger = _capturedEvent.IsInteger;
            entry.Step = ParseStep();
        }
        else
        {
            return;
        }

        // Editing replaces the old step at its position instead of appending a new one.
        if (_editing is { } original)
        {
            // Update the step being edited (its place and its on/off state are kept).
            var index = _selected.Steps.IndexOf(original);
            // The index is read while the list still holds the original; if another action removed
            // that step, IndexOf gives -1 and the edit ends without a change.
            EndEdit();
            if (index < 0)
            {
                SetStatus("The edited step is no longer in the list.");
                ResetCapture();
                return;
            }
            entry.Enabled = original.Enabled;
            // Each condition is carried over through its Clone, so the new entry does not reuse
            // the condition objects of the step it replaces.
            entry.Conditions = [.. original.Conditions.Select(c => c.Clone())];
            entry.MatchAll = original.MatchAll;
            _selected.Steps[index] = entry;
            StepsChanged([entry]);
            // The user sees positions from 1, so a step at index 2 is reported as "Step 3
            // updated".
            SetStatus($"Step {index + 1} updated: {entry.FunctionLabel}.");
            ResetCapture();
            return;
        }

        _selected.Steps.Add(entry);
        StepsChanged([entry]);
        // The "only if" part is added only when the entry has at least one condition.
        SetStatus($"Added: {entry.FunctionLabel}"
            + (entry.Conditions.Count > 0 ? $", only if {entry.ConditionLabel}." : "."));

        ResetCapture(); // new step: two boxes again, nothing highlighted
    }

    /// <summary>Step 1/2 empty again, nothing captured/chosen.</summary>
    private void ResetCapture()
    {
        // Listening is stopped first, before the captured values are cleared.
        StopListening();
        _capturedEvent = null;
        _selectedMode = null;
        _directCommand = null;
        _capturedScript = null;

        Step2Border.IsEnabled = true;
        // With nothing captured no mode is offered, and the step box and the Add button stay off
        // until a capture and a mode make a step possible again.
        SetModeButtons(fixedOn: false, rangeOn: false, toggleOn: false);
        HighlightModeButton(null);
        StepBox.IsEnabled = false;
        StepLabel.Opacity = 0.4;
        Button_Add.IsEnabled = false;
        EventText.Text = "No function captured.";
        ComboBox_DirectCommand.SelectedItem = null;
        DirectIndexLabel.IsVisible = false;
        DirectIndexBox.IsVisible = false;
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        EndEdit();
        ResetCapture();
        // An empty InterfaceId means the trigger has no setting yet; otherwise the label is
        // rebuilt from the selected trigger.
        if (_selected is not null)
            TriggerSettingText.Text = _selected.InterfaceId.Length == 0
                ? "No setting chosen yet."
                : SettingLabel(_selected);
        SetStatus("Cancelled.");
    }

    private async void OnSavePresetClick(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not { } top) return;
        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save Triggers preset",
            DefaultExtension = ".vutriggers".TrimStart('.'),
            FileTypeChoices = [PresetFileType],
            SuggestedFileName = "Triggers",
        });
        // A cancelled picker gives no file and a non-local file gives no path; both end quietly.
        var path = file?.TryGetLocalPath();
        if (path is null) return;

        // SavePreset returns null on success and an error text otherwise.
        var error = TriggerStore.SavePreset(path);
        SetStatus(error is null
            ? $"Preset saved: {Path.GetFileName(path)} — {TriggerStore.Triggers.Count} trigger(s)."
            : $"The preset could not be saved: {error}");
    }

    /// <summary>"Load preset…" — a file picker opens (extension .vutriggers); if the current
    /// triggers are not saved, confirmation is asked before they are replaced.</summary>
    private async void OnLoadPresetClick(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not { } top) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Load Triggers preset",
            AllowMultiple = false,
            FileTypeFilter = [PresetFileType],
        });
        // Only the first picked file with a local path is loaded.
        if (files?.FirstOrDefault()?.TryGetLocalPath() is { } path)
            await LoadPresetAsync(path);
    }

    /// <summary>Drag & drop of a preset onto the window: accepted only for a
    /// .vutriggers file.</summary>
    private void OnPresetDragOver(object? sender, DragEventArgs e)
        => e.DragEffects = DraggedPresetPath(e) is null
            ? DragDropEffects.None
            : DragDropEffects.Copy;

    /// <summary>
    /// Drops are handled by the same check as DragOver, so anything other than a .vutriggers file
    /// is ignored.
    /// </summary>
    private async void OnPresetDrop(object? sender, DragEventArgs e)
    {
        if (DraggedPresetPath(e) is not { } path) return;
        // Handled is set before the await, while the drag event is still being routed.
        e.Handled = true;
        await LoadPresetAsync(path);
    }

    /// <summary>The local path of the first .vutriggers file in the drag.</summary>
    private static string? DraggedPresetPath(DragEventArgs e)
    {
        var dataTransfer = e.DataTransfer;
        if (dataTransfer is null) return null;
        foreach (var item in dataTransfer.Items)
        {
            // Items without a file are skipped, the extension test ignores case, so
            // "Show.VUTRIGGERS" is accepted, and the first matching file wins.
            if (!item.Contains(DataFormat.File)) continue;
            var storageItem = item.TryGetValue(DataFormat.File);
            var path = storageItem?.TryGetLocalPath();
            if (path is not null && Path.GetExtension(path)
                .Equals(".vutriggers", StringComparison.OrdinalIgnoreCase))
                return path;
        }
        return null;
    }

    /// <summary>Loads a preset's triggers; asks for confirmation first if the current
    /// triggers are not saved.</summary>
    private async System.Threading.Tasks.Task LoadPresetAsync(string path)
    {
        // The question is asked only while TriggerStore reports unsaved changes; cancelling leaves
        // every trigger as it was.
        if (TriggerStore.HasUnsavedPresetChanges)
        {
            var confirmed = await ConfirmWindow.ShowAsync(this, "Load preset",
                "The current triggers have not been saved to a preset file.\n\n" +
                $"Loading \"{Path.GetFileName(path)}\" replaces every trigger, so the current ones will be lost. " +
                "To keep them, cancel and use 'Save preset…' first.", "Load anyway");
            if (!confirmed)
            {
                SetStatus("Loading cancelled. Use 'Save preset…' to keep the current triggers.");
                return;
            }
        }

        // The edit and capture are ended before the load, so no half-built step stays tied to a
        // trigger the preset replaces.
        EndEdit();
        ResetCapture();
        // A non-null result is an error text; the current selection is then left alone.
        var error = TriggerStore.LoadPreset(path, out var count);
        if (error is not null)
        {
            SetStatus($"The preset could not be loaded: {error}");
            return;
        }
        // Selects the first loaded trigger, or nothing for an empty preset, and LoadDetails
        // refreshes the panels from it.
        TriggerList.SelectedItem = TriggerStore.Triggers.FirstOrDefault();
        LoadDetails();
        SetStatus($"Preset loaded: {Path.GetFileName(path)} — {count} trigger(s)."
            + (TriggerStore.MasterEnabled ? "" : " The main switch is off, so they do not start until you switch it on."));
    }

    #endregion

    #region interaction

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();

    /// <summary>Closing unsubscribes the events, stops a running capture and saves the triggers.</summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        GoStreamEventCapture.EventCaptured -= OnGoStreamEventCaptured;
        GoStreamEventCapture.EventRejected -= OnGoStreamEventRejected;
        TriggerEngine.Fired -= OnTriggerFired;
        // The capture is stopped only when one is listening.
        if (_listenFor != ListenFor.None) GoStreamEventCapture.StopCapture();
        // The triggers are saved on every close, whatever button or path closed the window.
        TriggerStore.Save();
    }
    #endregion
}
