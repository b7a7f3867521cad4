/*
 * Shows the trigger rules held by TriggerStore in a list and lets the user edit the selected rule
 * in a details panel. The constructor binds the list straight to TriggerStore.Triggers and
 * subscribes to static capture and engine events, which the Closed handler unsubscribes before
 * saving the store. Picking a row sets _selected and calls LoadDetails, which fills every detail
 * control while _loading is true so their change handlers skip writing back. Up/Down, dragging and
 * the A–Z toggle all go through Reorder, whose _reordering flag stops the selection change they
 * cause from reloading the details.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PelbeVel.Controls;

namespace PelbeVel;

// Triggers: a list of trigger rules on the left, the chosen rule's settings and steps on
// the right.
public partial class TriggersWindow : Window
{
    /// <summary>
    /// Null when the window comes from the parameterless constructor; ButtonInputOption.Build gets
    /// it as it is.
    /// </summary>
    private readonly MainViewModel? _vm;
    /// <summary>
    /// Follows TriggerList.SelectedItem, except while a reorder runs; Duplicate, Delete, Run now
    /// and Up/Down all act on it.
    /// </summary>
    private TriggerDef? _selected;
    /// <summary>
    /// True while code writes control values, so handlers that check it do not write them back to
    /// the store.
    /// </summary>
    private bool _loading;

    // Listening: what the Listen button waits for, and what it caught.
    private ListenFor _listenFor = ListenFor.None;
    /// <summary>
    /// Listen results; LoadDetails calls ResetCapture only when a step was being edited.
    /// </summary>
    private ResolvedGoStreamEvent? _capturedEvent;
    private MidiMappingMode? _selectedMode;
    private GoStreamDirectCommand? _directCommand;
    private string? _capturedScript;
    private bool _suppressIndexChange;
    /// <summary>
    /// The rows StepGrid shows; RefreshSteps refills it for the selected trigger.
    /// </summary>
    private readonly ObservableCollection<ButtonActionEntry> _steps = [];
    /// <summary>
    /// True only inside Reorder, and while true OnTriggerSelectionChanged returns at once.
    /// </summary>
    private bool _reordering;

    /// <summary>
    /// How far a pointer may move before a press on the trigger list becomes a drag rather
    /// than a click.
    /// </summary>
    private const double TriggerDragThreshold = 5;

    /// <summary>
    /// Set by a left press on a row in manual order, null otherwise; while null, pointer moves do
    /// nothing.
    /// </summary>
    private TriggerDef? _dragTrigger;
    private Point _dragStart;
    /// <summary>
    /// Becomes true only once the pointer has moved past TriggerDragThreshold from _dragStart.
    /// </summary>
    private bool _draggingTrigger;
    /// <summary>
    /// The step being edited; when it is non-null, LoadDetails ends the edit before showing another
    /// trigger.
    /// </summary>
    private ButtonActionEntry? _editing;

    public TriggersWindow() : this(null) { }

    public TriggersWindow(MainViewModel? vm)
    {
        _vm = vm;
        InitializeComponent();

        // Bind to the store's live list so Add / Remove show up at once.
        TriggerList.ItemsSource = TriggerStore.Triggers;

        StepGrid.ItemsSource = _steps;
        KindBox.ItemsSource = KindTexts;
        MatchBox.ItemsSource = MatchTexts;
        TimeModeBox.ItemsSource = TimeModeTexts;
        EveryUnitBox.ItemsSource = EveryUnitTexts;
        AppEventBox.ItemsSource = AppEventTexts;
        // Filled once here, so it lists only the commands of the protocol loaded when the window
        // opened.
        ComboBox_DirectCommand.ItemsSource = GoStreamDirectCommands.AvailableForLoadedProtocol();

        // The same condition row the button-actions popup uses.
        ComboBox_CondKind.ItemsSource = ButtonConditionUi.KindOptions(true, false);
        ComboBox_CondInput.ItemsSource = ButtonInputOption.Build(_vm, false);
        // Indexes are set after ItemsSource, so each box starts on its first option.
        ComboBox_CondInput.SelectedIndex = 0;
        ComboBox_CondKind.SelectedIndex = 0;

        // Set before the PropertyChanged handler below is attached, so this initial value does not
        // write back or show a status.
        Toggle_Master.IsChecked = TriggerStore.MasterEnabled;

        // Programmatic so OnSortAzChanged ignores it: there is nothing to tell yet.
        _loading = true;
        Toggle_SortAz.IsChecked = TriggerStore.SortAlphabetically;
        _loading = false;
        UpdateOrderButtons();

        // Dragging a trigger onto another one moves it there, like the macro list.
        TriggerList.AddHandler(PointerPressedEvent, OnTriggerListPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        TriggerList.AddHandler(PointerMovedEvent, OnTriggerListMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        TriggerList.AddHandler(PointerReleasedEvent, OnTriggerListReleased, RoutingStrategies.Tunnel, handledEventsToo: true);

        Toggle_Master.PropertyChanged += (_, e) =>
        {
            // PropertyChanged fires for every property of the toggle, so only an IsChecked change
            // carrying a bool goes on.
            if (e.Property != CustomToggle.IsCheckedProperty
                || e.NewValue is not bool on)
                return;
            if (_loading) return;

            TriggerStore.MasterEnabled = on;
            // Off also stops the running triggers, so the panel says so.
            SetStatus(on
                ? "Triggers are on."
                : "Triggers are off — no trigger starts, and the running ones stopped.");
        };

        // These events are static, so they hold this window until the Closed handler removes them.
        GoStreamEventCapture.EventCaptured += OnGoStreamEventCaptured;
        GoStreamEventCapture.EventRejected += OnGoStreamEventRejected;
        TriggerEngine.Fired += OnTriggerFired;
        AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);

        // Presets can be dropped onto the window.
        AddHandler(DragDrop.DragOverEvent, OnPresetDragOver, handledEventsToo: false);
        AddHandler(DragDrop.DropEvent, OnPresetDrop, handledEventsToo: false);

        Closed += (_, _) =>
        {
            GoStreamEventCapture.EventCaptured -= OnGoStreamEventCaptured;
            GoStreamEventCapture.EventRejected -= OnGoStreamEventRejected;
            TriggerEngine.Fired -= OnTriggerFired;
            // Capture is stopped only when a Listen was still waiting.
            if (_listenFor != ListenFor.None)
                GoStreamEventCapture.StopCapture();
            TriggerStore.Save();
        };

        // With an empty store FirstOrDefault gives null, and LoadDetails then shows the
        // no-selection state.
        TriggerList.SelectedItem = TriggerStore.Triggers.FirstOrDefault();
        LoadDetails();
    }

    private void SetStatus(string text)
    {
        // Engine and capture events can arrive off the UI thread; then the text is posted to the
        // UI thread instead of set directly.
        if (Dispatcher.UIThread.CheckAccess()) StatusText.Text = text;
        else Dispatcher.UIThread.Post(() => StatusText.Text = text);
    }

    private void OnTriggerFired(TriggerDef trigger, string reason)
        => SetStatus("Started: " + trigger.Name + " — " + reason);

    private void OnTriggerSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Moving the selection to the trigger a reorder keeps selected must not count
        // as the user opening another row: that would throw away a trigger's unsaved
        // step in progress for nothing.
        if (_reordering) return;

        // Null when nothing is selected, which LoadDetails turns into a disabled, dimmed panel.
        _selected = TriggerList.SelectedItem as TriggerDef;
        LoadDetails();
    }

    /// <summary>
    /// Runs <paramref name="action"/> (a reorder of the triggers) without the selection
    /// leaving the trigger the user was working with.
    /// </summary>
    private void Reorder(Action action)
    {
        // Captured before the action, because a re-sort or move can shift the list's selection off
        // it.
        var keep = _selected;
        _reordering = true;
        try
        {
            action();
            // Compared by reference, so a different trigger with equal values does not count as
            // kept.
            if (keep != null && !ReferenceEquals(TriggerList.SelectedItem, keep))
                TriggerList.SelectedItem = keep;
        }
        finally
        {
            // In finally, so a failing action cannot leave _reordering stuck true and every later
            // selection change ignored.
            _reordering = false;
        }
    }

    /// <summary>
    /// Moves the selected trigger by one place. Only admits it in manual order: under
    /// A–Z there is no order of their own to change, and moving one would say nothing.
    /// </summary>
    private void MoveSelectedTrigger(int delta)
    {
        if (TriggerStore.SortAlphabetically)
        {
            SetStatus("Auto A–Z is on: the triggers are sorted by name. Switch it off to change the order by hand.");
            return;
        }

        var trigger = _selected;
        if (trigger == null) { SetStatus("No trigger is selected."); return; }

        // The target is the current index plus delta: a trigger at index 2 moved Up asks Move for
        // index 1.
        var to = TriggerStore.Triggers.IndexOf(trigger) + delta;
        Reorder(() => TriggerStore.Move(trigger, to));
    }

    private void OnTriggerUpClick(object? sender, RoutedEventArgs e) => MoveSelectedTrigger(-1);
    private void OnTriggerDownClick(object? sender, RoutedEventArgs e) => MoveSelectedTrigger(1);

    /// <summary>
    /// Switching auto off needs nothing further: the order is already the one the
    /// triggers keep from now on, so moving a trigger changes that order without
    /// re-sorting it away.
    /// </summary>
    private void OnSortAzChanged(object? sender, RoutedEventArgs e)
    {
        if (_loading) return;

        var on = Toggle_SortAz.IsChecked == true;
        // Switching A–Z on can re-sort the live list, so it runs inside Reorder to keep the
        // selection.
        Reorder(() => TriggerStore.SortAlphabetically = on);
        UpdateOrderButtons();

        SetStatus(on
            ? "Auto A–Z: the triggers are sorted by name, also after adding or renaming one."
            : "Auto A–Z is off: change the order with Up / Down or by dragging a trigger.");
    }

    private void UpdateOrderButtons()
    {
        var manual = !TriggerStore.SortAlphabetically;
        Button_TriggerUp.IsEnabled = manual;
        Button_TriggerDown.IsEnabled = manual;

        // Lit while the list is being sorted by name.
        Toggle_SortAz.Classes.Set("GombAktiv", !manual);
    }

    /// <summary>
    /// The trigger on the row the pointer is over, or <c>null</c> over a gap between the rows.
    /// </summary>
    private TriggerDef? TriggerAt(Point pointInList)
    {
        // Collects the visuals under the point and takes the first whose DataContext is a
        // TriggerDef; a gap between rows has none.
        return TriggerList.GetVisualsAt(pointInList)
            .OfType<StyledElement>()
            .Select(v => v.DataContext)
            .OfType<TriggerDef>()
            .FirstOrDefault();
    }

    /// <summary>
    /// Where a drag may begin: on a trigger row, and nowhere else - the enabled checkbox and
    /// a press under A–Z stay clicks.
    /// </summary>
    private void OnTriggerListPressed(object? sender, PointerPressedEventArgs e)
    {
        // Cleared on every press, so state from an earlier press cannot carry over into this one.
        _dragTrigger = null;
        _draggingTrigger = false;

        // Under A–Z, or with a button other than left, the press stays a plain click.
        if (TriggerStore.SortAlphabetically
            || !e.GetCurrentPoint(TriggerList).Properties.IsLeftButtonPressed)
            return;

        // The checkbox keeps the press too - ticking it must not start a drag.
        if ((e.Source as Visual)?.FindAncestorOfType<CheckBox>(includeSelf: true) != null)
            return;

        var point = e.GetPosition(TriggerList);
        // Null over a gap, and then the following moves are ignored.
        _dragTrigger = TriggerAt(point);
        _dragStart = point;
    }

    private void OnTriggerListMoved(object? sender, PointerEventArgs e)
    {
        if (_dragTrigger == null) return;

        var point = e.GetPosition(TriggerList);
        if (!_draggingTrigger)
        {
            var drag = point - _dragStart;
            // Squared lengths avoid a square root: a move of (3, 4) gives 25, which is not below 5
            // × 5, so the drag starts.
            if (drag.X * drag.X + drag.Y * drag.Y < TriggerDragThreshold * TriggerDragThreshold)
                return;

            _draggingTrigger = true;
            // A move cursor reads as dragging; the plain arrow back when the press ends.
            Cursor = new Cursor(StandardCursorType.DragMove);
        }

        // Say what the release will do under the pointer - the same line every panel shows.
        var over = TriggerAt(point);
        // Places are shown counting from 1, so the row at index 0 reads as place 1.
        SetStatus(over != null && !ReferenceEquals(over, _dragTrigger)
            ? $"Move \"{_dragTrigger.Name}\" to place {TriggerStore.Triggers.IndexOf(over) + 1}."
            : $"Drag \"{_dragTrigger.Name}\" onto the trigger whose place it should take.");
    }

    private void OnTriggerListReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Copied, then cleared before any return, so every release ends the drag and restores the
        // cursor.
        var dragged = _dragTrigger;
        var wasDrag = _draggingTrigger;
        _dragTrigger = null;
        _draggingTrigger = false;
        Cursor = Cursor.Default;

        // A press that never passed the threshold stays a click and is left to the list's own
        // selection.
        if (dragged == null || !wasDrag) return;

        var over = TriggerAt(e.GetPosition(TriggerList));
        if (over == null || ReferenceEquals(over, dragged)) return;

        // The dragged trigger takes the index the target row has now: dragging the one at index 4
        // onto index 1 moves it to 1.
        var to = TriggerStore.Triggers.IndexOf(over);
        // Selecting it first runs the normal selection handler, so _selected is the dragged
        // trigger when Reorder captures it.
        TriggerList.SelectedItem = dragged;
        Reorder(() => TriggerStore.Move(dragged, to));
        SetStatus($"\"{dragged.Name}\" moved to place {to + 1}.");
    }

    /// <summary>
    /// Enabling resets the trigger; disabling stops it.
    /// </summary>
    private void OnTriggerEnabledClick(object? sender, RoutedEventArgs e)
    {
        // The row's DataContext is its trigger; Enabled is read as the click leaves it.
        if (sender is not Control { DataContext: TriggerDef changed }) return;

        if (!changed.Enabled)
        {
            TriggerEngine.Stop(changed);
        }
        else
        {
            // Clear any old state so the trigger starts afresh when it comes back.
            TriggerEngine.Reset(changed);
        }
        // Saved at once rather than waiting for the window to close.
        TriggerStore.Save();
    }

    private void OnAddTriggerClick(object? sender, RoutedEventArgs e)
    {
        // Numbered from the count, e.g. with 3 triggers it is "Trigger 4"; unlike a copy, this
        // name is not checked with UniqueName.
        var trigger = new TriggerDef { Name = "Trigger " + (TriggerStore.Triggers.Count + 1) };
        TriggerStore.Add(trigger);
        // Selecting it goes through the selection handler, which loads its details.
        TriggerList.SelectedItem = trigger;
        SetStatus("Trigger added. Choose when it should start, then add its steps.");
    }

    private void OnDuplicateTriggerClick(object? sender, RoutedEventArgs e)
    {
        var from = _selected;
        if (from == null) { SetStatus("No trigger is selected."); return; }

        // The copy comes in switched off, under a name of its own.
        var copy = from.Duplicate(UniqueName(from.Name + " copy"));

        // Right after the original: the copy is usually a variation of it, not a new rule.
        TriggerStore.Insert(TriggerStore.Triggers.IndexOf(from) + 1, copy);
        TriggerList.SelectedItem = copy;
        SetStatus("\"" + copy.Name + "\" made. It is switched off - change what you need, then tick it to switch it on.");
    }

    /// <summary>
    /// <paramref name="name"/> when it is free, otherwise the first free "name 2", "name 3", ...
    /// </summary>
    private static string UniqueName(string name)
    {
        var candidate = name;
        // The number is always added to the base name: with "A copy" and "A copy 2" both taken,
        // the result is "A copy 3". Names are compared with ==, so case counts.
        for (int n = 2; TriggerStore.Triggers.Any(t => t.Name == candidate); n++)
            candidate = $"{name} {n}";
        return candidate;
    }

    /// <summary>
    /// A trigger and its steps are thought-through work; one stray click must not
    /// be able to delete either.
    /// </summary>
    private async void OnDeleteTriggerClick(object? sender, RoutedEventArgs e)
    {
        // Taken before the await, so the trigger named in the dialog is the one removed even if
        // the selection changes while it is open.
        var trigger = _selected;
        if (trigger == null) { SetStatus("No trigger is selected."); return; }

        if (!await ConfirmWindow.ShowAsync(
                this,
                "Delete trigger",
                $"Delete \"{trigger.Name}\" with its {trigger.Steps.Count} step(s)?\n\nThis cannot be undone.",
                "Delete"))
            return;

        TriggerStore.Remove(trigger);
        // Falls back to the first trigger, or to none when the list is now empty.
        TriggerList.SelectedItem = TriggerStore.Triggers.FirstOrDefault();
        SetStatus("\"" + trigger.Name + "\" deleted.");
    }

    private void OnRunNowClick(object? sender, RoutedEventArgs e)
    {
        var trigger = _selected;
        if (trigger == null) { SetStatus("No trigger is selected."); return; }
        // A trigger with no steps is refused here, before TriggerEngine.Fire is called.
        if (trigger.Steps.Count == 0) { SetStatus("This trigger has no steps yet."); return; }

        // A false result is reported as the trigger still running.
        if (!TriggerEngine.Fire(trigger, "run by hand", true))
            SetStatus("\"" + trigger.Name + "\" is still running.");
    }

    private void LoadDetails()
    {
        // Listening and any step edit are ended first, so a capture or edit cannot land on the
        // newly shown trigger.
        StopListening();
        if (_editing != null)
        {
            EndEdit();
            ResetCapture();
        }

        DetailsPanel.IsEnabled = _selected != null;
        SelectedTriggerName.Text = _selected?.Name ?? "none";
        DetailsPanel.Opacity = _selected != null ? 1.0 : 0.3;
        NoSelectionText.IsVisible = _selected == null;

        _loading = true;
        try
        {
            var t = _selected;
            NameBox.Text = t?.Name ?? "";
            // Enum values are used as indexes, so KindBox, MatchBox, TimeModeBox and AppEventBox
            // must list their options in enum order.
            KindBox.SelectedIndex = t == null ? -1 : (int)t.Kind;
            MinIntervalBox.Value = t?.MinIntervalMs ?? 1000;
            MatchBox.SelectedIndex = t == null ? -1 : (int)t.Match;
            FromBox.Text = t == null ? "" : ButtonActionCondition.CleanRaw(t.FromRaw);
            ToBox.Text = t == null ? "" : ButtonActionCondition.CleanRaw(t.ToRaw);

            // An empty InterfaceId means no setting has been chosen.
            TriggerSettingText.Text = t != null && t.InterfaceId.Length > 0
                ? SettingLabel(t) : "No setting chosen yet.";

            TimeModeBox.SelectedIndex = t == null ? -1 : (int)t.TimeMode;
            AtBox.Text = t?.AtTime ?? "";
            // Whole minutes are shown in minutes: 120 s shows as 2 minutes, 90 s as 90 seconds,
            // and 0 s counts as 0 minutes.
            var inMinutes = t != null && t.EverySeconds % 60 == 0;
            EveryUnitBox.SelectedIndex = inMinutes ? 1 : 0;
            // With no trigger the unit stays seconds and the box shows 1.
            EveryBox.Value = t == null ? 1 : inMinutes ? t.EverySeconds / 60 : t.EverySeconds;
            ActiveFromBox.Text = t?.ActiveFrom ?? "";
            ActiveToBox.Text = t?.ActiveTo ?? "";

            AppEventBox.SelectedIndex = t == null ? -1 : (int)t.AppEvent;
        }
        finally
        {
            _loading = false;
        }

        // Runs after _loading is cleared; it shows the panels for the chosen start kind and
        // refills the step list.
        UpdateKindPanels();
        RefreshSteps(null);
    }
}
