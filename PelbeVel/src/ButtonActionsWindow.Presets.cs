/*
 * Loads saved button-action presets into the window, either from a file picker or from a file
 * dropped on the window. Both routes turn the chosen item into a local path and pass it to
 * LoadPresetAsync. That method first asks for confirmation if the store reports unsaved changes.
 * It then clears capture and pending state, loads through ButtonActionStore, selects the first
 * group, refreshes the list and reports the outcome in the status line.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ValsaRo;

namespace PelbeVel
{
  /// <summary>
  /// Configures the "Button Actions" feature.
  /// Buttons are grouped by shortcut (trigger + input + phase), and a group runs
  /// one or more steps — GoStream commands, direct commands, WAIT steps, or
  /// scripts — in order (same hotkey = group of actions).
  /// </summary>
  public partial class ButtonActionsWindow : Window
  {
    /// <summary>Preset file filter.</summary>
    private static readonly FilePickerFileType PresetFileType =
      new FilePickerFileType("VU Button Actions preset") { Patterns = new[] { "*.vubuttonactions" } };

    /// <summary>"Load preset…" button — lets the user pick one of their saved presets.</summary>
    private async void OnLoadPresetClick(object sender, RoutedEventArgs e)
    {
      // Without a top level there is no storage provider to open a picker from, so the click does
      // nothing.
      TopLevel top = TopLevel.GetTopLevel(this);
      if (top == null)
        return;

      IReadOnlyList<IStorageFile> files = await top.StorageProvider.OpenFilePickerAsync(
        new FilePickerOpenOptions
        {
          Title = "Load Button Actions preset",
          AllowMultiple = false,
          FileTypeFilter = new[] { PresetFileType }
        });

      // If the picker is cancelled, or the chosen item has no local file path, this yields null
      // and the current settings stay as they are.
      string path = files?.FirstOrDefault()?.TryGetLocalPath();
      if (path != null)
        await LoadPresetAsync(path);
    }

    /// <summary>Dropping a preset file on this window.</summary>
    private void OnPresetDragOver(object sender, DragEventArgs e)
    {
      // This uses the same check as the drop handler, so the copy cursor appears only when a drop
      // would actually load a preset.
      e.DragEffects = DraggedPresetPath(e) != null ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private async void OnPresetDrop(object sender, DragEventArgs e)
    {
      string path = DraggedPresetPath(e);
      if (path == null)
        return;
      // The event is marked handled only after a preset path is found, so other drops are left to
      // other handlers.
      e.Handled = true;
      await LoadPresetAsync(path);
    }

    /// <summary>The dropped local .vubuttonactions file path, or null.</summary>
    private static string DraggedPresetPath(DragEventArgs e)
    {
      IDataTransfer transfer = e.DataTransfer;
      if (transfer == null)
        return null;

      // The first matching file item wins, so if several files are dropped only one is loaded. The
      // extension check ignores case, so "Show.VUBUTTONACTIONS" matches.
      foreach (IDataTransferItem item in transfer.Items)
      {
        if (!item.Contains(DataFormat.File))
          continue;
        IStorageItem storageItem = item.TryGetValue(DataFormat.File);
        string path = storageItem?.TryGetLocalPath();
        if (path != null && Path.GetExtension(path).Equals(".vubuttonactions", StringComparison.OrdinalIgnoreCase))
          return path;
      }
      return null;
    }

    private async Task LoadPresetAsync(string path)
    {
      // The user is asked only when the store reports unsaved changes. Cancelling returns before
      // any state is reset.
      if (ButtonActionStore.HasUnsavedPresetChanges &&
          !await ConfirmWindow.ShowAsync(this,
            "Load preset",
            "The current button actions have not been saved to a preset file.\n\n" +
            "Loading \"" + Path.GetFileName(path) + "\" replaces every button setting, so the " +
            "current ones will be lost. To keep them, cancel and use 'Save preset…' first.",
            "Load anyway"))
      {
        SetStatus("Loading cancelled. Use 'Save preset…' to keep the current settings.");
        return;
      }

      // Capture and pending state are cleared before the load runs, so they stay cleared even if
      // the load then fails.
      ResetCapture();
      _pending = null;

      // Returns an error message on failure, or null on success, along with the step count and an
      // optional warning.
      string error = ButtonActionStore.LoadPreset(path, out int stepTotal, out string stepWarning);
      if (error != null)
      {
        SetStatus("The preset could not be loaded: " + error);
        return;
      }

      // The first group is selected, or no group if the preset has none.
      _selectedKey = ButtonActionStore.Groups().FirstOrDefault();
      RefreshGroups();

      SetStatus($"Preset loaded: {Path.GetFileName(path)} — {stepTotal} step(s)." +
        (stepWarning != null ? "\n" + stepWarning : ""));
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
      Close();
    }
  }
}
