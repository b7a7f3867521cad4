/*
 * Edits the selected trigger and its steps in response to window controls. Each field handler
 * writes into `_selected` and then calls `Commit`, which resets the trigger in `TriggerEngine` and
 * stores it; step-grid changes go through `StepsChanged`, which touches the store and rebuilds the
 * bound `_steps` list while keeping the grid selection. Listening sets `_listenFor` and starts
 * device capture. Captured events arrive on a worker thread, are posted to the UI thread, and are
 * routed by `_listenFor` either to the trigger's watched setting or to the step builder. The step
 * builder keeps `_capturedEvent` and `_selectedMode`, which the mode buttons and `TryCreateStep`
 * read. `_loading` keeps handlers from writing back while fields are filled from code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace PelbeVel;

/// <summary>
/// The Triggers window: a list of named triggers on the left, one detail page on the
/// right. Every trigger watches a setting on the GoStream device, a time of day or an
/// application event, and owns a list of steps.
/// </summary>
public partial class TriggersWindow : Window
{
    /// <summary>
    /// The context goes in parentheses only when there is one, so "Volume" with context "Input 2"
    /// gives "Volume (Input 2)", and an empty context gives just "Volume".
    /// </summary>
    private static string SettingLabel(TriggerDef t) =>
        t.DisplayName + (t.ContextLabel.Length > 0 ? " (" + t.ContextLabel + ")" : "");

    // ----- kind or match changed ------------------------------------------------------

    private void UpdateKindPanels()
    {
        // With no trigger selected the page falls back to the device-value layout.
        var kind = _selected?.Kind ?? TriggerKind.GoStreamValue;
        GoStreamPanel.IsVisible = kind == TriggerKind.GoStreamValue;
        TimePanel.IsVisible = kind == TriggerKind.Time;
        AppPanel.IsVisible = kind == TriggerKind.Application;

        // From is shown only for ChangesFromTo; To is hidden for Is, ChangesTo and ChangesFrom;
        // for IsNoLonger the To box stays but loses its label and gets the "leaves" tooltip.
        bool changes = _selected?.Match == TriggerValueMatch.ChangesFromTo;
        bool noToValue = _selected?.Match is TriggerValueMatch.Is
                                          or TriggerValueMatch.ChangesTo or TriggerValueMatch.ChangesFrom;
        bool leaves = _selected?.Match == TriggerValueMatch.IsNoLonger;
        FromLabel.IsVisible = FromBox.IsVisible = changes;
        ToBox.IsVisible = !noToValue;
        ToLabel.IsVisible = !noToValue && !leaves;
        ToBox.SetValue(ToolTip.TipProperty, leaves
            ? "The value the setting leaves, for example 5001 = MultiSource on PGM Index"
            : "The new value of the setting");

        // Every mode swaps the single At box for the interval, its unit and the optional active
        // window.
        bool every = _selected?.TimeMode == TriggerTimeMode.Every;
        AtBox.IsVisible = !every;
        EveryBox.IsVisible = EveryUnitBox.IsVisible = every;
        WindowLabel.IsVisible = ActiveFromBox.IsVisible = WindowAndLabel.IsVisible = ActiveToBox.IsVisible = every;
    }

    /// <summary>
    /// Resets the selected trigger in the engine and stores it.
    /// </summary>
    private void Commit()
    {
        // Every field handler ends here after writing into the trigger; with nothing selected it
        // does nothing.
        var t = _selected;
        if (t is null)
            return;

        TriggerEngine.Reset(t);
        Reorder(() => TriggerStore.Touch(t));
    }

    private void OnNameCommit(object? sender, RoutedEventArgs e)
    {
        // `_loading` is set while fields are filled from code, so those writes are not taken as
        // user edits.
        if (_loading || _selected is not { } t)
            return;

        var name = (NameBox.Text ?? "").Trim();
        // An empty or unchanged name is ignored, so clearing the box keeps the old name and causes
        // no commit.
        if (name.Length == 0 || name == t.Name)
            return;

        t.Name = name;
        Commit();
        SelectedTriggerName.Text = t.Name;
    }

    private void OnNameKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            OnNameCommit(sender, e);
    }

    private void OnKindChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_loading || _selected is not { } t || KindBox.SelectedIndex < 0)
            return;

        // The combo's item order must match the enum order, since the index is cast directly.
        t.Kind = (TriggerKind)KindBox.SelectedIndex;
        UpdateKindPanels();
        Commit();
    }

    private void OnMinIntervalChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (_loading || _selected is not { } t)
            return;

        // An empty box counts as 0. This path skips `Commit`: the engine is not reset, only the
        // store is saved.
        t.MinIntervalMs = (int)(MinIntervalBox.Value ?? 0);
        // The number boxes rarely leave focus, so the value has to reach disk as it
        // changes instead of waiting for the next save.
        TriggerStore.Save();
    }

    // ----- setting and value ----------------------------------------------------------

    private void OnListenTriggerClick(object? sender, RoutedEventArgs e)
    {
        if (_selected is null)
            return;

        // Capture is refused until the protocol description has interfaces.
        if (GoStreamProtocol.Interfaces.Count == 0)
        {
            SetStatus("Protocol description is not loaded. Connect to a GoStream device first.");
            return;
        }

        // `_listenFor` routes the next captured event to `ApplyTriggerSetting` rather than to the
        // step builder.
        ResetCapture();
        _listenFor = ListenFor.Trigger;
        GoStreamEventCapture.StartCapture();
        TriggerSettingText.Text = "Listening… change the setting that should start the trigger.";
    }

    private void OnMatchChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_loading || _selected is not { } t || MatchBox.SelectedIndex < 0)
            return;

        // Panels are updated before the commit so the visible boxes match the new match rule.
        t.Match = (TriggerValueMatch)MatchBox.SelectedIndex;
        UpdateKindPanels();
        Commit();
    }

    private void OnValueCommit(object? sender, RoutedEventArgs e)
    {
        if (_loading || _selected is not { } t)
            return;

        // Both boxes are read whatever their visibility, so a hidden value is kept and comes back
        // if the match rule changes again.
        t.FromRaw = (FromBox.Text ?? "").Trim();
        t.ToRaw = (ToBox.Text ?? "").Trim();
        Commit();
    }

    // ----- Time and Application kinds ------------------------------------------------

    private void OnTimeModeChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_loading || _selected is not { } t || TimeModeBox.SelectedIndex < 0)
            return;

        t.TimeMode = (TriggerTimeMode)TimeModeBox.SelectedIndex;
        UpdateKindPanels();
        Commit();
    }

    // Changes are committed as they are entered.

    private void OnEveryChanged(object? sender, NumericUpDownValueChangedEventArgs e) => CommitEvery();

    private void OnEveryUnitChanged(object? sender, SelectionChangedEventArgs e) => CommitEvery();

    private void CommitEvery()
    {
        if (_loading || _selected is not { } t)
            return;

        // An empty box counts as 1. Unit index 1 means minutes, so 5 gives 300 seconds; 0 gives
        // Max(1, 0) = 1 second.
        int n = (int)(EveryBox.Value ?? 1);
        t.EverySeconds = Math.Max(1, EveryUnitBox.SelectedIndex == 1 ? n * 60 : n);
        Commit();
    }

    private void OnTimeCommit(object? sender, RoutedEventArgs e)
    {
        if (_loading || _selected is not { } t)
            return;

        // A span of a day or longer is refused rather than rolled over into the next day.
        var at = (AtBox.Text ?? "").Trim();
        // "18:30" is stored as "18:30:00", and "1.02:00" parses as a day and two hours and is
        // refused. On failure `AtTime` keeps its old value, but the window fields are still
        // handled and committed.
        if (TimeSpan.TryParse(at, CultureInfo.InvariantCulture, out var stamp) && stamp < TimeSpan.FromDays(1))
            t.AtTime = stamp.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
        else
            SetStatus($"\"{at}\" is not a time of day — use HH:mm:ss, for example 18:30:00.");

        t.ActiveFrom = NormalizeHhMm(ActiveFromBox.Text, t.ActiveFrom);
        t.ActiveTo = NormalizeHhMm(ActiveToBox.Text, t.ActiveTo);

        // The normalized text is written back under `_loading`, so any handler guarded by it
        // ignores these writes.
        _loading = true;
        AtBox.Text = t.AtTime;
        ActiveFromBox.Text = t.ActiveFrom;
        ActiveToBox.Text = t.ActiveTo;
        _loading = false;
        Commit();
    }

    /// <summary>
    /// An empty box clears the bound, "9:5" becomes "09:05" and "22:00:30" loses its seconds to
    /// "22:00"; unparsable text is reported and the previous value returned.
    /// </summary>
    private string NormalizeHhMm(string? text, string previous)
    {
        var raw = (text ?? "").Trim();
        if (raw.Length == 0)
            return "";

        if (TimeSpan.TryParse(raw, CultureInfo.InvariantCulture, out var stamp) && stamp < TimeSpan.FromDays(1))
            return stamp.ToString(@"hh\:mm", CultureInfo.InvariantCulture);

        SetStatus($"\"{raw}\" is not a time — use HH:mm, for example 22:00.");
        return previous;
    }

    private void OnAppEventChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_loading || _selected is not { } t || AppEventBox.SelectedIndex < 0)
            return;

        // As with the other combos, the item order must follow the enum.
        t.AppEvent = (TriggerAppEvent)AppEventBox.SelectedIndex;
        Commit();
    }

    // ----- capture helpers ------------------------------------------------------------

    private void StopListening()
    {
        // Capture is stopped only if a listen is active, but the flag is always cleared.
        if (_listenFor != ListenFor.None)
            GoStreamEventCapture.StopCapture();
        _listenFor = ListenFor.None;
    }

    private void OnGoStreamEventCaptured(ResolvedGoStreamEvent ev)
    {
        // Worker thread, so everything goes through the UI thread before touching a control.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The flag is read and cleared on the UI thread, so one listen takes one event; later
            // events find None and are dropped.
            var listenFor = _listenFor;
            _listenFor = ListenFor.None;

            if (listenFor == ListenFor.Trigger)
                ApplyTriggerSetting(ev);
            else if (listenFor == ListenFor.Step)
                ApplyStepEvent(ev);
        });
    }

    private void OnGoStreamEventRejected(CaptureRejection rejection)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // A rejection is shown only while a listen is still running, so a late one cannot
            // overwrite a result already shown.
            if (_listenFor != ListenFor.None && GoStreamEventCapture.IsCapturing)
                SetStatus("Listening… " + rejection.Message);
        });
    }

    private void ApplyTriggerSetting(ResolvedGoStreamEvent ev)
    {
        if (_selected is not { } t)
            return;

        // A negative or too-large `TargetIndex` means there is no member to watch, so the trigger
        // is left unchanged.
        int index = ev.TargetIndex; // the currently selected member of the value range
        if (index < 0 || index >= ev.Values.Count)
        {
            TriggerSettingText.Text = $"'{ev.DisplayName}' has no value a trigger could watch. Try another setting.";
            return;
        }

        // The verbatim text of the selected member is preferred over the formatted number.
        var raw = index < ev.RawValues.Count ? ev.RawValues[index] : ButtonActionsWindow.FormatValue(ev.Values[index], ev.IsInteger);

        // The trigger keeps the whole value list and the member index, and `ToRaw` becomes the
        // captured current value.
        t.InterfaceId = ev.InterfaceId;
        t.DisplayName = ev.DisplayName;
        // Context names pair with the leading entries of `Values` by position and are formatted as
        // integers: names ["Input"] with `Values[0]` = 2 give "Input 2".
        t.ContextLabel = ev.ContextNames.Count == 0
            ? ""
            : string.Join(", ", ev.ContextNames.Select((n, i) => $"{n} {ButtonActionsWindow.FormatValue(ev.Values[i], true)}"));
        t.Values = ev.Values.ToList();
        t.TargetIndex = index;
        t.ToRaw = raw;

        // Only a default "Trigger …" name is replaced by the setting's name; a name the user chose
        // is kept.
        if (t.Name.StartsWith("Trigger ", StringComparison.Ordinal))
            t.Name = ev.DisplayName;

        // `LoadDetails` runs after the commit so the page shows the new setting and value.
        Commit();
        LoadDetails();
        SetStatus($"The trigger watches {SettingLabel(t)} (now {t.ValueLabel(raw)}). " +
                  "Choose when it should start, then add its steps.");
    }

    // ----- step grid ------------------------------------------------------------------

    private void RefreshSteps(IReadOnlyCollection<ButtonActionEntry>? select = null)
    {
        // Without an explicit selection, the current grid selection is restored after the rebuild.
        select ??= StepGrid.SelectedItems?.OfType<ButtonActionEntry>().ToList() ?? [];

        // The copy is taken before `_steps` is cleared, because clearing can empty the grid's
        // selection. Only steps still in the list are selected again, so deleted steps drop out.
        var previous = select.ToList();

        _steps.Clear();
        if (_selected is not null)
            foreach (var step in _selected.Steps)
                _steps.Add(step);

        if (StepGrid.SelectedItems is { } selection)
            foreach (var step in previous)
                if (_steps.Contains(step))
                    selection.Add(step);
    }

    /// <summary>
    /// The result is ordered by grid position rather than click order, so copy and delete follow
    /// list order.
    /// </summary>
    private List<ButtonActionEntry> SelectedSteps() =>
        StepGrid.SelectedItems?.OfType<ButtonActionEntry>()
            .OrderBy(s => _steps.IndexOf(s)).ToList() ?? [];

    /// <summary>
    /// Unlike `Commit`, this only touches the store and does not reset the trigger in the engine.
    /// </summary>
    private void StepsChanged(IReadOnlyCollection<ButtonActionEntry>? select = null)
    {
        if (_selected is { } t)
            TriggerStore.Touch(t);
        RefreshSteps(select);
    }

    private void OnStepEnabledClick(object? sender, RoutedEventArgs e) => StepsChanged();

    /// <summary>
    /// Deferred to Background priority so the rebuild runs after the grid has finished ending the
    /// edit.
    /// </summary>
    private void OnStepCellEditEnded(object? sender, DataGridCellEditEndedEventArgs e) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => StepsChanged(), Avalonia.Threading.DispatcherPriority.Background);

    private void MoveSelected(int delta)
    {
        if (_selected is not { } t || StepGrid.SelectedItem is not ButtonActionEntry step)
            return;

        // Moves that would leave the list do nothing: with 3 steps, moving index 2 down gives 3,
        // which is ≥ Count.
        int from = t.Steps.IndexOf(step);
        int to = from + delta;
        if (from < 0 || to < 0 || to >= t.Steps.Count)
            return;

        t.Steps.RemoveAt(from);
        t.Steps.Insert(to, step);
        StepsChanged([step]);
    }

    private void OnMoveUpClick(object? sender, RoutedEventArgs e) => MoveSelected(-1);
    private void OnMoveDownClick(object? sender, RoutedEventArgs e) => MoveSelected(1);

    private async void OnDeleteStepsClick(object? sender, RoutedEventArgs e)
    {
        var selected = SelectedSteps();
        if (_selected is not { } t || selected.Count == 0)
        {
            SetStatus("Select the steps to delete.");
            return;
        }

        // Nothing is removed unless the dialog returns true.
        if (!await ConfirmWindow.ShowAsync(this, "Delete selected",
            $"Delete {selected.Count} step(s)?\n\nThis cannot be undone.", "Delete"))
            return;

        foreach (var step in selected)
            t.Steps.Remove(step);

        // If the step being edited was deleted, edit mode and capture are reset so Add no longer
        // refers to a removed step.
        if (_editing is not null && selected.Contains(_editing))
        {
            EndEdit();
            ResetCapture();
        }

        StepsChanged();
    }

    /// <summary>
    /// Only a step with a value to change gets an editable Value cell. The others are
    /// changed through Edit step instead.
    /// </summary>
    private void OnStepBeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        // The check keys on the literal header text, so renaming the column also needs this string
        // changed.
        if (e.Column?.Header is not @"Value")
            return;

        if (e.Row?.DataContext is ButtonActionEntry s && !s.CanEditValue)
        {
            e.Cancel = true;
            SetStatus("Only a step with a fixed value has a value to change. Use 'Edit step' for the others.");
        }
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Ctrl or Cmd (Meta) with C or V is handled; every other key passes through.
        if (!(e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
            || (e.Key != Key.C && e.Key != Key.V))
            return;

        // Handled stays false here, so the text box does its own copy or paste.
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox)
            return; // editing text, copy or paste belongs to the field

        if (e.Key == Key.C)
            CopySteps();
        else
            PasteSteps();
        e.Handled = true;
    }

    private void OnCopyStepsClick(object? sender, RoutedEventArgs e) => CopySteps();
    private void OnPasteClick(object? sender, RoutedEventArgs e) => PasteSteps();

    private void CopySteps()
    {
        var selected = SelectedSteps();
        if (selected.Count == 0)
        {
            SetStatus("Select the steps to copy.");
            return;
        }

        // The label with the trigger name is shown on paste as `SourceLabel`.
        ButtonActionClipboard.Copy(selected, $"trigger \"{_selected?.Name}\"");
        SetStatus($"Copied {selected.Count} step(s). Paste them here, into another trigger or in the Button Actions window.");
    }

    private void PasteSteps()
    {
        if (_selected is not { } t)
        {
            SetStatus("Select the trigger to paste to.");
            return;
        }

        var copied = ButtonActionClipboard.Snapshot();
        if (copied.Count == 0)
        {
            SetStatus("Nothing is copied yet.");
            return;
        }

        // Pasted steps go right after the selected step, where the author is looking.
        var anchor = SelectedSteps().LastOrDefault();
        // With steps 1 and 3 selected, the anchor is 3 and pasting starts at 4; with no selection
        // the steps are appended.
        int at = anchor is null ? t.Steps.Count : t.Steps.IndexOf(anchor) + 1;

        var pasted = new List<ButtonActionEntry>();
        foreach (var step in copied)
        {
            // Pasting clones, so the clipboard stays untouched and repeated pastes give separate
            // steps. Each clone is set to the Post phase and passed through
            // `ApplyDelayLimit(30000)`, since steps may come from the Button Actions window.
            var clone = step.Clone();
            clone.Phase = ButtonActionPhase.Post;
            clone.ApplyDelayLimit(30000);
            // `at++` keeps the copied order.
            t.Steps.Insert(at++, clone);
            pasted.Add(clone);
        }

        StepsChanged(pasted);
        SetStatus($"Pasted {pasted.Count} step(s) from {ButtonActionClipboard.SourceLabel}.");
    }

    private async void OnEditConditionsClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not ButtonActionEntry entry)
            return;

        StopListening(); // The device listening should not be left running while a dialog is open
        var dialog = new ButtonConditionsWindow(entry, _vm) { Topmost = Topmost };
        // Conditions are re-announced and stored only when the dialog returns true.
        if (await dialog.ShowDialog<bool>(this))
        {
            entry.NotifyConditionsChanged();
            StepsChanged();
        }
    }

    /// <summary>
    /// A double click on a step's command opens that step for editing, same as the
    /// Edit step button.
    /// </summary>
    private void OnFunctionDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not ButtonActionEntry entry)
            return;

        e.Handled = true;
        EditStep(entry);
    }

    private void OnEditStepClick(object? sender, RoutedEventArgs e)
    {
        var selected = SelectedSteps();
        if (selected.Count != 1)
        {
            SetStatus("Select one step to edit.");
            return;
        }

        EditStep(selected[0]);
    }

    private async Task EditScriptAsync(ButtonActionEntry entry)
    {
        // A null result (cancel) or unchanged text leaves the step as it was.
        var dialog = new ScriptEditorWindow(entry.Script, "Script — " + _selected?.Name, false, _vm)
            { Topmost = Topmost };
        var result = await dialog.ShowDialog<string?>(this);
        if (result is null || result == entry.Script)
            return;

        entry.Script = result;
        entry.NotifyScriptChanged();
        StepsChanged();
    }

    private void EndEdit()
    {
        // Puts the add controls back to their new-step state after editing.
        _editing = null;
        Button_Add.Content = "Add to list";
        Button_AddWait.IsEnabled = true;
        ComboBox_CondKind.IsEnabled = ComboBox_CondOperator.IsEnabled = ComboBox_CondInput.IsEnabled = true;
        Step2Border.IsEnabled = true;
    }

    // ----- capture --------------------------------------------------------------------

    private void OnWaitGoStreamClick(object? sender, RoutedEventArgs e)
    {
        if (GoStreamProtocol.Interfaces.Count == 0)
        {
            SetStatus("Protocol description is not loaded. Connect to a GoStream device first.");
            return;
        }

        ResetCapture();
        _listenFor = ListenFor.Step;
        GoStreamEventCapture.StartCapture();
        // Listen status only comes here, feedback and rejections are separate.
        SetStatus("Listening… change the setting on the GoStream device or in this app that the step should do.");
    }

    // ----- GoStream Direct Command (Step 1) -------------------------------------------

    /// <summary>
    /// Picking an entry in Step 1 drops a captured script, disables Step 2, gives the
    /// index box the command's range and applies the command right away.
    /// </summary>
    private void OnDirectCommandSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (ComboBox_DirectCommand.SelectedItem is not GoStreamDirectCommand command)
            return;

        StopListening(); // Total freedom in Step 1 beats Step 2 listening
        // A captured script is dropped and Step 2 disabled, so only the direct command feeds Add.
        _capturedScript = null;
        ((Avalonia.Input.InputElement)Step2Border).IsEnabled = false;

        _directCommand = command;
        DirectIndexLabel.IsVisible = command.HasIndex;
        DirectIndexBox.IsVisible = command.HasIndex;
        if (command.HasIndex)
        {
            DirectIndexLabel.Text = $"{command.IndexLabel}:";
            // The flag keeps the range and value changes from calling `ApplyDirectCommand(false)`
            // before the full apply below; the box starts at `IndexMin`.
            _suppressIndexChange = true;
            DirectIndexBox.Minimum = command.IndexMin;
            DirectIndexBox.Maximum = command.IndexMax;
            DirectIndexBox.Value = (decimal)command.IndexMin;
            _suppressIndexChange = false;
        }
        ApplyDirectCommand(true);
    }

    private void OnDirectIndexChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (!_suppressIndexChange && _directCommand is not null)
            ApplyDirectCommand(false);
    }

    /// <summary>
    /// Turns the chosen command and index into the event that Add to list uses.
    /// </summary>
    /// <param name="announce">Also selects Fixed mode and reports the selected command.</param>
    private void ApplyDirectCommand(bool announce)
    {
        if (_directCommand is not { } cmd)
            return;

        // An empty index box falls back to the command's minimum.
        int index = (int)(DirectIndexBox.Value ?? (decimal)cmd.IndexMin);
        // The built event carries only raw values, no numeric ones, with no target member and no
        // range, so only Fixed mode suits it.
        _capturedEvent = new ResolvedGoStreamEvent
        {
            InterfaceId = cmd.InterfaceId,
            DisplayName = cmd.DisplayName,
            RawValues = [..cmd.BuildRawValues(index)],
            Values = [],
            TargetIndex = -1,
            SupportsRange = false,
        };
        EventText.Text = cmd.HasIndex ? $"{cmd.DisplayName} ({cmd.IndexLabel} {index})" : cmd.DisplayName;

        // Index changes only update the event and its text; the mode and status are left as they
        // are.
        if (!announce)
            return;

        SetModeButtons(true, false, false);
        SelectMode(MidiMappingMode.Fixed);
        SetStatus($"Selected command: {EventText.Text}. Press 'Add to list'.");
    }

    /// <summary>
    /// Step box default: an integer or rangeless setting gives 1, otherwise a hundredth of the
    /// range rounded to two places, at least 0.1. A range of 0 to 255 gives 2.55, and 0 to 1 gives
    /// 0.01, raised to 0.1.
    /// </summary>
    private void ApplyStepEvent(ResolvedGoStreamEvent ev)
    {
        _capturedEvent = ev;
        EventText.Text = ButtonActionsWindow.DescribeEvent(ev);

        // Integer or rangeless settings step by 1, others by a hundredth of their range.
        StepBox.Text = (ev.IsInteger || !ev.SupportsRange
            ? 1.0
            : Math.Max(0.1, Math.Round(Math.Abs(ev.Max - ev.Min) / 100, 2)))
                .ToString(CultureInfo.InvariantCulture);

        // The setting's own type decides the default: a toggle starts in Toggle,
        // anything else in Fixed.
        if (ev.SupportsToggle)
        {
            // A toggle setting offers Fixed and Toggle but never Decrease or Increase.
            SetModeButtons(true, false, true);
            SelectMode(MidiMappingMode.Toggle);
        }
        else
        {
            // Decrease and Increase are enabled only when the setting has a range.
            SetModeButtons(true, ev.SupportsRange, false);
            SelectMode(MidiMappingMode.Fixed);
        }

        SetStatus($"Captured: {EventText.Text}. Choose the action if needed, then press 'Add to list'.");
    }

    // ----- modes ----------------------------------------------------------------------

    private void SetModeButtons(bool fixedOn, bool rangeOn, bool toggleOn)
    {
        Button_ModeFixed.IsEnabled = fixedOn;
        Button_ModeDecrease.IsEnabled = rangeOn;
        Button_ModeIncrease.IsEnabled = rangeOn;
        Button_ModeToggle.IsEnabled = toggleOn;
    }

    private void HighlightModeButton(MidiMappingMode? mode)
    {
        // Exactly one button gets the style class; null clears all four.
        Button_ModeFixed.Classes.Set("modeSelected", mode == MidiMappingMode.Fixed);
        Button_ModeDecrease.Classes.Set("modeSelected", mode == MidiMappingMode.Decrement);
        Button_ModeIncrease.Classes.Set("modeSelected", mode == MidiMappingMode.Increment);
        Button_ModeToggle.Classes.Set("modeSelected", mode == MidiMappingMode.Toggle);
    }

    private void OnModeFixedClick(object? sender, RoutedEventArgs e) => SelectMode(MidiMappingMode.Fixed);
    private void OnModeDecreaseClick(object? sender, RoutedEventArgs e) => SelectMode(MidiMappingMode.Decrement);
    private void OnModeIncreaseClick(object? sender, RoutedEventArgs e) => SelectMode(MidiMappingMode.Increment);
    private void OnModeToggleClick(object? sender, RoutedEventArgs e) => SelectMode(MidiMappingMode.Toggle);

    private void SelectMode(MidiMappingMode mode)
    {
        // Without a captured event no mode is chosen, and Add stays as it was.
        if (_capturedEvent is null)
            return;

        _selectedMode = mode;
        HighlightModeButton(mode);

        // The step amount only matters for Decrease and Increase, so the box is disabled
        // otherwise.
        bool stepEnabled = mode is MidiMappingMode.Decrement or MidiMappingMode.Increment;
        StepBox.IsEnabled = stepEnabled;
        StepLabel.Opacity = stepEnabled ? 1.0 : 0.4;
        Button_Add.IsEnabled = true;
    }

    /// <summary>
    /// A comma is read as the decimal point, so "0,5" gives 0.5; "-2", "0" or "abc" give 1.
    /// </summary>
    private double ParseStep()
    {
        // Only a valid positive step is used. An empty or invalid box falls back to 1
        // instead of failing.
        return double.TryParse(StepBox.Text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double step) && step > 0
                                    ? step
                                    : 1;
    }

    /// <summary>
    /// Changing the condition kind refills the operator list and shows the operator and
    /// input boxes only where they apply.
    /// </summary>
    private void OnCondKindChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A null kind means no condition, which hides the operator and input boxes.
        var kind = (ComboBox_CondKind.SelectedItem as ButtonConditionKindOption)?.Kind;
        ComboBox_CondOperator.ItemsSource = ButtonConditionUi.Operators(kind);
        // The operator resets to the first entry whenever the list is refilled.
        ComboBox_CondOperator.SelectedIndex = 0;
        ComboBox_CondOperator.IsVisible = kind is not null;
        ComboBox_CondInput.IsVisible = ButtonConditionUi.NeedsInput(kind);
    }

    /// <summary>
    /// Builds a step with the chosen delay and, unless a step is being edited, the
    /// 'Only if' condition.
    /// </summary>
    private bool TryCreateStep(out ButtonActionEntry entry)
    {
        // The entry is built before the selection check, so the out value is never null even on
        // failure.
        entry = new ButtonActionEntry
        {
            Phase = ButtonActionPhase.Post,
            DelayMs = (int)(DelayBox.Value ?? 0),
        };
        if (_selected is null)
        {
            SetStatus("Select a trigger on the left first, or add a new one.");
            return false;
        }

        var kind = (ComboBox_CondKind.SelectedItem as ButtonConditionKindOption)?.Kind;
        // With no condition kind, or while a step is being edited, no condition is added and the
        // step is ready.
        if (kind is null || _editing is not null)
            return true;

        // The operator is passed as whether the second entry is selected. Failure or a null
        // condition stops the add with a status message.
        if (!ButtonConditionUi.TryBuild(kind.Value,
                ComboBox_CondOperator.SelectedIndex == 1,
                ComboBox_CondInput.SelectedItem as ButtonInputOption, out var condition) || condition is null)
        {
            SetStatus("The 'Only if' condition needs an input. Connect to the GoStream device so the inputs are known.");
            return false;
        }

        entry.Conditions.Add(condition);
        return true;
    }
}
