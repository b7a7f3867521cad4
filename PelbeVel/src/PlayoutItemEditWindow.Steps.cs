/*
 * Edits one playout item and the three ordered step lists it owns: Pre, After start and Post, of
 * which an action item keeps only Pre. _stepList selects the list that CurrentSteps returns, and
 * every move, delete, paste and add changes that list on _item directly. RefreshSteps then
 * rebuilds the grid's _steps collection from it and restores the selection. A new step starts from
 * a GoStream event that GoStreamEventCapture delivers while _listening is set, or from a command
 * picked from a list. The chosen mode, delay and optional 'Only if' condition then make it a
 * ButtonActionEntry in TryCreateStep and OnAddClick. While _editing is set, Add replaces that step
 * instead of appending, and OK alone copies the form fields into _item and sets _result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FlashCap;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Multimedia;
using ValsaRo.Licensing;

namespace PelbeVel;

/// <summary>
/// Editor of one playout list row: its video or action, its start time and its steps.
/// </summary>
public partial class PlayoutItemEditWindow : Window
{
    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        // Only index 1 means Action; any other index, including -1 when nothing is selected, is
        // treated as a video item.
        bool isVideoItem = KindBox.SelectedIndex != 1;
        if (isVideoItem && VideoBox.SelectedItem is not PlayoutVideoOption)
        {
            SetStatus("Pick the video of the item, or change its type to Action.");
            return;
        }

        _item.Scheduled = ScheduledBox.IsChecked == true;
        // The invariant culture keeps the stored text in the same colon-separated form on every
        // machine locale.
        _item.StartAt = GetTime().ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
        _item.HardStart = StartModeBox.SelectedIndex == 1;
        _item.Kind = isVideoItem ? PlayoutItemKind.Video : PlayoutItemKind.Action;
        _item.Label = (LabelBox.Text ?? "").Trim();
        _item.Follow = FollowBox.SelectedIndex == 1 ? PlayoutFollow.PlayNext : PlayoutFollow.CueNext;
        _item.ShowOnWeb = ShowOnWebBox.IsChecked == true;

        if (isVideoItem && VideoBox.SelectedItem is PlayoutVideoOption video)
        {
            _item.FileName = video.File;
            _item.LastPlayer = video.Player;
            // Choosing the KeepCurrent entry stores an empty string, leaving the mode unset on the
            // item; the end action below works the same way.
            _item.Mode = ModeBox.SelectedItem is string mode && mode != KeepCurrent ? mode : "";
            _item.EndAction = EndActionBox.SelectedItem is string endAction && endAction != KeepCurrent ? endAction : "";
            // The index is clamped before the cast, so -1 with nothing selected becomes 0 and any
            // index above 2 becomes 2.
            _item.SendToPgm = (PlayoutPgmMode)Math.Clamp(PgmBox.SelectedIndex, 0, 2);
        }
        else
        {
            // An action item keeps only its Pre steps: the After start and Post lists are emptied
            // and the video fields blanked here.
            _item.FileName = "";
            _item.Mode = "";
            _item.EndAction = "";
            _item.SendToPgm = PlayoutPgmMode.None;
            _item.StartSteps.Clear();
            _item.PostSteps.Clear();
        }
        // _result is set only on this path; Cancel and the window's own close leave it unchanged.
        _result = _item;
        Close();
    }

    private void OnCloseCancelClick(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The grid and every edit work on the returned list itself, so changes land in _item as soon
    /// as they are made, before OK.
    /// </summary>
    private List<ButtonActionEntry> CurrentSteps => _stepList switch
    {
        StepList.Start => _item.StartSteps,
        StepList.Post => _item.PostSteps,
        _ => _item.PreSteps
    };

    /// <summary>
    /// An action item has a single list, so messages call it just "the steps".
    /// </summary>
    private string CurrentListName => KindBox.SelectedIndex == 1 ? "the steps" : _stepList switch
    {
        StepList.Start => "the After start steps",
        StepList.Post => "the Post steps",
        _ => "the Pre steps"
    };

    private void SelectStepList(StepList list)
    {
        // The edit and any capture are ended first, so a half-built step cannot be added or
        // updated in the newly chosen list.
        EndEdit();
        ResetCapture();
        // An action item is always held on Pre, the only list it keeps on OK.
        _stepList = KindBox.SelectedIndex == 1 ? StepList.Pre : list;
        Button_PreSteps.Classes.Set("modeSelected", _stepList == StepList.Pre);
        Button_StartSteps.Classes.Set("modeSelected", _stepList == StepList.Start);
        Button_PostSteps.Classes.Set("modeSelected", _stepList == StepList.Post);
        string listName = KindBox.SelectedIndex == 1 ? "" : _stepList switch
        {
            StepList.Start => "AFTER START",
            StepList.Post => "AT THE END (POST)",
            _ => "BEFORE THE VIDEO (PRE)"
        };
        StepsSection.Header = listName.Length == 0 ? "STEPS — RUN FROM TOP TO BOTTOM" : "STEPS " + listName + " — RUN FROM TOP TO BOTTOM";
        AddStepSection.Header = listName.Length == 0 ? "ADD A STEP" : "ADD A STEP TO: " + listName;
        Button_Add.Content = _editing != null ? "Update step" : AddButtonText;
        // An empty selection is passed so that nothing selected in the previous list stays
        // selected.
        RefreshSteps([]);
    }

    private void OnPreStepsClick(object? sender, RoutedEventArgs e)
    {
        SelectStepList(StepList.Pre);
        SetStatus(KindBox.SelectedIndex == 1 ? "The steps of the action." : "The steps before the video starts (Pre).");
    }

    private void OnStartStepsClick(object? sender, RoutedEventArgs e)
    {
        SelectStepList(StepList.Start);
        SetStatus("The steps after the video has started (After start). They run once the GoStream reports that the video plays; the Delay of the first step counts from that moment. They run in loop mode too.");
    }

    private void OnPostStepsClick(object? sender, RoutedEventArgs e)
    {
        SelectStepList(StepList.Post);
        SetStatus("The steps at the end of the video (Post). They run when the video ends by itself — not after STOP or when another item starts.");
    }

    /// <summary>
    /// Refills _steps from the current list, then reselects the given steps; null keeps the grid's
    /// current selection and an empty collection clears it.
    /// </summary>
    private void RefreshSteps(IReadOnlyCollection<ButtonActionEntry>? select = null)
    {
        // The selection is read before _steps is cleared, so it can be restored afterwards.
        var selected = select ?? StepGrid.SelectedItems?.OfType<ButtonActionEntry>().ToList() ?? [];
        _steps.Clear();
        foreach (var step in CurrentSteps)
        {
            _steps.Add(step);
        }
        var selection = StepGrid.SelectedItems;
        if (selection == null)
        {
            return;
        }
        // Only steps still present are reselected, so deleted or replaced steps drop out of the
        // selection.
        foreach (var step in selected)
        {
            if (_steps.Contains(step))
            {
                selection.Add(step);
            }
        }
    }

    /// <summary>
    /// Sorted by list position rather than by the order of selection, so copy and delete work from
    /// top to bottom.
    /// </summary>
    private List<ButtonActionEntry> SelectedSteps() =>
        StepGrid.SelectedItems?.OfType<ButtonActionEntry>().OrderBy(s => _steps.IndexOf(s)).ToList() ?? [];

    private void OnStepEnabledClick(object? sender, RoutedEventArgs e) => RefreshSteps();

    /// <summary>
    /// Posted at background priority so the refresh runs after the grid has finished committing the
    /// cell edit.
    /// </summary>
    private void OnStepCellEditEnded(object? sender, DataGridCellEditEndedEventArgs e) =>
        Dispatcher.UIThread.Post(() => RefreshSteps(), DispatcherPriority.Background);

    /// <summary>
    /// Moves only the grid's current SelectedItem by one place. For example, index 0 with delta -1
    /// gives target -1, so nothing moves at the top, and likewise at the bottom.
    /// </summary>
    private void MoveSelected(int delta)
    {
        if (StepGrid.SelectedItem is not ButtonActionEntry step)
        {
            return;
        }
        var steps = CurrentSteps;
        int index = steps.IndexOf(step);
        int target = index + delta;
        if (index < 0 || target < 0 || target >= steps.Count)
        {
            return;
        }
        steps.RemoveAt(index);
        steps.Insert(target, step);
        // The moved step is reselected, so repeated clicks keep moving the same step.
        RefreshSteps(new[] { step });
    }

    private void OnMoveUpClick(object? sender, RoutedEventArgs e) => MoveSelected(-1);

    private void OnMoveDownClick(object? sender, RoutedEventArgs e) => MoveSelected(1);

    private async void OnDeleteStepsClick(object? sender, RoutedEventArgs e) => await DeleteStepsAsync(true);

    /// <summary>
    /// With confirm false the dialog is skipped; Shift+Delete uses this.
    /// </summary>
    private async Task DeleteStepsAsync(bool confirm)
    {
        var selected = SelectedSteps();
        if (selected.Count == 0)
        {
            SetStatus("Select the steps to delete.");
            return;
        }
        if (confirm && !await ConfirmWindow.ShowAsync(this, "Delete selected",
                $"Delete {selected.Count} step(s)?\n\nThis cannot be undone.", "Delete"))
        {
            return;
        }

        var steps = CurrentSteps;
        // The first index is taken before removal. Deleting indices 3 and 4 of five steps gives
        // first 3, leaves three steps, and selects steps[Math.Min(3, 2)], the new last step.
        int first = selected.Min(s => steps.IndexOf(s));
        foreach (var step in selected)
        {
            steps.Remove(step);
        }
        // If the step being edited is deleted, edit mode ends, so a later Update cannot target a
        // step that is gone.
        if (_editing != null && selected.Contains(_editing))
        {
            EndEdit();
            ResetCapture();
        }
        RefreshSteps(steps.Count > 0 ? new[] { steps[Math.Min(first, steps.Count - 1)] } : []);
    }

    private void OnStepBeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        // Only the column whose header text is "Value" is gated; other columns edit freely.
        if (e.Column?.Header as string != "Value")
        {
            return;
        }
        if (e.Row?.DataContext is ButtonActionEntry step && !step.CanEditValue)
        {
            e.Cancel = true;
            SetStatus("Only a step with a fixed value has a value to change. Use 'Edit step' for the others.");
        }
    }

    // Runs the enabled steps of the list now, in their order.
    private async void OnTestStepsClick(object? sender, RoutedEventArgs e)
    {
        // Disabled steps are skipped. The list is copied, so changes made while the test runs do
        // not alter what runs.
        var steps = CurrentSteps.Where(s => s.Enabled).ToList();
        if (steps.Count == 0)
        {
            SetStatus("There is no step to run in this list.");
            return;
        }
        // A test already running is cancelled, and each run gets its own token source.
        _testCts?.Cancel();
        var cts = _testCts = new CancellationTokenSource();
        SetStatus("Running " + CurrentListName + "…");
        try
        {
            await ButtonActionGate.RunTriggerStepsAsync(steps, cts.Token);
            SetStatus($"Done: {steps.Count} step(s) ran.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation by a newer test run ends the earlier one here, with this message.
            SetStatus("The test stopped.");
        }
    }

    private async void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // When a text box has focus, Delete and Ctrl+C/V are left to it, so they edit its text
        // instead of the steps.
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox)
        {
            return;
        }
        // Plain Delete asks for confirmation and Shift+Delete deletes at once. The key is consumed
        // even when no step is selected.
        if (e.Key == Key.Delete && e.KeyModifiers is KeyModifiers.None or KeyModifiers.Shift)
        {
            e.Handled = true;
            if (SelectedSteps().Count > 0)
            {
                await DeleteStepsAsync(e.KeyModifiers == KeyModifiers.None);
            }
            return;
        }
        // Control or Meta both count, so Command+C/V works on macOS; any other combination passes
        // through.
        if (!(e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
            || (e.Key != Key.C && e.Key != Key.V))
        {
            return;
        }
        if (e.Key == Key.C)
        {
            CopySteps();
        }
        else
        {
            PasteSteps();
        }
        e.Handled = true;
    }

    private void OnCopyStepsClick(object? sender, RoutedEventArgs e) => CopySteps();

    private void OnPasteClick(object? sender, RoutedEventArgs e) => PasteSteps();

    private void CopySteps()
    {
        var steps = SelectedSteps();
        if (steps.Count == 0)
        {
            SetStatus("Select the steps to copy.");
            return;
        }
        // The clipboard is shared with other windows, and this label becomes its SourceLabel,
        // shown where the steps are pasted.
        ButtonActionClipboard.Copy(steps, "Playout item \"" + _item.DisplayName + "\"");
        SetStatus($"Copied {steps.Count} step(s). Paste them here, in another item, or in the Button Actions or Triggers window.");
    }

    private void PasteSteps()
    {
        var copied = ButtonActionClipboard.Snapshot();
        if (copied.Count == 0)
        {
            SetStatus("Nothing is copied yet.");
            return;
        }
        var steps = CurrentSteps;
        // Directly after the last selected step, or at the end when none is selected.
        int target = SelectedSteps().LastOrDefault() is { } last ? steps.IndexOf(last) + 1 : steps.Count;
        var pasted = new List<ButtonActionEntry>();
        foreach (var source in copied)
        {
            // Each paste clones the copied steps, so pasting twice gives independent steps. Phase
            // and delay limit are set as in TryCreateStep. With two copied steps and the last
            // selected at index 1, they are inserted at 2 and 3.
            var step = source.Clone();
            step.Phase = ButtonActionPhase.Post;
            step.ApplyDelayLimit(9999999);
            steps.Insert(target++, step);
            pasted.Add(step);
        }
        RefreshSteps(pasted);
        SetStatus($"Pasted {pasted.Count} step(s) from {ButtonActionClipboard.SourceLabel}.");
    }

    private async void OnEditConditionsClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not ButtonActionEntry entry)
        {
            return;
        }
        // Any capture in progress is stopped before the modal conditions dialog opens.
        StopListening();
        var dialog = new ButtonConditionsWindow(entry, _vm) { Topmost = Topmost };
        if (await dialog.ShowDialog<bool>(this))
        {
            // Only when the dialog returns true is the entry told that its conditions changed and
            // the grid refreshed.
            entry.NotifyConditionsChanged();
            RefreshSteps();
        }
    }

    private void OnFunctionDoubleTapped(object? sender, TappedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not ButtonActionEntry entry)
        {
            return;
        }
        e.Handled = true;
        BeginEditStep(entry);
    }

    private void OnEditStepClick(object? sender, RoutedEventArgs e)
    {
        var steps = SelectedSteps();
        if (steps.Count != 1)
        {
            SetStatus("Select one step to edit.");
            return;
        }
        BeginEditStep(steps[0]);
    }

    /// <summary>
    /// A null result (cancelled) or unchanged text leaves the entry untouched.
    /// </summary>
    private async Task EditScriptAsync(ButtonActionEntry entry)
    {
        var dialog = new ScriptEditorWindow(entry.Script, "Script — " + _item.DisplayName, false, _vm)
            { Topmost = Topmost };
        var result = await dialog.ShowDialog<string?>(this);
        if (result == null || result == entry.Script)
        {
            return;
        }
        entry.Script = result;
        entry.NotifyScriptChanged();
        RefreshSteps();
    }

    /// <summary>Leaves the edit of a step and puts the window back to its add state.</summary>
    private void EndEdit()
    {
        _editing = null;
        Button_Add.Content = AddButtonText;
        Button_AddWait.IsEnabled = true;
        ComboBox_CondKind.IsEnabled = ComboBox_CondOperator.IsEnabled = ComboBox_CondInput.IsEnabled = true;
    }

    /// <summary>
    /// StopCapture is called only if this window was listening, but the flag is always cleared.
    /// </summary>
    private void StopListening()
    {
        if (_listening)
        {
            GoStreamEventCapture.StopCapture();
        }
        _listening = false;
    }

    /// <summary>
    /// The handler posts its work to the UI thread before it touches controls. The _listening check
    /// there drops events that arrive after listening stopped, and clearing the flag means only the
    /// first event is applied.
    /// </summary>
    private void OnGoStreamEventCaptured(ResolvedGoStreamEvent ev)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (!_listening)
            {
                return;
            }
            _listening = false;
            ApplyStepEvent(ev);
        });
    }

    private void OnGoStreamEventRejected(CaptureRejection rejection)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Rejections are shown only while this window still listens and the capture is active.
            if (_listening && GoStreamEventCapture.IsCapturing)
            {
                SetStatus("Listening… " + rejection.Message);
            }
        });
    }

    private void OnWaitGoStreamClick(object? sender, RoutedEventArgs e)
    {
        // Without loaded protocol interfaces no event could be resolved, so listening does not
        // start.
        if (GoStreamProtocol.Interfaces.Count == 0)
        {
            SetStatus("Protocol description is not loaded. Connect to a GoStream device first.");
            return;
        }
        ResetCapture();
        _listening = true;
        GoStreamEventCapture.StartCapture();
        SetStatus("Listening… change the setting on the GoStream device or in this app that the step should do.");
    }

    // A command selected from the list instead of captured on the device.
    private void OnDirectCommandSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (ComboBox_DirectCommand.SelectedItem is not GoStreamDirectCommand selected)
        {
            return;
        }
        // A picked command replaces any capture in progress and any script, so Add uses the
        // command.
        StopListening();
        _capturedScript = null;
        Step2Border.IsEnabled = true;
        _directCommand = selected;

        DirectIndexLabel.IsVisible = selected.HasIndex;
        DirectIndexBox.IsVisible = selected.HasIndex;
        if (selected.HasIndex)
        {
            DirectIndexLabel.Text = selected.IndexLabel + ":";
            // The flag keeps OnDirectIndexChanged from firing while the range and value are being
            // set; ApplyDirectCommand(true) below then applies the command once.
            _suppressIndexChange = true;
            DirectIndexBox.Minimum = selected.IndexMin;
            DirectIndexBox.Maximum = selected.IndexMax;
            DirectIndexBox.Value = selected.IndexMin;
            _suppressIndexChange = false;
        }
        ApplyDirectCommand(true);
    }

    private void OnDirectIndexChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (!_suppressIndexChange && _directCommand != null)
        {
            ApplyDirectCommand(false);
        }
    }

    /// <summary>
    /// Builds _capturedEvent from the picked command and index. Only announce true, on a new pick,
    /// resets the mode buttons to Fixed; index changes pass false and keep the chosen mode.
    /// </summary>
    private void ApplyDirectCommand(bool announce)
    {
        var selected = _directCommand;
        if (selected == null)
        {
            return;
        }
        // An empty index box falls back to the command's IndexMin.
        int index = (int?)DirectIndexBox.Value ?? selected.IndexMin;
        // A direct command carries raw values only, with no target and no range, so only Fixed
        // mode is offered below.
        _capturedEvent = new ResolvedGoStreamEvent
        {
            InterfaceId = selected.InterfaceId,
            DisplayName = selected.DisplayName,
            RawValues = selected.BuildRawValues(index).ToList(),
            Values = new List<double>(),
            TargetIndex = -1,
            SupportsRange = false
        };
        EventText.Text = selected.HasIndex ? $"{selected.DisplayName} ({selected.IndexLabel} {index})" : selected.DisplayName;

        if (!announce)
        {
            return;
        }
        SetModeButtons(true, false, false);
        SelectMode(MidiMappingMode.Fixed);
        SetStatus("Selected command: " + EventText.Text + ". Press the Add button.");
    }

    private void ApplyStepEvent(ResolvedGoStreamEvent ev)
    {
        // Worked values for the step size below: range 0 to 48 gives 0.48, range 0 to 5 gives
        // 0.05, which is raised to 0.1, and integer or range-less events give 1.
        _capturedEvent = ev;
        EventText.Text = ButtonActionsWindow.DescribeEvent(ev);
        // The decrease/increase step is about 1 percent of the range, in two decimals, at least 0.1.
        StepBox.Text = (ev.IsInteger || !ev.SupportsRange
            ? 1d
            : Math.Max(0.1, Math.Round(Math.Abs(ev.Max - ev.Min) / 100d, 2)))
            .ToString(CultureInfo.InvariantCulture);

        // Events that can toggle offer Fixed and Toggle and start on Toggle. The others offer
        // Fixed, add Decrease and Increase only when they have a range, and start on Fixed.
        if (ev.SupportsToggle)
        {
            SetModeButtons(true, false, true);
            SelectMode(MidiMappingMode.Toggle);
        }
        else
        {
            SetModeButtons(true, ev.SupportsRange, false);
            SelectMode(MidiMappingMode.Fixed);
        }
        SetStatus("Captured: " + EventText.Text + ". Choose the action if needed, then press the Add button.");
    }

    private void SetModeButtons(bool fixedOn, bool rangeOn, bool toggleOn)
    {
        Button_ModeFixed.IsEnabled = fixedOn;
        Button_ModeDecrease.IsEnabled = rangeOn;
        Button_ModeIncrease.IsEnabled = rangeOn;
        Button_ModeToggle.IsEnabled = toggleOn;
    }

    private void HighlightModeButton(MidiMappingMode? mode)
    {
        Button_ModeFixed.Classes.Set("modeSelected", mode == MidiMappingMode.Fixed);
        Button_ModeDecrease.Classes.Set("modeSelected", mode == MidiMappingMode.Decrement);
        Button_ModeIncrease.Classes.Set("modeSelected", mode == MidiMappingMode.Increment);
        Button_ModeToggle.Classes.Set("modeSelected", mode == MidiMappingMode.Toggle);
    }

    private void OnModeFixedClick(object? sender, RoutedEventArgs e) => SelectMode(MidiMappingMode.Fixed);

    private void OnModeDecreaseClick(object? sender, RoutedEventArgs e) => SelectMode(MidiMappingMode.Decrement);

    private void OnModeIncreaseClick(object? sender, RoutedEventArgs e) => SelectMode(MidiMappingMode.Increment);

    private void OnModeToggleClick(object? sender, RoutedEventArgs e) => SelectMode(MidiMappingMode.Toggle);

    /// <summary>
    /// Ignored until an event is captured or picked. Choosing a mode enables Add, and the step size
    /// box is active only for Decrease and Increase.
    /// </summary>
    private void SelectMode(MidiMappingMode mode)
    {
        if (_capturedEvent == null)
        {
            return;
        }
        _selectedMode = mode;
        HighlightModeButton(mode);
        bool steppable = mode is MidiMappingMode.Decrement or MidiMappingMode.Increment;
        StepBox.IsEnabled = steppable;
        StepLabel.Opacity = steppable ? 1.0 : 0.4;
        Button_Add.IsEnabled = true;
    }

    private double ParseStep()
    {
        // A comma also counts as the decimal point, so "0,5" gives 0.5; unparsable, zero or
        // negative input gives 1.
        return double.TryParse(StepBox.Text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double step) && step > 0
            ? step
            : 1d;
    }

    // Chooses the input list and the comparisons of the selected kind.
    private void OnCondKindChanged(object? sender, SelectionChangedEventArgs e)
    {
        var kind = (ComboBox_CondKind.SelectedItem as ButtonConditionKindOption)?.Kind;
        ComboBox_CondOperator.ItemsSource = ButtonConditionUi.Operators(kind);
        ComboBox_CondOperator.SelectedIndex = 0;
        // With no kind chosen, the operator list is hidden, and the input list is shown only when
        // the kind needs one.
        ComboBox_CondOperator.IsVisible = kind != null;
        ComboBox_CondInput.IsVisible = ButtonConditionUi.NeedsInput(kind);
    }

    // Creates the new step with its delay and, when one is chosen, its 'Only if' condition.
    private bool TryCreateStep(out ButtonActionEntry? entry)
    {
        // An empty delay box counts as 0 ms, and the delay is then limited to 9999999 by
        // ApplyDelayLimit.
        entry = new ButtonActionEntry
        {
            Phase = ButtonActionPhase.Post,
            DelayMs = (int)(DelayBox.Value ?? 0)
        };
        entry.ApplyDelayLimit(9999999);

        var kind = (ComboBox_CondKind.SelectedItem as ButtonConditionKindOption)?.Kind;
        // While a step is being edited no new condition is built; OnAddClick copies the edited
        // step's conditions instead.
        if (kind == null || _editing != null)
        {
            return true;
        }
        // The second operator entry, index 1, is passed to TryBuild as its flag.
        if (!ButtonConditionUi.TryBuild(kind.Value, ComboBox_CondOperator.SelectedIndex == 1,
                ComboBox_CondInput.SelectedItem as ButtonInputOption, out var condition) || condition == null)
        {
            SetStatus("The 'Only if' condition needs an input. Connect to the GoStream device so the inputs are known.");
            // Returning false makes the caller add nothing.
            return false;
        }
        entry.Conditions.Add(condition);
        return true;
    }

    private void OnAddWaitClick(object? sender, RoutedEventArgs e)
    {
        // A wait step's length is its delay, so a zero or empty delay is refused.
        if ((DelayBox.Value ?? 0) <= 0)
        {
            SetStatus("Set the length of the wait in 'Delay (ms)' first.");
            return;
        }
        if (!TryCreateStep(out var wait) || wait == null)
        {
            return;
        }
        wait.StepKind = ButtonActionStepKind.Wait;
        wait.DisplayName = "Wait";
        // A wait is always appended at the end, even while another step is being edited.
        CurrentSteps.Add(wait);
        RefreshSteps(new[] { wait });
        SetStatus($"Added to {CurrentListName}: wait {wait.DelayMs} ms.");
    }

    private void OnAddClick(object? sender, RoutedEventArgs e)
    {
        if (!TryCreateStep(out var step) || step == null)
        {
            return;
        }
        // A captured script takes precedence over a captured event; with neither, the method
        // returns without adding.
        if (_capturedScript != null)
        {
            step.StepKind = ButtonActionStepKind.Script;
            step.DisplayName = "Script";
            step.Script = _capturedScript;
        }
        else if (_capturedEvent != null && _selectedMode != null)
        {
            step.InterfaceId = _capturedEvent.InterfaceId;
            step.DisplayName = _capturedEvent.DisplayName;
            step.Mode = _selectedMode.Value;
            // The value lists are copied, so the step owns its own lists rather than sharing them
            // with the captured event.
            step.Values = _capturedEvent.Values.ToList();
            step.RawValues = _capturedEvent.RawValues.ToList();
            step.TargetIndex = _capturedEvent.TargetIndex;
            step.TargetName = _capturedEvent.TargetName;
            step.Min = _capturedEvent.Min;
            step.Max = _capturedEvent.Max;
            step.IsInteger = _capturedEvent.IsInteger;
            // The step size is read from the box for every mode, although the box is enabled only
            // for Decrease and Increase.
            step.Step = ParseStep();
        }
        else
        {
            return;
        }
        var steps = CurrentSteps;
        // In edit mode the new step replaces the edited one at the same index. It keeps that
        // step's Enabled flag, MatchAll and a clone of its conditions.
        if (_editing is { } editing)
        {
            int index = steps.IndexOf(editing);
            EndEdit();
            // If the edited step has been removed from the list, nothing is replaced and the
            // capture is reset.
            if (index < 0)
            {
                SetStatus("The edited step is no longer in the list.");
                ResetCapture();
                return;
            }
            step.Enabled = editing.Enabled;
            step.Conditions = editing.Conditions.Select(c => c.Clone()).ToList();
            step.MatchAll = editing.MatchAll;
            steps[index] = step;
            RefreshSteps(new[] { step });
            // The index is shown from 1, so the first step reads as "Step 1".
            SetStatus($"Step {index + 1} updated: {step.FunctionLabel}.");
            ResetCapture();
            return;
        }

        // New steps go to the end of the list, unlike pasted steps, which follow the last selected
        // step.
        steps.Add(step);
        RefreshSteps(new[] { step });
        SetStatus("Added to " + CurrentListName + ": " + step.FunctionLabel
            + (step.Conditions.Count > 0 ? ", only if " + step.ConditionLabel + "." : "."));
        ResetCapture();
    }
}
