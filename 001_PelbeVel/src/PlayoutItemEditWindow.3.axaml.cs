/*
 * Lets the user reopen a step for editing, or write a script and add it as a new step.
 * BeginEditStep sends script steps to the script editor and turns away wait-only steps. Any other
 * entry is loaded into the shared capture fields (_editing, _capturedEvent) and puts the Add
 * button into update mode. OnCaptureScriptClick keeps the edited script in _capturedScript and
 * passes it straight to OnAddClick.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;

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
                        || entry.Mode == MidiMappingMode.Absolute
                        || entry.Mode == MidiMappingMode.Relative;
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
        // The script is added at once, using whatever Delay and condition are set when the editor
        // closes.
        OnAddClick(sender, e);
    }
}
