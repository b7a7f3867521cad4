/*
 * Edits one button's action groups and steps: group rows show a label, a summary and a PRE/POST
 * choice, a stored step can be loaded back into the step builder, and a script can be added as a
 * step. GroupItem never changes its own key. A phase choice only calls the owner's PhaseRequested
 * callback. EditStep and OnAddScriptClick both call ResetCapture first and then fill the shared
 * capture fields (_editing, _capturedEvent, _capturedScript) before any add or update. The
 * Build*Cell methods create the grid cell templates in code, bound by property name to each row
 * object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace PelbeVel;

public partial class ButtonActionsWindow : Window
{
    /// <summary>One row of the action group list.</summary>
    private sealed class GroupItem
    {
        /// <summary>
        /// Identifies the group. Its Trigger decides which phases are offered, and its PhaseLabel
        /// is what the combo box shows.
        /// </summary>
        public required ButtonActionGroupKey Key { get; init; }
        public string InputName { get; init; } = "";
        public string Label { get; init; } = "";
        public string Summary { get; init; } = "";

        /// <summary>Phases the group may be put in: POST only where the
        /// trigger supports it.</summary>
        public IReadOnlyList<string> AvailablePhases =>
            ButtonActionStore.SupportsPost(Key.Trigger)
                ? new[] { "PRE", "POST" }
                : new[] { "PRE" };

        /// <summary>The phase can only be chosen where the trigger supports POST.</summary>
        public bool CanChoosePhase => ButtonActionStore.SupportsPost(Key.Trigger);

        /// <summary>Bound to the phase combo box. The setter fires only on a
        /// different, non-null value.</summary>
        public string PhaseLabel
        {
            get => Key.PhaseLabel;
            set
            {
                // Ignores writes that carry the current phase or null, so only a real change of
                // choice reaches PhaseRequested.
                if (value == Key.PhaseLabel || value is null) return;
                // Any label other than "PRE" counts as Post. The key is not changed here, so the
                // getter keeps returning the old label until the owner replaces the row.
                PhaseRequested?.Invoke(this, value == "PRE"
                    ? ButtonActionPhase.Pre
                    : ButtonActionPhase.Post);
            }
        }

        /// <summary>
        /// Set by the owner when it builds the rows. If it is null, a phase change is dropped.
        /// </summary>
        public Action<GroupItem, ButtonActionPhase>? PhaseRequested { get; init; }
    }

    // One pending group: its key and the input it belongs to.
    private sealed record PendingGroup(ButtonActionGroupKey Key, string InputName);

    // Item of the trigger combo box, shown by its trigger name.
    private sealed class TriggerOption
    {
        public ButtonActionTrigger Trigger { get; init; }
        /// <summary>
        /// The combo box displays items through ToString, so each item shows its trigger's name.
        /// </summary>
        public override string ToString() => ButtonActionStore.TriggerName(Trigger);
    }

    // Loads a step into the builder so it can be changed in place.
    private async void EditStep(ButtonActionEntry entry)
    {
        // Scripts and waits are never loaded into the builder. Scripts go to the script editor,
        // and waits are edited in the grid.
        if (entry.IsScript)
        {
            await EditScriptAsync(entry);
            return;
        }
        if (entry.IsWait)
        {
            SetStatus("This step only waits - change its length in the 'Delay ms' column.");
            return;
        }

        // Clears any half-finished capture before marking this entry as the one being edited, so
        // an earlier event or script does not carry into the update.
        ResetCapture();
        _editing = entry;
        _capturedEvent = entry.ToCapturedEvent();
        EventText.Text = DescribeEvent(_capturedEvent);
        // Uses invariant culture with at most four decimals: 0.25 shows as "0.25" and 1 as "1",
        // whatever the user's decimal separator.
        StepBox.Text = entry.Step.ToString("0.####", CultureInfo.InvariantCulture);
        DelayBox.Value = (decimal)entry.DelayMs;

        // The entry's stored mode is also allowed when the event alone would not offer it, so
        // SelectMode can still show that mode.
        bool canRange = _capturedEvent.SupportsRange
                        || entry.Mode is MidiMappingMode.Decrement or MidiMappingMode.Increment;
        bool canToggle = _capturedEvent.SupportsToggle || entry.Mode == MidiMappingMode.Toggle;
        SetModeButtons(true, canRange, canToggle);
        SelectMode(entry.Mode);

        Button_Add.Content = "Update step";
        // While a step is being edited, waits cannot be added and the condition cannot be changed.
        // The existing condition is kept.
        Button_AddWait.IsEnabled = false;
        ComboBox_CondKind.IsEnabled = ComboBox_CondOperator.IsEnabled = ComboBox_CondInput.IsEnabled = false;

        // If the entry is not in _steps, IndexOf returns -1 and the message shows step 0.
        int stepNumber = _steps.IndexOf(entry) + 1;
        SetStatus($"Editing step {stepNumber}: {entry.FunctionLabel}. Change the action or the delay, or capture another function " +
                  "or pick a command - then press 'Update step'. The 'Only if' condition stays; change it with Edit… in the list.");
    }

    // Opens the script editor and adds the script as a step.
    private async void OnAddScriptClick(object? sender, RoutedEventArgs e)
    {
        // An empty group label gives the plain title "Script".
        var title = SelectedGroupLabel.Length > 0 ? "Script — " + SelectedGroupLabel : "Script";
        // Starts the editor from the last captured script, if there is one. Topmost is copied so
        // the dialog is not hidden behind a topmost window.
        var editor = new ScriptEditorWindow(_capturedScript ?? "", title, false, _vm) { Topmost = Topmost };
        var script = await editor.ShowDialog<string?>(this);
        // Null means the dialog was cancelled, so nothing is reset or added.
        if (script is null) return;

        // Runs only after a confirmed result, so even an empty script clears the previous capture.
        ResetCapture();
        if (string.IsNullOrWhiteSpace(script))
        {
            SetStatus("The script is empty, so there is nothing to add.");
            return;
        }

        _capturedScript = script;
        // Turns off the event-capture area while a script is the pending step.
        Step2Border.IsEnabled = false;
        Button_Add.IsEnabled = true;
        EventText.Text = "Script: " + ControllerScript.Summary(script);
        SetStatus("Script ready. Set the Delay and the 'Only if' condition if needed, then press 'Add to list'. Click 'Add script…' again to change it.");
    }

    // Row template of the group list: label and summary, with the phase choice beside them.
    private Control BuildGroupCell()
    {
        // The text column takes the remaining width, and the phase combo gets only the width it
        // needs.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 6,
        };

        var texts = new StackPanel { Spacing = 1 };
        Grid.SetColumn(texts, 0);

        var label = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // Bindings are resolved by name against the row's DataContext, so these strings must match
        // GroupItem's property names.
        label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
        texts.Children.Add(label);

        var summary = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF8A93A6),
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        summary.Bind(TextBlock.TextProperty, new ReflectionBinding("Summary"));
        summary.Bind(ToolTip.TipProperty, new ReflectionBinding("Summary"));
        texts.Children.Add(summary);

        grid.Children.Add(texts);

        var phase = new ComboBox
        {
            Width = 76,
            Height = 22,
            MinHeight = 22,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            Padding = new Thickness(5, 0, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(phase, 1);
        phase.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("AvailablePhases"));
        // TwoWay, so picking an item calls the PhaseLabel setter, which raises PhaseRequested.
        phase.Bind(ComboBox.SelectedItemProperty, new ReflectionBinding("PhaseLabel") { Mode = BindingMode.TwoWay });
        // The combo is disabled for triggers that offer only PRE.
        phase.Bind(IsEnabledProperty, new ReflectionBinding("CanChoosePhase"));
        ToolTip.SetTip(phase, "PRE: the steps run before the button's own function (only for presses in this app or on a connected controller). POST: after it.");
        ToolTip.SetShowDelay(phase, 2000);
        grid.Children.Add(phase);

        return grid;
    }

    // Cell template of the step list's "Enabled" column.
    private Control BuildEnabledCell()
    {
        var check = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // TwoWay writes the check state back to the row's Enabled property. OnEnabledClick also
        // runs on each click.
        check.Bind(CheckBox.IsCheckedProperty, new ReflectionBinding("Enabled") { Mode = BindingMode.TwoWay });
        check.Click += OnEnabledClick;
        return check;
    }

    // Cell template of the step list's function column.
    private Control BuildFunctionCell()
    {
        // A fully transparent background still takes pointer input, so a double-tap counts
        // anywhere in the text area and not only on the glyphs.
        var text = new TextBlock
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 4, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        text.Bind(TextBlock.TextProperty, new ReflectionBinding("FunctionLabel"));
        text.Bind(ToolTip.TipProperty, new ReflectionBinding("FunctionLabel"));
        text.DoubleTapped += OnFunctionDoubleTapped;
        return text;
    }
}
