/*
 * Edits the steps of the selected trigger and builds the rows of its lists in code. EditStep sends
 * script steps to the script editor and turns away wait-only steps. Any other step is loaded into
 * the Step 2 panel, with its event, step size, delay and mode, and the add button becomes an
 * update button. OnScriptClick takes a script from a modal editor, stores it in _capturedScript
 * until the add button is pressed. The Build* methods make the trigger row and the step-grid
 * cells, and each binds to named properties of its data context, so the bound item must expose
 * Enabled, Name, WhenLabel, StepsLabel, FunctionLabel and ConditionLabel.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace PelbeVel
{
    public partial class TriggersWindow : Window
    {
        // Which recording - if any - the next gesture this window sees should go to
        private enum ListenFor
        {
            None,      // ordinary editing
            Trigger,   // recording a trigger
            Step       // the Step 2 panel: the step's function
        }

        // Loads a step of the selected trigger into the Step 2 panel for editing
        private async void EditStep(ButtonActionEntry entry)
        {
            // Script steps are edited in the script editor, so the Step 2 panel stays as it was.
            if (entry.IsScript)
            {
                await EditScriptAsync(entry);
                return;
            }
            // A wait-only step has no function to capture, so the only editable value is its delay
            // in the grid.
            if (entry.IsWait)
            {
                SetStatus("This step only waits - change its length in the 'Delay ms' column.");
                return;
            }

            // ResetCapture runs before the edit state is set, so the values assigned below are the
            // last ones written.
            ResetCapture();
            _editing = entry;
            _capturedEvent = entry.ToCapturedEvent();
            EventText.Text = ButtonActionsWindow.DescribeEvent(_capturedEvent);
            // The "0.####" format keeps up to four decimals and drops trailing zeros, so 1 shows
            // as "1" and 0.123456 as "0.1235"; the invariant culture always uses a dot separator.
            StepBox.Text = entry.Step.ToString("0.####", CultureInfo.InvariantCulture);
            DelayBox.Value = (decimal)entry.DelayMs;

            // A mode stays selectable if the event supports it or the step already uses it, so an
            // event without toggle support still shows Toggle for a step stored as Toggle.
            bool canToggle = _capturedEvent.SupportsToggle || entry.Mode == MidiMappingMode.Toggle;
            bool canRange = _capturedEvent.SupportsRange
                || entry.Mode is MidiMappingMode.Decrement or MidiMappingMode.Increment;
            SetModeButtons(true, canRange, canToggle);
            SelectMode(entry.Mode);

            // The add button now applies the change to _editing, and the wait and condition inputs
            // are disabled while a step is being edited.
            Button_Add.Content = "Update step";
            Button_AddWait.IsEnabled = false;
            ComboBox_CondKind.IsEnabled = false;
            ComboBox_CondOperator.IsEnabled = false;
            ComboBox_CondInput.IsEnabled = false;

            // IndexOf returns -1 for a step not in the list, so that case and a null trigger both
            // show as step 0; the third step (index 2) shows as step 3.
            int stepNumber = _selected == null ? 0 : _selected.Steps.IndexOf(entry) + 1;
            SetStatus($"Editing step {stepNumber}: {entry.FunctionLabel}. Change the action or the delay, or capture another function "
                + "or pick a command - then press 'Update step'. The 'Only if' condition stays; change it with Edit… in the list.");
        }

        // Opens the script editor and adds the written script as a step
        private async void OnScriptClick(object? sender, RoutedEventArgs e)
        {
            // The editor opens with the last captured script, or empty, and copies Topmost so it
            // is not hidden behind this window.
            string? script = await new ScriptEditorWindow(_capturedScript ?? "", "Script", false, _vm) { Topmost = Topmost }
                .ShowDialog<string>(this);
            // A null result means the editor was closed without a result, and in that case the
            // capture state is left untouched.
            if (script == null) return;

            // ResetCapture runs before the empty check, so an empty script still clears any
            // earlier capture.
            ResetCapture();
            if (string.IsNullOrWhiteSpace(script))
            {
                SetStatus("The script is empty, so there is nothing to add.");
                return;
            }

            _capturedScript = script;
            // The function panel is disabled while a script is the pending capture.
            Step2Border.IsEnabled = false;
            Button_Add.IsEnabled = true;
            EventText.Text = "Script: " + ControllerScript.Summary(script);
            SetStatus("Script ready. Set the Delay and the 'Only if' condition if needed, then press 'Add to list'.");
        }

        // Row of the trigger list: on / off box, name, when-label and steps-label
        private Control BuildTriggerItem()
        {
            // The check box takes only the width it needs, and the labels fill the rest of the
            // row.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(1, GridUnitType.Star)
                },
                ColumnSpacing = 6
            };

            var enabled = new CheckBox { VerticalAlignment = VerticalAlignment.Top };
            Grid.SetColumn(enabled, 0);
            // TwoWay writes a tick back to the trigger's Enabled, and the Click handler runs as
            // well.
            enabled.Bind(CheckBox.IsCheckedProperty, new Binding("Enabled") { Mode = BindingMode.TwoWay });
            ToolTip.SetTip(enabled, "This trigger on / off");
            enabled.Click += OnTriggerEnabledClick;
            grid.Children.Add(enabled);

            var labels = new StackPanel { Spacing = 1 };
            Grid.SetColumn(labels, 1);

            var name = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            labels.Children.Add(name);

            var when = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFA0A8B5),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            when.Bind(TextBlock.TextProperty, new Binding("WhenLabel"));
            // The tooltip holds the same text, so a label trimmed with an ellipsis can still be
            // read in full.
            when.Bind(ToolTip.TipProperty, new Binding("WhenLabel"));
            labels.Children.Add(when);

            var steps = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF6E7789),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            steps.Bind(TextBlock.TextProperty, new Binding("StepsLabel"));
            steps.Bind(ToolTip.TipProperty, new Binding("StepsLabel"));
            labels.Children.Add(steps);

            grid.Children.Add(labels);
            return grid;
        }

        // Step list cell: on / off box
        private Control BuildStepEnabledCell()
        {
            var enabled = new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // As in the trigger row, the binding writes the change back and OnStepEnabledClick
            // also runs.
            enabled.Bind(CheckBox.IsCheckedProperty, new Binding("Enabled") { Mode = BindingMode.TwoWay });
            enabled.Click += OnStepEnabledClick;
            return enabled;
        }

        // Step list cell: the step's function, double-tap to edit
        private Control BuildStepFunctionCell()
        {
            // A fully transparent background makes the whole cell hit-testable, so a double-tap
            // works between and beside the glyphs.
            var function = new TextBlock
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 4, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            function.Bind(TextBlock.TextProperty, new Binding("FunctionLabel"));
            function.Bind(ToolTip.TipProperty, new Binding("FunctionLabel"));
            function.DoubleTapped += OnFunctionDoubleTapped;
            return function;
        }

        // Step list cell: the step's condition with its edit button
        private Control BuildStepConditionCell()
        {
            // The button is docked to the right, so the condition text fills the remaining width
            // and trims there.
            var dock = new DockPanel { LastChildFill = true };

            var edit = new Button
            {
                Content = "Edit…",
                Width = 50,
                Height = 22,
                MinHeight = 22,
                Padding = new Thickness(0),
                Margin = new Thickness(2, 0, 2, 0),
                FontSize = 12,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(edit, Dock.Right);
            ToolTip.SetTip(edit, "Edit the conditions of this step.");
            // The tip waits 2000 ms so it does not pop up on every pass over the list.
            ToolTip.SetShowDelay(edit, 2000);
            edit.Click += OnEditConditionsClick;
            dock.Children.Add(edit);

            var condition = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 4, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            condition.Bind(TextBlock.TextProperty, new Binding("ConditionLabel"));
            condition.Bind(ToolTip.TipProperty, new Binding("ConditionLabel"));
            dock.Children.Add(condition);

            return dock;
        }
    }
}
