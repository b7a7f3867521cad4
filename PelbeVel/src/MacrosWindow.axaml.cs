/*
 * Code-behind for the macros window: each button handler turns a user action into a JSON command
 * sent through the main view-model. After any change to the macro list, it asks the device again
 * for the macro infos and the record index. The view-model's IsMacroRecording flag decides whether
 * the window may close, whether a pause can be added and whether the per-macro menu is usable.
 * Without a view-model, every send is skipped.
 */
using System.ComponentModel;
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace PelbeVel;

public partial class MacrosWindow : Window
{
    /// <summary>
    /// Stays null when the parameterless constructor is used, and every handler then does nothing.
    /// </summary>
    private readonly MainViewModel? _vm;

    public MacrosWindow()
    {
        InitializeComponent();
    }

    public MacrosWindow(MainViewModel vm) : this()
    {
        _vm = vm;
        DataContext = vm;
        Closing += OnWindowClosing;
    }

    /// <summary>
    /// Don't close the Macros window while a macro is being recorded: the user
    /// would lose the recording.
    /// </summary>
    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // Only a close started by the user while recording is cancelled; programmatic closes and
        // other close reasons still go through.
        if (_vm != null && _vm.IsMacroRecording && !e.IsProgrammatic && e.CloseReason == WindowCloseReason.WindowClosing)
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Highest macro index the device accepts, from the schema. Falls back to 99
    /// if the schema can't be read.
    /// </summary>
    private static int MaxMacroIndex()
    {
        // Only the upper bound is used; the lower bound is discarded.
        return GoStreamProtocol.TryGetIndexRange("macroRecordStart", out _, out int max) ? max : 99;
    }

    // ---- outgoing helpers: route JSON through the main view-model ----

    private Task SendAsync(string json)
    {
        // Returns an already completed task when there is no view-model, so awaiting callers
        // simply continue.
        return _vm?.SendJsonAsyncFromVm(json) ?? Task.CompletedTask;
    }

    private async Task RefreshMacrosAsync()
    {
        await SendAsync("{\"id\":\"macroInfos\",\"type\":\"get\"}");
        await SendAsync("{\"id\":\"macroRecordIndex\",\"type\":\"get\"}");
    }

    // ---- recording ----

    private async void OnRecordClick(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        int maxIndex = MaxMacroIndex();
        var used = _vm.Macros.Select(m => m.Index).ToHashSet();
        // Picks the lowest free index: with used {0,1,3} and max 99 this gives 2. If every slot is
        // taken, FirstOrDefault returns 0.
        int suggested = Enumerable.Range(0, maxIndex + 1).FirstOrDefault(i => !used.Contains(i));
        MacroEditDialog.Result? result = await MacroEditDialog.ShowRecordAsync(this, maxIndex, suggested);
        if (result == null) return;
        // The confirmation appears only when the chosen index already holds a macro.
        if (used.Contains(result.Index))
        {
            bool ok = await ConfirmWindow.ShowAsync(this, "Record Macro",
                $"Macro {result.Index + 1} already exists. Overwrite it?", "Overwrite");
            if (!ok) return;
        }
        // The value array is [index, name, description], with both strings escaped by QuoteJson.
        await SendAsync($"{{\"id\":\"macroRecordStart\",\"type\":\"set\",\"value\":[{result.Index},{ProtocolBinder.QuoteJson(result.Name)},{ProtocolBinder.QuoteJson(result.Description)}]}}");
        // Only the record index is re-read here, because the macro list changes once recording
        // stops.
        await SendAsync("{\"id\":\"macroRecordIndex\",\"type\":\"get\"}");
    }

    private async void OnStopRecordClick(object? sender, RoutedEventArgs e)
    {
        await SendAsync("{\"id\":\"macroRecordStop\",\"type\":\"set\"}");
        await RefreshMacrosAsync();
    }

    private async void OnAddSleepClick(object? sender, RoutedEventArgs e)
    {
        // A null SleepBox value fails the pattern, so no pause is sent; a pause is also refused
        // when not recording or when the value is zero or less.
        if (_vm == null || !_vm.IsMacroRecording || SleepBox.Value is not decimal ms || ms <= 0) return;
        // The cast truncates, so 1500.7 becomes 1500. The invariant culture writes plain digits
        // into the JSON.
        await SendAsync("{\"id\":\"macroAddSleep\",\"type\":\"set\",\"value\":[" + ((int)ms).ToString(System.Globalization.CultureInfo.InvariantCulture) + "]}");
    }

    // ---- replay and per-macro menu ----

    /// <summary>
    /// The context menu belongs to one macro button. Its items edit and delete
    /// that macro, so they are disabled while recording.
    /// </summary>
    private void OnMacroMenuOpening(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (sender is not ContextMenu menu) return;
        bool editable = _vm != null && !_vm.IsMacroRecording;
        // Every MenuItem in the menu gets the same enabled state.
        foreach (MenuItem item in menu.Items.OfType<MenuItem>()) item.IsEnabled = editable;
    }

    private async void OnEditMacroClick(object? sender, RoutedEventArgs e)
    {
        // The recording check is repeated here rather than relying only on the menu-opening check.
        // The macro is taken from the clicked item's DataContext.
        if (_vm == null || _vm.IsMacroRecording || (sender as Control)?.DataContext is not MacroInfo macro) return;
        MacroEditDialog.Result? result = await MacroEditDialog.ShowEditAsync(this, macro);
        if (result == null) return;
        await SendAsync($"{{\"id\":\"macroInfo\",\"type\":\"set\",\"value\":[{result.Index},{ProtocolBinder.QuoteJson(result.Name)},{ProtocolBinder.QuoteJson(result.Description)}]}}");
        await RefreshMacrosAsync();
    }

    private async void OnDeleteMacroClick(object? sender, RoutedEventArgs e)
    {
        if (_vm == null || _vm.IsMacroRecording || (sender as Control)?.DataContext is not MacroInfo macro) return;
        bool ok = await ConfirmWindow.ShowAsync(this, "Delete Macro",
            $"Delete macro {macro}? This cannot be undone.", "Delete");
        if (!ok) return;
        // Removal needs only the macro's index.
        await SendAsync($"{{\"id\":\"removeMacro\",\"type\":\"set\",\"value\":[{macro.Index}]}}");
        await RefreshMacrosAsync();
    }
}
