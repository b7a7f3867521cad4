/*
 * Handles the overflow-menu actions for one rundown item, plus the window's periodic and closing
 * work. Export turns the item's display name into a suggested file name, asks where to save, and
 * passes the local path to PlayoutStore.ExportItem, whose error string decides the status text.
 * Delete goes through DeleteItemAsync, which takes the item off air and out of the next slot
 * before removing it from the store. Each timer tick toggles the blink state and advances every
 * wait step; closing stops the timer, unhooks the handlers and saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using ValsaRo.Licensing;
using Button = Avalonia.Controls.Button;
using MenuItem = Avalonia.Controls.MenuItem;
using Window = Avalonia.Controls.Window;

namespace PelbeVel
{
    public partial class PlayoutWindow : Window
    {
        // --- Export / delete (overflow menu) --------------------------------------

        private async void OnMenuExportItemClick(object? sender, RoutedEventArgs e)
        {
            PlayoutItem? item = ItemOf(sender);
            if (item == null) { SetStatus("Select an item first."); return; }

            // Every character that is invalid in a file name becomes an underscore, so "News:
            // 9/10" suggests "News_ 9_10.vuplayoutitem".
            string baseName = string.Concat(item.DisplayName.Select(c =>
                Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            IStorageFile? file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export Playout item",
                SuggestedFileName = baseName + ".vuplayoutitem",
                DefaultExtension = ".vuplayoutitem".TrimStart('.'),
                FileTypeChoices = new[] { PlayoutItemFileType }
            });
            // A null path means the picker was cancelled or the chosen file has no local path, and
            // nothing is exported.
            string? path = file?.TryGetLocalPath();
            if (path == null) return;
            string? error = PlayoutStore.ExportItem(item, path);
            SetStatus(error == null ? $"Exported to {path}." : $"Export failed: {error}.");
        }

        private async void OnMenuDeleteClick(object? sender, RoutedEventArgs e)
        {
            // Deleting from the menu is ignored while the store is locked.
            if (PlayoutStore.Locked) return;
            PlayoutItem? item = ItemOf(sender);
            if (item != null) await DeleteItemAsync(item, confirm: true);
        }

        /// <summary>
        /// Removes one item. An on-air item is stopped first and a queued item
        /// is cleared as next.
        /// </summary>
        private async Task DeleteItemAsync(PlayoutItem item, bool confirm)
        {
            if (confirm && !await ConfirmWindow.ShowAsync(this, "Delete item",
                    $"Delete \"{item.Number}. {item.DisplayName}\"?\n\nThis cannot be undone.", "Delete")) return;

            if (ReferenceEquals(PlayoutEngine.OnAir, item)) await PlayoutEngine.StopAsync();
            if (ReferenceEquals(PlayoutEngine.Next, item)) PlayoutEngine.SetNext(null);

            var items = PlayoutStore.Active.Items;
            // The index is read before removal so that a neighbour can be selected afterwards. For
            // example, deleting index 4 of five items leaves four, and Math.Min(4, 3) selects the
            // new last item.
            int index = items.IndexOf(item);
            PlayoutStore.Remove(item);
            // Keep a selection in the list view so repeated deletes stay one click away.
            if (ItemGrid.IsVisible && index >= 0 && items.Count > 0)
                ItemGrid.SelectedItem = items[Math.Min(index, items.Count - 1)];
            SetStatus($"Deleted: {item.DisplayName}.");
        }

        private void OnTimerTick(object? sender, EventArgs e)
        {
            _blinkOn = !_blinkOn;
            UpdateCountdown();
            // Wait steps advance only through this tick, so their progress follows the window's
            // timer.
            foreach (PlayoutStepWait wait in PlayoutEngine.Waits)
                wait.Tick();
        }

        /// <summary>Detach every handler and timer and flush the rundown to disk.</summary>
        private void OnWindowClosed(object? sender, EventArgs e)
        {
            // Stopping the timer first ensures no further tick updates the countdown or the wait
            // steps.
            _timer.Stop();
            PlayoutEngine.Waits.CollectionChanged -= OnWaitsChanged;
            PlayoutStore.Changed -= OnStoreChanged;
            PlayoutStore.ActiveChanged -= OnActiveChanged;
            PlayoutEngine.StateChanged -= OnEngineStateChanged;
            PlayoutEngine.Message -= OnEngineMessage;
            PlayoutStore.Save();
        }

        private void ResetSuppressClick() =>
            _suppressClick = false;
    }
}
