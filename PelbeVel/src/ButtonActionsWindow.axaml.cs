/*
 * Edits the automatic steps attached to buttons, which ButtonActionStore keeps in groups keyed by
 * trigger, input value and phase. The left list shows those groups plus at most one unsaved
 * pending group, and the right grid shows the steps of the group in _selectedKey. RefreshGroups
 * rebuilds the list from the store, restores the selection and then calls RefreshSteps. The
 * constructor subscribes to the store, clipboard and capture events, and closing the window
 * unsubscribes them and saves the store. Copy and paste go through ButtonActionClipboard, and
 * pasted steps are inserted after the lowest selected step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace PelbeVel;

/// <summary>
/// Assigns automatic actions to buttons: a list of buttons on the left and
/// the selected button's steps on the right.
/// </summary>
public partial class ButtonActionsWindow : Window
{
    /// <summary>
    /// May be null when the parameterless constructor is used; it is passed as is to
    /// ButtonInputOption.Build.
    /// </summary>
    private readonly MainViewModel? _vm;
    /// <summary>
    /// Bound to StepGrid. Copy and paste also use its order, through IndexOf, to sort the selected
    /// steps.
    /// </summary>
    private readonly ObservableCollection<ButtonActionEntry> _steps = new();
    private ResolvedGoStreamEvent? _capturedEvent;
    private MidiMappingMode? _selectedMode;
    private GoStreamDirectCommand _directCommand;
    private bool _suppressIndexChange;
    /// <summary>
    /// When set at close, the window stops the capture that is running.
    /// </summary>
    private bool _listening;
    private string? _capturedScript;
    /// <summary>
    /// Key of the selected group, or null. RefreshGroups clears it when the key is no longer in the
    /// rebuilt list.
    /// </summary>
    private ButtonActionGroupKey? _selectedKey;
    /// <summary>
    /// Input name of the selected group, passed to AddSteps on paste; it is empty when no group is
    /// selected.
    /// </summary>
    private string _selectedInputName = "";
    // A button just added by the user; shown in the list until it has a step.
    private PendingGroup? _pending;
    // True while the button list is being rebuilt, so rebuilding cannot be
    // mistaken for the user clicking on another button.
    private bool _rebuildingGroups;
    // Step currently being edited, or none when adding new steps.
    private ButtonActionEntry? _editing;
    

    /// <summary>
    /// Runs the main constructor with no view model, so input options are built without one.
    /// </summary>
    public ButtonActionsWindow() : this(null) { }

    public ButtonActionsWindow(MainViewModel? vm)
    {
        _vm = vm;
        InitializeComponent();

        StepGrid.ItemsSource = _steps;

        ComboBox_Trigger.ItemsSource = Enum.GetValues<ButtonActionTrigger>()
            .Select(t => new TriggerOption { Trigger = t }).ToList();
        ComboBox_Trigger.SelectedIndex = 0;

        ComboBox_DirectCommand.ItemsSource = GoStreamDirectCommands.AvailableForLoadedProtocol();

        ComboBox_CondKind.ItemsSource = ButtonConditionUi.KindOptions(true, false);
        ComboBox_CondInput.ItemsSource = ButtonInputOption.Build(_vm, false);
        ComboBox_CondInput.SelectedIndex = 0;
        ComboBox_CondKind.SelectedIndex = 0;

        // These are static events, so they keep a reference to this window until OnWindowClosed
        // removes the handlers.
        GoStreamEventCapture.EventCaptured += OnGoStreamEventCaptured;
        GoStreamEventCapture.EventRejected += OnGoStreamEventRejected;
        ButtonActionStore.Changed += OnStoreChanged;
        ButtonActionClipboard.Changed += UpdateClipboardText;
        // Wherever focus is — a list row, a combo box, a button — copying and
        // pasting work from the keyboard.
        AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);

        // Dragging a preset file onto the window loads it.
        AddHandler(DragDrop.DragOverEvent, OnPresetDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Direct and Bubble routing also deliver drag and drop events that start on child
        // controls.
        AddHandler(DragDrop.DropEvent, OnPresetDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Delay and value also accept the mouse wheel.
        UpdateClipboardText();
        // Tunnel routing lets the wheel handlers run on the way down to the box, before its inner
        // parts see the event.
        DelayBox.AddHandler(PointerWheelChangedEvent, OnDelayWheel, RoutingStrategies.Tunnel);
        DirectIndexBox.AddHandler(PointerWheelChangedEvent, OnDirectIndexWheel, RoutingStrategies.Tunnel);

        Closed += OnWindowClosed;

        // Starts on the first saved group, or none when the store is empty; RefreshGroups then
        // confirms the selection.
        _selectedKey = ButtonActionStore.Groups().FirstOrDefault();
        RefreshGroups();

        // Without protocol interfaces there is nothing to wait for from a device, so that button
        // is disabled.
        if (GoStreamProtocol.Interfaces.Count == 0)
        {
            SetStatus("Protocol description is not loaded. Connect to a GoStream device first.");
            Button_WaitGoStream.IsEnabled = false;
        }
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        GoStreamEventCapture.EventCaptured -= OnGoStreamEventCaptured;
        GoStreamEventCapture.EventRejected -= OnGoStreamEventRejected;
        ButtonActionStore.Changed -= OnStoreChanged;
        ButtonActionClipboard.Changed -= UpdateClipboardText;

        // Capture is stopped only if this window is listening.
        if (_listening)
        {
            GoStreamEventCapture.StopCapture();
        }

        // The store is saved on every close, however the window was closed.
        ButtonActionStore.SaveLast();
    }

    private void SetStatus(string text)
    {
        // Capture events may arrive off the UI thread, so the text is set directly only on the UI
        // thread and is posted otherwise.
        if (Dispatcher.UIThread.CheckAccess())
        {
            StatusText.Text = text;
        }
        else
        {
            Dispatcher.UIThread.Post(() => StatusText.Text = text);
        }
    }

    /// <summary>Shows the saved groups, plus the pending new one, and keeps
    /// the selected button selected if it is still in the list.</summary>
    private void RefreshGroups()
    {
        // A pending button stops being pending once it has a step.
        var keys = ButtonActionStore.Groups();
        // Saving a step makes the store list the pending key, and from then on the stored group
        // takes its place.
        if (_pending != null && keys.Contains(_pending.Key))
        {
            _pending = null;
        }

        var items = keys.Select(k =>
        {
            var steps = ButtonActionStore.StepsOf(k);
            // The row's name comes from the first step's InputName and is empty for a group
            // without steps.
            var name = steps.FirstOrDefault()?.InputName ?? "";
            // For example, steps labelled A and B give the summary "A → B".
            var summary = string.Join(" → ", steps.Select(s => s.ShortLabel));
            return MakeGroupItem(k, name, summary);
        }).ToList();

        if (_pending != null)
        {
            items.Add(MakeGroupItem(_pending.Key, _pending.InputName, "No steps yet"));
        }

        // Sorts by trigger, then groups with no input value come before those with one (false
        // sorts first), then by value, then by phase. For example, Pgm with no value comes before
        // Pgm 1, which comes before Pgm 2.
        items = items.OrderBy(i => i.Key.Trigger)
            .ThenBy(i => i.Key.InputValue.HasValue)
            .ThenBy(i => i.Key.InputValue)
            .ThenBy(i => i.Key.Phase)
            .ToList();

        // Rebuilding the list changes its selection by itself; adopt the
        // selection silently, instead of going through the click handler.
        _rebuildingGroups = true;
        try
        {
            GroupList.ItemsSource = items;
            // Matches by key equality. If the selected key is gone, both the selection and
            // _selectedKey become null.
            var selected = items.FirstOrDefault(i => i.Key == _selectedKey);
            GroupList.SelectedItem = selected;
            _selectedKey = selected?.Key;
            _selectedInputName = selected?.InputName ?? "";
        }
        finally
        {
            _rebuildingGroups = false;
        }

        RefreshSteps();
    }

    /// <summary>
    /// The label is the TriggerLabel of a temporary step, so the row uses the same wording as the
    /// steps. The row calls OnGroupPhaseRequested when its phase is changed.
    /// </summary>
    private ButtonActionsWindow.GroupItem MakeGroupItem(ButtonActionGroupKey key, string inputName, string summary) =>
        new()
        {
            Key = key,
            InputName = inputName,
            Label = new ButtonActionEntry
            {
                Trigger = key.Trigger, InputValue = key.InputValue, InputName = inputName,
            }.TriggerLabel,
            Summary = summary,
            PhaseRequested = OnGroupPhaseRequested,
        };

    private void OnGroupSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Selection changes caused by RefreshGroups replacing the items are ignored here.
        if (_rebuildingGroups)
        {
            return;
        }

        var item = GroupList.SelectedItem as GroupItem;
        var key = item?.Key;
        // Moving to another group while a step is being edited ends the edit and resets capture
        // first. Reselecting the same group keeps the edit open.
        if (_editing != null && key != _selectedKey)
        {
            EndEdit();
            ResetCapture();
        }

        _selectedKey = key;
        _selectedInputName = item?.InputName ?? "";
        RefreshSteps();
    }

    /// <summary>The group keeps its button and steps and only changes whether
    /// they run before or after the button's own function.</summary>
    private void OnGroupPhaseRequested(GroupItem item, ButtonActionPhase phase)
    {
        // Posted so the list is rebuilt only after the row that raised the request has finished
        // handling its own event.
        Dispatcher.UIThread.Post(() =>
        {
            // The new key keeps the trigger and input value; only the phase differs.
            var changed = item.Key with { Phase = phase };
            if (_pending != null && _pending.Key == item.Key)
            {
                // Not saved yet; the placeholder row just takes the new key.
                _pending = _pending with { Key = changed };
            }
            else
            {
                ButtonActionStore.SetGroupPhase(item.Key, phase);
            }

            // The selection follows the group to its new key.
            _selectedKey = changed;
            RefreshGroups();

            SetStatus(phase == ButtonActionPhase.Pre
                ? $"{item.Label}: the steps now run BEFORE the button's own function (only for presses in this app or on a connected controller)."
                : $"{item.Label}: the steps now run AFTER the button's own function.");
        });
    }

    /// <summary>
    /// Falls back to Pgm when nothing is selected.
    /// </summary>
    private ButtonActionTrigger SelectedNewTrigger =>
        (ComboBox_Trigger.SelectedItem as TriggerOption)?.Trigger ?? ButtonActionTrigger.Pgm;

    /// <summary>Shows the input choice only for triggers that take one and
    /// offers POST only where the trigger supports it.</summary>
    private void OnTriggerChanged(object? sender, SelectionChangedEventArgs e)
    {
        var trigger = SelectedNewTrigger;
        var hasInput = ButtonActionStore.HasInput(trigger);
        ComboBox_Input.IsVisible = hasInput;
        if (hasInput)
        {
            var options = ButtonInputOption.Build(_vm, true);
            // Keeps the input value chosen before if the rebuilt options still contain it, and
            // otherwise picks the first option.
            var previous = (ComboBox_Input.SelectedItem as ButtonInputOption)?.Value;
            ComboBox_Input.ItemsSource = options;
            ComboBox_Input.SelectedItem = options.FirstOrDefault(o => o.Value == previous) ?? options[0];
        }

        var phases = ButtonActionStore.SupportsPost(trigger) ? new[] { "PRE", "POST" } : new[] { "PRE" };
        var current = ComboBox_Phase.SelectedItem as string;
        ComboBox_Phase.ItemsSource = phases;
        // Keeps the current phase if it is still offered, and otherwise takes the last entry. For
        // example, a trigger that supports POST gets POST, while moving to a trigger without POST
        // turns a POST selection into PRE.
        ComboBox_Phase.SelectedItem = phases.Contains(current) ? current : phases[^1];
    }

    /// <summary>Button created and selected; its steps are then added with
    /// steps 1–3 (capture + Add to list) and with "Add wait".</summary>
    private void OnAddGroupClick(object? sender, RoutedEventArgs e)
    {
        var trigger = SelectedNewTrigger;
        // POST only where the trigger supports it; the choice ends up in the
        // group key and is shown on the row.
        var phase = ComboBox_Phase.SelectedItem is "POST" && ButtonActionStore.SupportsPost(trigger)
            ? ButtonActionPhase.Post
            : ButtonActionPhase.Pre;
        // Triggers without an input get a null value, so the key has no InputValue and the name is
        // empty.
        var option = ButtonActionStore.HasInput(trigger) ? ComboBox_Input.SelectedItem as ButtonInputOption : null;
        var key = new ButtonActionGroupKey(trigger, option?.Value, phase);
        var inputName = option?.Value == null ? "" : option.Text;
        // An existing key is only selected, and its steps stay as they are. A new key replaces any
        // earlier pending group.
        if (!ButtonActionStore.Groups().Contains(key))
        {
            _pending = new PendingGroup(key, inputName);
        }

        _selectedKey = key;
        RefreshGroups();
        // The selected row carries the button's label.
        SetStatus($"{(GroupList.SelectedItem as GroupItem)?.Label} · {key.PhaseLabel} selected. Add its steps with steps 1–3 above: capture a function, then press 'Add to list' — or add a wait.");
    }

    /// <summary>Removes the selected group with all its steps (any trigger type).</summary>
    private async void OnDeleteGroupClick(object? sender, RoutedEventArgs e)
    {
        if (GroupList.SelectedItem is not GroupItem item)
        {
            SetStatus("No button is selected.");
            return;
        }

        // The pending button was never saved; removing it needs no confirmation.
        if (_pending != null && _pending.Key == item.Key)
        {
            _pending = null;
            _selectedKey = null;
            RefreshGroups();
            SetStatus("Button removed.");
            return;
        }

        // The count is shown in the confirmation text.
        var stepCount = ButtonActionStore.StepsOf(item.Key).Count;
        var confirmed = await ConfirmWindow.ShowAsync(this, "Delete button",
            $"Delete {item.Label} · {item.Key.PhaseLabel} with its {stepCount} step(s)?\n\nThis cannot be undone.", "Delete");
        if (!confirmed)
        {
            SetStatus("Deletion cancelled.");
            return;
        }

        // Cleared before the group is removed, so any refresh that follows has no selection to
        // restore.
        _selectedKey = null;
        ButtonActionStore.RemoveGroup(item.Key);
        SetStatus($"{item.Label} · {item.Key.PhaseLabel} removed.");
    }

    /// <summary>Ctrl+C / Ctrl+V (or Cmd) anywhere in this window, wherever focus is.</summary>
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Ctrl or Meta together with C or V is handled here; every other key passes through.
        if (!(e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
            || e.Key is not (Key.C or Key.V))
        {
            return;
        }

        // With a text box focused, Ctrl+C / Ctrl+V keep their usual job.
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox)
        {
            return;
        }

        if (e.Key == Key.C)
        {
            // With focus inside the step grid, copying takes the selected steps; anywhere else it
            // takes the whole group.
            if (StepGrid.IsKeyboardFocusWithin)
            {
                CopySelectedSteps();
            }
            else
            {
                CopyGroup();
            }
        }
        else
        {
            Paste();
        }

        // Marked handled so the focused control does not also act on the keys.
        e.Handled = true;
    }

    private void OnCopyGroupClick(object? sender, RoutedEventArgs e) => CopyGroup();

    private void OnCopyStepsClick(object? sender, RoutedEventArgs e) => CopySelectedSteps();

    private void OnPasteClick(object? sender, RoutedEventArgs e) => Paste();

    /// <summary>The selected button and its phase, as shown on its row in
    /// the list.</summary>
    private string SelectedGroupLabel =>
        GroupList.SelectedItem is GroupItem g ? $"{g.Label} · {g.Key.PhaseLabel}" : "";

    /// <summary>All steps of the selected button, in its order.</summary>
    private void CopyGroup()
    {
        if (_selectedKey == null)
        {
            SetStatus("Select a button on the left to copy its steps.");
            return;
        }

        // The steps are read from the store rather than from the grid, so the copy holds the
        // group's full stored order.
        var steps = ButtonActionStore.StepsOf(_selectedKey);
        if (steps.Count == 0)
        {
            SetStatus("This button has no steps to copy.");
            return;
        }

        ButtonActionClipboard.Copy(steps, SelectedGroupLabel);
        SetStatus($"Copied {steps.Count} step(s) of {SelectedGroupLabel}. " +
                  "Select another button and press 'Paste steps' or Ctrl+V.");
    }

    /// <summary>Only the steps selected in the list on the right, in list order.</summary>
    private void CopySelectedSteps()
    {
        // Sorted by position in _steps, so the copies keep the list's order whatever order the
        // steps were selected in; no selection gives an empty list.
        var steps = StepGrid.SelectedItems?.OfType<ButtonActionEntry>()
            .OrderBy(s => _steps.IndexOf(s)).ToList() ?? new List<ButtonActionEntry>();
        if (steps.Count == 0)
        {
            SetStatus("Select the steps to copy in the list on the right.");
            return;
        }

        ButtonActionClipboard.Copy(steps, SelectedGroupLabel);
        SetStatus($"Copied {steps.Count} step(s) of {SelectedGroupLabel}. " +
                  "Select a button (and a step to paste after) and press 'Paste' or Ctrl+V.");
    }

    /// <summary>Copies go to the selected button, after the last selected
    /// step if one is selected.</summary>
    private void Paste()
    {
        if (ButtonActionClipboard.Count == 0)
        {
            SetStatus("Nothing is copied yet. Copy a button's steps first.");
            return;
        }

        if (_selectedKey == null)
        {
            SetStatus("Select the button to paste to on the left, or add a new one with 'Add button'.");
            return;
        }

        // The selected step lowest in the list, or null when no step is selected.
        var after = StepGrid.SelectedItems?.OfType<ButtonActionEntry>()
            .OrderBy(s => _steps.IndexOf(s)).LastOrDefault();
        var targetLabel = SelectedGroupLabel;
        var from = ButtonActionClipboard.SourceLabel;
        // AddSteps returns the steps it added; they are used for the later refresh and for the
        // count in the status.
        var added = ButtonActionStore.AddSteps(_selectedKey, _selectedInputName,
            ButtonActionClipboard.Snapshot(), after);
        // On a fresh button the group may appear in the list a moment later;
        // refresh from the post so the pasted steps are shown.
        Dispatcher.UIThread.Post(() => RefreshSteps(added), DispatcherPriority.Background);
        // AUTO takes PRE steps only; say so when the copies came from a POST button.
        var note = _selectedKey.Trigger == ButtonActionTrigger.Auto && from.EndsWith("POST", StringComparison.Ordinal)
            ? " AUTO accepts PRE steps only, so they were added as PRE."
            : "";
        SetStatus($"Pasted {added.Count} step(s) from {from} to {targetLabel}.{note}");
    }
}
