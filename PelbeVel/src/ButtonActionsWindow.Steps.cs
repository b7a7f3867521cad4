/*
 * Code-behind for the window that edits the ordered steps attached to one button trigger and
 * phase. Steps come from three sources: an event captured from the device through
 * GoStreamEventCapture, a command picked from ComboBox_DirectCommand with an optional index, or a
 * wait or script. Each one is built by TryCreateStep and then stored through CommitStep or
 * ButtonActionStore.Add. Capture state lives in _listening, _capturedEvent, _selectedMode,
 * _directCommand and _capturedScript, and ResetCapture clears all of it. While _editing is set,
 * the next commit replaces that step instead of adding one. ButtonActionStore owns the steps, the
 * grid is rebuilt from it by RefreshSteps, and changes are written with SaveLast.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace PelbeVel
{
    public partial class ButtonActionsWindow : Window
    {
        // ------------------------------------------------------------
        // Clipboard
        // ------------------------------------------------------------

        private void UpdateClipboardText()
        {
            // Posted to the UI thread so it can be called from any thread. Count and SourceLabel
            // are read when the posted work runs, not when the call is made.
            Dispatcher.UIThread.Post(() =>
            {
                int count = ButtonActionClipboard.Count;
                ClipboardText.Text = count == 0
                    ? "Clipboard is empty."
                    : $"Clipboard: {count} step(s) from {ButtonActionClipboard.SourceLabel}";
            });
        }

        // ------------------------------------------------------------
        // Groups and steps
        // ------------------------------------------------------------

        private void RefreshSteps(System.Collections.Generic.IReadOnlyCollection<ButtonActionEntry> select = null)
        {
            // Keep the current selection, so that a refresh does not throw away the rows the user has selected.
            var keep = select ?? StepGrid.SelectedItems?.OfType<ButtonActionEntry>().ToList() ?? [];

            // _steps is rebuilt from the store on every refresh, and clearing it can drop the
            // grid's selection, which is why keep was taken first.
            _steps.Clear();
            if (_selectedKey != null)
            {
                // Only steps belonging to _selectedKey are shown; with no key the grid stays
                // empty.
                foreach (var step in ButtonActionStore.StepsOf(_selectedKey))
                    _steps.Add(step);
            }

            var selectedItems = StepGrid.SelectedItems;
            if (selectedItems != null)
            {
                // Only entries still present after the rebuild are reselected, so a deleted step
                // simply drops out. When select is given, for example [entry] after a move, only
                // that entry is reselected.
                foreach (var step in keep)
                    if (_steps.Contains(step)) selectedItems.Add(step);
            }

            // With no group chosen, the steps section is dimmed and disabled and the hint text is
            // shown.
            StepsSection.Opacity = _selectedKey == null ? 0.3 : 1.0;
            StepsSection.IsEnabled = _selectedKey != null;
            NoSelectionText.IsVisible = _selectedKey == null;

            if (_selectedKey == null)
            {
                GroupTitle.Text = "none";
                GroupRunsOn.Text = "";
                return;
            }
            // The label from the group list is preferred, and TriggerName is the fallback when no
            // GroupItem is selected.
            string label = (GroupList.SelectedItem as GroupItem)?.Label ?? ButtonActionStore.TriggerName(_selectedKey.Trigger);
            GroupTitle.Text = $"{label} · {_selectedKey.PhaseLabel}";
            // The text depends on whether the device itself also fires this trigger and phase, as
            // reported by RunsOnHardware.
            GroupRunsOn.Text = ButtonActionStore.RunsOnHardware(_selectedKey.Trigger, _selectedKey.Phase)
                ? "Runs for presses in this app, on a controller and on the GoStream device."
                : "Runs only for presses in this app or on a connected controller.";
        }

        // ------------------------------------------------------------
        // Editing the list inline
        // ------------------------------------------------------------

        private void OnStoreChanged()
        {
            // The store raises this also from a background thread.
            Dispatcher.UIThread.Post(() => { RefreshGroups(); ButtonActionStore.SaveLast(); });
        }

        // The checkbox is part of the grid, not part of a row edit, so a change on it does not raise
        // CellEditEnded. Saving here keeps a disabled step disabled after the window is reopened.
        private void OnEnabledClick(object? sender, RoutedEventArgs e) => ButtonActionStore.SaveLast();

        /// <summary>
        /// Each committed cell edit is saved at once. The regroup is posted at Background priority
        /// so it runs after the grid's pending work for the edit.
        /// </summary>
        private void OnStepCellEditEnded(object? sender, DataGridCellEditEndedEventArgs e)
        {
            ButtonActionStore.SaveLast();
            // Recount the groups.
            Dispatcher.UIThread.Post(RefreshGroups, DispatcherPriority.Background);
        }

        /// <summary>
        /// Moves only the grid's primary selected step by delta places inside its group, -1 for up
        /// and 1 for down. Other selected rows are not moved.
        /// </summary>
        private void MoveSelected(int delta)
        {
            if (StepGrid.SelectedItem is not ButtonActionEntry entry)
            {
                SetStatus("No step is selected.");
                return;
            }

            // MoveWithinGroup changes the entry's place in the store, and the grid follows through
            // the posted refresh, which reselects just this entry.
            ButtonActionStore.MoveWithinGroup(entry, delta);

            // A full refresh is posted to run after the renumbering.
            Dispatcher.UIThread.Post(() => RefreshSteps([entry]), DispatcherPriority.Background);
        }

        private void OnMoveUpClick(object? sender, RoutedEventArgs e) => MoveSelected(-1);

        private void OnMoveDownClick(object? sender, RoutedEventArgs e) => MoveSelected(1);

        /// <summary>
        /// The selected steps are copied into a list before the dialog opens, so removing entries
        /// cannot change what is being iterated.
        /// </summary>
        private async void OnDeleteSelectedClick(object? sender, RoutedEventArgs e)
        {
            var selected = StepGrid.SelectedItems?.OfType<ButtonActionEntry>().ToList() ?? [];
            if (selected.Count == 0)
            {
                SetStatus("No step is selected.");
                return;
            }

            // A single step is named by its FunctionLabel, while several are only counted.
            string what = selected.Count == 1
                ? "Delete this step?\n\n" + selected[0].FunctionLabel
                : $"Delete the {selected.Count} selected steps?";
            // Steps are deleted only when the dialog returns true, so cancelling leaves every step
            // in place.
            if (!await ConfirmWindow.ShowAsync(this, "Delete selected", what + "\n\nThis cannot be undone.", "Delete"))
            {
                SetStatus("Deletion cancelled.");
                return;
            }

            // Removal goes through the store one entry at a time; the grid collection is not
            // edited directly.
            foreach (var entry in selected)
                ButtonActionStore.Remove(entry);

            // If the step under edit was deleted, edit mode and any capture are dropped so the
            // next Add does not try to replace an entry that is gone.
            if (_editing != null && selected.Contains(_editing))
            {
                EndEdit();
                ResetCapture();
            }
            SetStatus(selected.Count == 1 ? "Step removed." : $"Removed {selected.Count} steps.");
        }

        private void OnStepBeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
        {
            // The value column only makes sense for a step that sends one fixed value.
            if (e.Column?.Header is "Value" && e.Row?.DataContext is ButtonActionEntry entry && !entry.CanEditValue)
            {
                // Cancelling stops only this cell's editor from opening; the other columns of the
                // row stay editable.
                e.Cancel = true;
                SetStatus("Only a step with a fixed value has a value to change. Use 'Edit step' for the others.");
            }
        }

        /// <summary>
        /// The button sits inside a row, so the row's entry comes from the sender's DataContext.
        /// </summary>
        private async void OnEditConditionsClick(object? sender, RoutedEventArgs e)
        {
            if ((sender as Control)?.DataContext is not ButtonActionEntry entry) return;

            // Listening is stopped first so that a device change made while the modal dialog is
            // open is not taken as a captured function.
            if (_listening)
            {
                GoStreamEventCapture.StopCapture();
                _listening = false;
            }

            var window = new ButtonConditionsWindow(entry, _vm) { Topmost = Topmost };
            // Closing the dialog without a result gives false, which leaves the step unsaved and
            // the status unchanged.
            if (!await window.ShowDialog<bool>(this)) return;

            entry.NotifyConditionsChanged();
            ButtonActionStore.SaveLast();
            SetStatus($"Conditions updated: {entry.FunctionLabel} — only if {entry.ConditionLabel}.");
        }

        // ------------------------------------------------------------
        // Capturing a function
        // ------------------------------------------------------------

        private void OnWaitGoStreamClick(object? sender, RoutedEventArgs e)
        {
            // ResetCapture clears any earlier event, direct command or script, so the first event
            // received starts from an empty state.
            ResetCapture();
            _listening = true;
            // The first event accepted while _listening is true ends the listening state in
            // OnGoStreamEventCaptured.
            GoStreamEventCapture.StartCapture();
            SetStatus("Listening… Change the setting on the GoStream device or in this app that the button should also do. Continuous status events are ignored.");
        }

        // A setting the device cannot report when it changes is chosen from this list instead, and
        // its index is fixed there instead of arriving with a received event.
        private void OnDirectCommandSelected(object? sender, SelectionChangedEventArgs e)
        {
            // A null selection, such as the one ResetCapture sets, ends here without touching the
            // capture state.
            if (ComboBox_DirectCommand.SelectedItem is not GoStreamDirectCommand command) return;

            if (_listening)
            {
                GoStreamEventCapture.StopCapture();
                _listening = false;
            }
            // Choosing a command discards any pending script.
            _capturedScript = null;
            Step2Border.IsEnabled = true;

            _directCommand = command;
            // The index label and box appear only for commands with HasIndex.
            DirectIndexLabel.IsVisible = command.HasIndex;
            DirectIndexBox.IsVisible = command.HasIndex;
            if (command.HasIndex)
            {
                DirectIndexLabel.Text = command.IndexLabel + ":";
                // Setting Minimum, Maximum and Value raises the value-changed event. The flag
                // keeps OnDirectIndexChanged from rebuilding the event before the single
                // announcing call below.
                _suppressIndexChange = true;
                DirectIndexBox.Minimum = command.IndexMin;
                DirectIndexBox.Maximum = command.IndexMax;
                // The index starts at the command's lowest allowed value each time a command is
                // chosen.
                DirectIndexBox.Value = command.IndexMin;
                _suppressIndexChange = false;
            }

            ApplyDirectCommand(announce: true);
        }

        // The mouse wheel over the index box steps it instead of changing the page. Ctrl steps by
        // 10 and Shift by 5, as in the value boxes.

        private void OnDirectIndexWheel(object? sender, PointerWheelEventArgs e)
        {
            // When the box is hidden or disabled, the event is left unhandled and the page scrolls
            // as usual.
            if (!DirectIndexBox.IsVisible || !DirectIndexBox.IsEnabled) return;

            int step = 1;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) step = 10;
            else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) step = 5;

            // Any upward delta counts as one step up, whatever its size. Example: value 3 with
            // range 1 to 8, Ctrl held and the wheel turned down, gives 3 - 10 = -7, which is
            // clamped to 1.
            int direction = e.Delta.Y > 0 ? 1 : -1;
            DirectIndexBox.Value = System.Math.Clamp(
                (DirectIndexBox.Value ?? DirectIndexBox.Minimum) + direction * step,
                DirectIndexBox.Minimum, DirectIndexBox.Maximum);
            e.Handled = true;
        }

        private void OnDirectIndexChanged(object? sender, NumericUpDownValueChangedEventArgs e)
        {
            // Ignored while OnDirectCommandSelected is setting the range, and when no command is
            // active.
            if (_suppressIndexChange || _directCommand == null) return;
            ApplyDirectCommand(announce: false);
        }

        /// <summary>Refreshes the captured event and its label from the chosen command and index.</summary>
        private void ApplyDirectCommand(bool announce)
        {
            var command = _directCommand;
            if (command == null) return;

            // Falls back to IndexMin when the box is empty. A command without an index still has
            // that value passed to BuildRawValues.
            int index = (int)(DirectIndexBox.Value ?? command.IndexMin);
            // Only RawValues carry the command. Values stays empty, TargetIndex is -1 and
            // SupportsRange is false because there is no live value to read.
            _capturedEvent = new ResolvedGoStreamEvent
            {
                InterfaceId = command.InterfaceId,
                DisplayName = command.DisplayName,
                RawValues = [.. command.BuildRawValues(index)],
                Values = [],
                TargetIndex = -1,
                SupportsRange = false,
            };

            // Example: a command whose IndexLabel is Input, with index 2, is shown as its
            // DisplayName followed by (Input 2).
            string label = command.HasIndex ? $"{command.DisplayName} ({command.IndexLabel} {index})" : command.DisplayName;
            EventText.Text = label;

            // Index changes refresh only the event and its label. The mode and status are set
            // once, when the command is first chosen.
            if (!announce) return;

            // A directly assigned command has no observable current value, so only a fixed value makes sense.
            SetModeButtons(fixedOn: true, rangeOn: false, toggleOn: false);
            SelectMode(MidiMappingMode.Fixed);
            SetStatus("Selected command: " + label + "\nThis command is always sent as a fixed action. Press 'Add to list'.");
        }

        private void OnGoStreamEventCaptured(ResolvedGoStreamEvent ev)
        {
            // Runs on the UI thread. The _listening check drops events that arrive after a capture
            // has ended or been cancelled, and clearing the flag keeps only the first event.
            Dispatcher.UIThread.Post(() =>
            {
                if (!_listening) return;
                _listening = false;

                _capturedEvent = ev;
                string label = DescribeEvent(ev);
                EventText.Text = label;
                // The suggested increment is written in invariant culture, so it uses a dot, which
                // ParseStep reads back the same way.
                StepBox.Text = SuggestStep(ev).ToString(CultureInfo.InvariantCulture);

                // On/off events default to Toggle. Ranged events enable increase and decrease but
                // start on Fixed. Any other event allows Fixed only.
                if (ev.SupportsToggle)
                {
                    SetModeButtons(fixedOn: true, rangeOn: false, toggleOn: true);
                    SelectMode(MidiMappingMode.Toggle);
                    SetStatus("Captured: " + label + "\nThis is an on/off switch, so 'Toggle' was selected. You can choose 'Assign fixed value' instead. Then press 'Add to list'.");
                }
                else if (ev.SupportsRange)
                {
                    SetModeButtons(fixedOn: true, rangeOn: true, toggleOn: false);
                    SelectMode(MidiMappingMode.Fixed);
                    SetStatus("Captured: " + label + "\nChoose how the value should change, then press 'Add to list'.");
                }
                else
                {
                    SetModeButtons(fixedOn: true, rangeOn: false, toggleOn: false);
                    SelectMode(MidiMappingMode.Fixed);
                    SetStatus("Captured: " + label + "\nThis event has no adjustable range, so it is sent as a fixed value. Press 'Add to list'.");
                }
            });
        }

        /// <summary>Reports each rejected device event while still listening.</summary>
        private void OnGoStreamEventRejected(CaptureRejection rejection)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // Once an event is captured, listening has stopped or capture has ended,
                // rejections no longer overwrite the status.
                if (!_listening || _capturedEvent != null || !GoStreamEventCapture.IsCapturing) return;
                SetStatus("Listening… " + rejection.Message);
            });
        }

        /// <summary>A short, readable name for the captured event, with the values it carries.</summary>
        internal static string DescribeEvent(ResolvedGoStreamEvent ev)
        {
            // Without context names, the label comes from DeviceCapabilities instead.
            if (ev.ContextNames.Count == 0)
                return DeviceCapabilities.SourceEventLabel(ev);

            // Each context name is paired with the value at the same position and shown as a whole
            // number. Example: the name Input with the value 3.0 gives DisplayName (Input 3).
            string values = string.Join(", ", ev.ContextNames.Select((name, i) => name + " " + FormatValue(ev.Values[i], true)));
            return ev.DisplayName + " (" + values + ")";
        }

        /// <summary>A sensible step for repeated button presses: one full unit for whole numbers, 1% of the range otherwise.</summary>
        private static double SuggestStep(ResolvedGoStreamEvent ev)
        {
            // Integer events and events without a range always step by 1.
            if (ev.IsInteger || !ev.SupportsRange) return 1;
            // Example: Min -1000 and Max 2000 give 3000 / 100 = 30. A span of 0.4 gives 0.004,
            // which rounds to 0 at two decimals and so falls back to 0.1.
            double onePercent = System.Math.Round(System.Math.Abs(ev.Max - ev.Min) / 100.0, 2);
            return onePercent <= 0 ? 0.1 : onePercent;
        }

        /// <summary>
        /// In whole-number mode the value is rounded and printed without decimals, so 2.6 gives 3.
        /// Otherwise up to two decimals with a dot are used, so 2.0 gives 2 and 1.5 gives 1.5.
        /// </summary>
        internal static string FormatValue(double v, bool asInt)
            => asInt ? ((long)System.Math.Round(v)).ToString(CultureInfo.InvariantCulture) : v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Only enables or disables the buttons; which one looks selected is set separately by
        /// HighlightModeButton.
        /// </summary>
        private void SetModeButtons(bool fixedOn, bool rangeOn, bool toggleOn)
        {
            Button_ModeFixed.IsEnabled = fixedOn;
            Button_ModeDecrease.IsEnabled = rangeOn;
            Button_ModeIncrease.IsEnabled = rangeOn;
            Button_ModeToggle.IsEnabled = toggleOn;
        }

        /// <summary>
        /// A null mode clears the highlight from all four buttons.
        /// </summary>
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

        private void SelectMode(MidiMappingMode mode)
        {
            // Without a captured event nothing can be added, so mode clicks are ignored and Add
            // stays disabled.
            if (_capturedEvent == null) return;
            _selectedMode = mode;
            HighlightModeButton(mode);

            // Only increment and decrement use the step size. In the other modes StepBox is
            // disabled but keeps its text.
            bool usesStep = mode is MidiMappingMode.Increment or MidiMappingMode.Decrement;
            StepBox.IsEnabled = usesStep;
            StepLabel.Opacity = usesStep ? 1.0 : 0.4;
            Button_Add.IsEnabled = true;
        }

        // ------------------------------------------------------------
        // Keeping the step number valid while typing
        // ------------------------------------------------------------

        private void OnStepBoxTextChanged(object? sender, TextChangedEventArgs e)
        {
            string text = StepBox.Text;
            // Only text that contains a comma is rewritten, so ordinary typing never resets the
            // caret.
            if (string.IsNullOrEmpty(text) || !text.Contains(',')) return;

            int caret = StepBox.CaretIndex;
            // Each comma is replaced by one dot, so the length is unchanged and the saved caret
            // position is still valid.
            StepBox.Text = text.Replace(',', '.');
            StepBox.CaretIndex = caret;
        }

        /// <summary>Reads the step size the same way in every place that uses it, so the NaN check cannot be forgotten.</summary>
        private double ParseStep()
        {
            // NaN fails every comparison, so Math.Min/Max would leave it unclamped and the value would
            // accumulate to NaN. Reject anything not strictly positive.
            return double.TryParse(StepBox.Text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double step)
                && step > 0 ? step : 1.0;
        }

        // The wheel steps the delay instead of scrolling the dialog: 10 ms, 50 with Shift and 100 with Ctrl.
        private void OnDelayWheel(object? sender, PointerWheelEventArgs e)
        {
            // Amounts are in milliseconds, matching DelayBox.
            int amount = 10;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) amount = 100;
            else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) amount = 50;

            int direction = e.Delta.Y > 0 ? 1 : -1;
            decimal value = DelayBox.Value ?? 0;
            // Example: value 40 with Shift held and the wheel turned down gives 40 - 50 = -10,
            // which is clamped to DelayBox.Minimum.
            DelayBox.Value = System.Math.Clamp(value + direction * amount, DelayBox.Minimum, DelayBox.Maximum);
            e.Handled = true;
        }

        // ------------------------------------------------------------
        // Conditions
        // ------------------------------------------------------------

        private void OnCondKindChanged(object? sender, SelectionChangedEventArgs e)
        {
            // A null kind, meaning no condition is chosen, hides the operator box and the input
            // box.
            var kind = (ComboBox_CondKind.SelectedItem as ButtonConditionKindOption)?.Kind;
            ComboBox_CondOperator.ItemsSource = ButtonConditionUi.Operators(kind);
            // The operator list is replaced whenever the kind changes, so the selection returns to
            // its first entry.
            ComboBox_CondOperator.SelectedIndex = 0;
            ComboBox_CondOperator.IsVisible = kind != null;
            ComboBox_CondInput.IsVisible = ButtonConditionUi.NeedsInput(kind);
        }

        private bool TryCreateStep(out ButtonActionEntry entry)
        {
            // The out value must be assigned before the early return, so a blank entry is set
            // first and is never stored.
            entry = new ButtonActionEntry();

            if (_selectedKey == null)
            {
                SetStatus("Select a button on the left first, or add a new one with 'Add button'.");
                return false;
            }

            // The step takes its trigger, input and phase from the selected group. InputName is
            // kept only when the group has an input value, and the int cast drops any fraction of
            // the decimal delay.
            entry = new ButtonActionEntry
            {
                Trigger = _selectedKey.Trigger,
                InputValue = _selectedKey.InputValue,
                InputName = _selectedKey.InputValue != null ? _selectedInputName : "",
                Phase = _selectedKey.Phase,
                DelayMs = (int)(DelayBox.Value ?? 0),
            };

            var kind = (ComboBox_CondKind.SelectedItem as ButtonConditionKindOption)?.Kind;
            // When no condition is chosen, or an existing step is being edited, no new condition
            // is added; CommitStep copies the edited step's own conditions instead.
            if (kind == null || _editing != null) return true;

            // The operator is passed as whether its second entry is selected. A failed build or a
            // null condition stops the step from being created.
            if (!ButtonConditionUi.TryBuild(kind.Value,
                    ComboBox_CondOperator.SelectedIndex == 1, ComboBox_CondInput.SelectedItem as ButtonInputOption,
                    out var condition) || condition == null)
            {
                SetStatus("The 'Only if' condition needs an input. Connect to the GoStream device so the inputs are known.");
                return false;
            }
            entry.Conditions.Add(condition);
            return true;
        }

        private void OnAddWaitClick(object? sender, RoutedEventArgs e)
        {
            // A wait's length is its DelayMs, so a zero or empty delay is refused before any step
            // is built.
            if ((DelayBox.Value ?? 0) <= 0)
            {
                SetStatus("Set the length of the wait in 'Delay (ms)' first.");
                return;
            }
            if (!TryCreateStep(out var entry)) return;

            entry.StepKind = ButtonActionStepKind.Wait;
            entry.DisplayName = "Wait";
            // Waits go straight to the store and never through CommitStep, so they never replace
            // an edited step.
            ButtonActionStore.Add(entry);
            SetStatus($"Added: wait {entry.DelayMs} ms" + (entry.Conditions.Count > 0 ? " (only if " + entry.ConditionLabel + ")." : "."));
        }

        private void OnFunctionDoubleTapped(object? sender, TappedEventArgs e)
        {
            if ((sender as Control)?.DataContext is not ButtonActionEntry entry) return;
            // The tap is marked handled so it does not travel further up the tree.
            e.Handled = true;
            EditStep(entry);
        }

        private void OnEditStepClick(object? sender, RoutedEventArgs e)
        {
            var selected = StepGrid.SelectedItems?.OfType<ButtonActionEntry>().ToList() ?? [];
            // Editing needs exactly one selected step; zero or several only set a status message.
            if (selected.Count != 1)
            {
                SetStatus("Select one step to edit.");
                return;
            }
            EditStep(selected[0]);
        }

        /// <summary>Leaves edit mode and restores the window to matching a brand new step.</summary>
        private void EndEdit()
        {
            // Clearing _editing makes the next CommitStep add a step instead of replacing one.
            _editing = null;
            Button_Add.Content = "Add to list";
            Button_AddWait.IsEnabled = true;
            ComboBox_CondKind.IsEnabled = ComboBox_CondOperator.IsEnabled = ComboBox_CondInput.IsEnabled = true;
        }

        /// <summary>Adds a new step, or replaces the step being edited while keeping its button, phase, switch and conditions.</summary>
        private bool CommitStep(ButtonActionEntry entry)
        {
            // With no step under edit, the entry is simply added, and true tells the caller to
            // report the result and reset.
            var entry2 = _editing;
            if (entry2 == null)
            {
                ButtonActionStore.Add(entry);
                return true;
            }

            // Edit mode ends before the replace, so even a failed replace leaves the window adding
            // new steps.
            EndEdit();
            entry.Trigger  = entry2.Trigger;
            entry.InputValue = entry2.InputValue;
            entry.InputName  = entry2.InputName;
            entry.Phase      = entry2.Phase;
            entry.Enabled    = entry2.Enabled;
            // The conditions are cloned so the old entry and the new one do not share condition
            // objects.
            entry.Conditions = [.. entry2.Conditions.Select(c => c.Clone())];
            entry.MatchAll   = entry2.MatchAll;

            // Replace returns false when the old entry is no longer in the store, for example
            // after it was deleted.
            if (!ButtonActionStore.Replace(entry2, entry))
            {
                SetStatus("The edited step is no longer in the list.");
                ResetCapture();
                return false;
            }

            // The refresh is posted at Background priority and reselects the new entry.
            Dispatcher.UIThread.Post(() => RefreshSteps([entry]), DispatcherPriority.Background);
            SetStatus("Step updated: " + entry.FunctionLabel + (entry.IsScript ? "." : " (" + entry.ModeLabel + ")."));
            ResetCapture();
            // False is returned after a replace as well, because this method has already set its
            // own status and reset the capture, so the caller stops.
            return false;
        }

        /// <summary>Opens the script of a step in its own window and saves the result into the step.</summary>
        private async Task EditScriptAsync(ButtonActionEntry entry)
        {
            // The title uses SelectedGroupLabel, and consoleMode false opens it as an editor that hands the text back.
            var window = new ScriptEditorWindow(entry.Script, "Script — " + SelectedGroupLabel, consoleMode: false, _vm)
            { Topmost = Topmost };
            string? saved = await window.ShowDialog<string?>(this);
            if (saved == null || saved == entry.Script) return; // Cancel, or nothing changed

            // Only a non-null result that differs from the current script is written to the step
            // and saved.
            entry.Script = saved;
            entry.NotifyScriptChanged();
            ButtonActionStore.SaveLast();
            RefreshGroups(); // the action name in the grid may depend on the script
            SetStatus("Script updated: " + entry.FunctionLabel);
        }

        private void OnAddClick(object? sender, RoutedEventArgs e)
        {
            // A pending script takes precedence over any captured event.
            if (_capturedScript != null)
            {
                if (!TryCreateStep(out var entry)) return;

                entry.StepKind = ButtonActionStepKind.Script;
                entry.DisplayName = "Script";
                entry.Script = _capturedScript;
                // For an edited step, CommitStep has already reported and reset, so nothing more
                // happens here.
                if (!CommitStep(entry)) return;
                SetStatus("Added: " + entry.FunctionLabel + (entry.Conditions.Count > 0 ? ", only if " + entry.ConditionLabel + ".\n" : ".\n") + "Double-click it in the list to edit the script.");
                ResetCapture();
                return;
            }

            // A captured event without a chosen mode cannot become a step.
            if (_capturedEvent == null || _selectedMode == null) return;
            if (!TryCreateStep(out var resolved)) return;

            resolved.InterfaceId = _capturedEvent.InterfaceId;
            resolved.DisplayName = _capturedEvent.DisplayName;
            resolved.Mode = _selectedMode.Value;
            // The [..] spreads copy the values into new collections, so the step does not share
            // the captured event's lists.
            resolved.Values = [.. _capturedEvent.Values];
            resolved.RawValues = [.. _capturedEvent.RawValues];
            resolved.TargetIndex = _capturedEvent.TargetIndex;
            resolved.TargetName = _capturedEvent.TargetName;
            resolved.Min = _capturedEvent.Min;
            resolved.Max = _capturedEvent.Max;
            resolved.IsInteger = _capturedEvent.IsInteger;
            // The step size is stored for every mode, and ParseStep yields 1.0 for empty or
            // invalid text.
            resolved.Step = ParseStep();

            if (!CommitStep(resolved)) return;
            SetStatus($"Added: {resolved.FunctionLabel} ({resolved.ModeLabel})" + (resolved.Conditions.Count > 0 ? ", only if " + resolved.ConditionLabel + ".\n" : ".\n") + "Press 'Listen for GoStream event' to add the next step.");
            ResetCapture();
        }

        private void ResetCapture()
        {
            // StopCapture is called only while listening, so a reset after a capture has finished
            // makes no extra call.
            if (_listening) GoStreamEventCapture.StopCapture();
            _listening = false;
            _capturedEvent = null;
            _selectedMode = null;
            _directCommand = null;
            _capturedScript = null;
            Step2Border.IsEnabled = true; // Step 2 is always available
            SetModeButtons(fixedOn: false, rangeOn: false, toggleOn: false);
            HighlightModeButton(null);
            StepBox.IsEnabled = false;
            StepLabel.Opacity = 0.4;
            Button_Add.IsEnabled = false;
            EventText.Text = "No function captured.";
            // Clearing the combo raises its selection event, which returns early on the null item;
            // _directCommand was already cleared above.
            ComboBox_DirectCommand.SelectedItem = null;
            DirectIndexLabel.IsVisible = false;
            DirectIndexBox.IsVisible = false;
        }

        private void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            // Edit mode ends first, so a following Add creates a new step.
            EndEdit();
            ResetCapture();
            SetStatus("Cancelled. Press 'Listen for GoStream event' to begin.");
        }

        // ------------------------------------------------------------
        // Presets
        // ------------------------------------------------------------

        private async void OnSavePresetClick(object? sender, RoutedEventArgs e)
        {
            // Without a top-level, such as for a window that has not been shown yet, there is no
            // storage provider to ask.
            TopLevel? topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is null) return;

            IStorageFile? file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save Button Actions preset",
                DefaultExtension = ".vubuttonactions".TrimStart('.'),
                FileTypeChoices = [PresetFileType],
                SuggestedFileName = "ButtonActions",
            });
            // TryGetLocalPath gives null when the picker was cancelled or the file has no local
            // path; in either case nothing is saved.
            string? path = file?.TryGetLocalPath();
            if (path == null) return;

            // SavePreset returns null on success, or an error message that is shown in the status.
            string? error = ButtonActionStore.SavePreset(path);
            SetStatus(error == null ? "Preset saved: " + System.IO.Path.GetFileName(path) : "The preset could not be saved: " + error);
        }
    }
}
