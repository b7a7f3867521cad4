/*
 * Lets the user reopen a step for editing, or write a script and add it as a new step.
 * BeginEditStep sends script steps to the script editor and turns away wait-only steps. Any other
 * entry is loaded into the shared capture fields (_editing, _capturedEvent) and puts the Add
 * button into update mode. OnCaptureScriptClick keeps the edited script in _capturedScript and
 * adds it on the Add button. The three step-list cells (on / off box, function, 'Only if'
 * condition) are built here for the StepGrid columns.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace PelbeVel;

public partial class PlayoutItemEditWindow : Window
{
    private enum StepList
    {
        Pre,
        Start,
        Post
    }

    private async void BeginEditStep(ButtonActionEntry entry)
    {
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

        ResetCapture();
        _editing = entry;
        _capturedEvent = entry.ToCapturedEvent();
        EventText.Text = ButtonActionsWindow.DescribeEvent(_capturedEvent);
        StepBox.Text = entry.Step.ToString("0.####", CultureInfo.InvariantCulture);
        DelayBox.Value = (decimal)entry.DelayMs;

        // A mode stays selectable if the event supports it or the entry already uses it, so a
        // Toggle entry keeps its Toggle button.
        bool canToggle = _capturedEvent.SupportsToggle || entry.Mode == MidiMappingMode.Toggle;
        bool canRange = _capturedEvent.SupportsRange
                        || entry.Mode == MidiMappingMode.Decrement
                        || entry.Mode == MidiMappingMode.Increment;
        SetModeButtons(true, canRange, canToggle);
        SelectMode(entry.Mode);

        Button_Add.Content = "Update step";
        Button_AddWait.IsEnabled = false;
        // The condition controls are locked while editing, because the step keeps its existing
        // 'Only if' condition.
        ComboBox_CondKind.IsEnabled = ComboBox_CondOperator.IsEnabled = ComboBox_CondInput.IsEnabled = false;

        // IndexOf gives -1 for an entry not in CurrentSteps, so the status then reads "step 0".
        int stepNumber = CurrentSteps.IndexOf(entry) + 1;
        SetStatus($"Editing step {stepNumber}: {entry.FunctionLabel}. Change the action or the delay, or capture another function "
                  + "or pick a command - then press 'Update step'. The 'Only if' condition stays; change it with Edit… in the list.");
    }

    private async void OnCaptureScriptClick(object? sender, RoutedEventArgs e)
    {
        var editor = new ScriptEditorWindow(_capturedScript ?? "", "Script", false, _vm)
        {
            Topmost = Topmost
        };
        string? script = await editor.ShowDialog<string>(this);
        // A null result means the editor closed without a result; the current capture is then left
        // untouched.
        if (script == null)
            return;

        ResetCapture();
        if (string.IsNullOrWhiteSpace(script))
        {
            SetStatus("The script is empty, so there is nothing to add.");
            return;
        }

        _capturedScript = script;
        Step2Border.IsEnabled = false;
        Button_Add.IsEnabled = true;
        EventText.Text = "Script: " + ControllerScript.Summary(script);
        SetStatus("Script ready. Set the Delay and the 'Only if' condition if needed, then press the Add button.");
    }

    // Step list cell: the step on / off box; the binding writes the change back and
    // OnStepEnabledClick refreshes the list.
    private Control buildOnCell()
    {
        var enabled = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        enabled.Bind(CheckBox.IsCheckedProperty, new ReflectionBinding("Enabled") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(enabled, "This step on / off");
        enabled.Click += OnStepEnabledClick;
        return enabled;
    }

    // Step list cell: the step's function; a double-tap anywhere in the cell (its background is
    // transparent, not empty) opens the step for editing.
    private Control buildFunctionCell()
    {
        var function = new TextBlock
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 4, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        function.Bind(TextBlock.TextProperty, new ReflectionBinding("FunctionLabel"));
        function.Bind(ToolTip.TipProperty, new ReflectionBinding("FunctionLabel"));
        function.DoubleTapped += OnFunctionDoubleTapped;
        return function;
    }

    // Step list cell: the step's 'Only if' condition, with its Edit… button docked right.
    private Control buildOnlyIfCell()
    {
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
        edit.Click += OnEditConditionsClick;
        dock.Children.Add(edit);

        var condition = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 4, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        condition.Bind(TextBlock.TextProperty, new ReflectionBinding("ConditionLabel"));
        condition.Bind(ToolTip.TipProperty, new ReflectionBinding("ConditionLabel"));
        dock.Children.Add(condition);
        return dock;
    }
}
