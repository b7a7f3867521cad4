/*
 * Collects a slot index, a name and a description, and hands them back as a Result through the
 * task returned by ShowDialog; nothing is stored here. Both static entry points set up the same
 * window. ShowRecordAsync keeps the numeric picker and hides the fixed-number text. ShowEditAsync
 * hides the picker and keeps the edited macro, which OnOkClick then uses in place of the picker.
 * Cancel returns null.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PelbeVel;

/// <summary>
/// Dialog for naming and describing a macro slot — shown in record mode
/// (with a slot number picker) and when editing an existing slot via right-click.
/// </summary>
public partial class MacroEditDialog : Window
{
    // Non-null when editing an existing slot; the slot number is then fixed and not editable.
    private MacroInfo? _editedMacro;

    public MacroEditDialog()
    {
        InitializeComponent();
    }

    /// <summary>Shows the dialog in "record" mode with a slot-number picker.</summary>
    /// <param name="maxIndex">Highest 0-based slot index offered by the picker.</param>
    /// <param name="suggestedIndex">Slot number pre-selected in the picker.</param>
    public static Task<Result?> ShowRecordAsync(Window owner, int maxIndex, int suggestedIndex)
    {
        var dlg = new MacroEditDialog
        {
            Topmost = owner.Topmost,
            Title = "Record Macro",
        };
        dlg.Button_Ok.Content = "Record";
        dlg.MacroNumberText.IsVisible = false;
        // The picker counts from 1, so a maxIndex of 9 allows up to 10.
        dlg.SlotBox.Maximum = maxIndex + 1;
        // A suggestedIndex of 0 pre-selects 1.
        dlg.SlotBox.Value = suggestedIndex + 1;
        return dlg.ShowDialog<Result?>(owner);
    }

    /// <summary>Shows the dialog in "edit" mode for an existing slot (slot number fixed).</summary>
    public static Task<Result?> ShowEditAsync(Window owner, MacroInfo macro)
    {
        var dlg = new MacroEditDialog
        {
            Topmost = owner.Topmost,
            _editedMacro = macro,
            Title = $"Edit Macro {macro.DisplayIndex}",
        };
        dlg.Button_Ok.Content = "Save";
        dlg.SlotBox.IsVisible = false;
        dlg.MacroNumberText.Text = macro.DisplayIndex.ToString();
        dlg.NameBox.Text = macro.Name;
        dlg.DescriptionBox.Text = macro.Description;
        return dlg.ShowDialog<Result?>(owner);
    }

    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        // If the picker is empty in record mode, OK returns early and the dialog stays open.
        int index;
        if (_editedMacro != null)
            index = _editedMacro.Index;
        else if (SlotBox.Value is decimal slot)
            index = (int)slot - 1; // picker shows 1-based numbers, index is 0-based
        else
            return;
        // Null text becomes an empty string, and surrounding whitespace is trimmed before the
        // result is returned.
        Close(new Result(index,
            (NameBox.Text ?? "").Trim(),
            (DescriptionBox.Text ?? "").Trim()));
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(null);

    /// <summary>Outcome of the dialog; the dialog itself applies nothing.</summary>
    /// <param name="Index">0-based macro index (as stored in MacroInfo.Index).</param>
    public sealed record Result(int Index, string Name, string Description);
}
