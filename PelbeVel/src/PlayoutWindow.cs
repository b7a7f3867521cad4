/*
 * Handles the playout window's list and transport controls. File pickers, item-file drops and the
 * item menu all feed PlayoutStore, which adds, reads, replaces and moves items and saves settings.
 * The run buttons, hotkeys and tiles go through PlayoutEngine, and RunItemAsync is the one path
 * that asks for confirmation while the list is locked. The fields _dragItem, _dragStart,
 * _dragging, _dropTarget and _suppressClick connect a Ctrl+drag reorder to the click handlers, so
 * a drag never also starts an item. The copy commands build playitem addresses and add notes when
 * a name would not find its own item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace PelbeVel
{
    public partial class PlayoutWindow : Window
    {
        // ── import and export ──────────────────────────────────────────

        // Import Playout list from a file.
        private async void OnImportListClick(object? sender, RoutedEventArgs e)
        {
            var storage = StorageProvider;
            var picked = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import Playout list",
                AllowMultiple = false,
                FileTypeFilter = new[] { PlayoutListFileType },
            });

            // Cancelling the picker gives an empty list, so FirstOrDefault yields null; a picked
            // entry with no local file path also ends here.
            var path = picked.FirstOrDefault()?.TryGetLocalPath();
            if (path == null) return;

            // Import returns null on success or an error text, and reports the added count through
            // out. The success message reads the name from PlayoutStore.Active after the import
            // has run.
            var error = PlayoutStore.Import(path, out var added);
            SetStatus(error == null
                ? $"Imported \"{PlayoutStore.Active.Name}\" with {added} item(s)."
                : "Import failed: " + error + ".");
        }

        // Export the current Playout list to a file.
        private async void OnExportListClick(object? sender, RoutedEventArgs e)
        {
            var storage = StorageProvider;
            // SaveFilePickerAsync gives null when cancelled, hence the null-conditional below; the
            // default extension is passed without its dot, as "vuplayout".
            var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export Playout list",
                SuggestedFileName = PlayoutStore.Active.Name + ".vuplayout",
                DefaultExtension = ".vuplayout".TrimStart('.'),
                FileTypeChoices = new[] { PlayoutListFileType },
            });

            var path = file?.TryGetLocalPath();
            if (path == null) return;

            // Export writes PlayoutStore.Active; null means it succeeded, any other value is shown
            // as the reason.
            var error = PlayoutStore.Export(path);
            SetStatus(error == null ? "Exported to " + path + "." : "Export failed: " + error + ".");
        }

        private async void OnAddVideoClick(object? sender, RoutedEventArgs e) =>
            await AddItemAsync(PlayoutItemKind.Video);

        private async void OnAddActionClick(object? sender, RoutedEventArgs e) =>
            await AddItemAsync(PlayoutItemKind.Action);

        /// <summary>
        /// Builds a blank item of the given kind with Cut as its program mode and opens the editor
        /// in create mode. The editor returns null on Cancel. The returned object, not necessarily
        /// the one passed in, is what gets stored.
        /// </summary>
        private async Task AddItemAsync(PlayoutItemKind kind)
        {
            // Returns without a status message while locked.
            if (PlayoutStore.Locked) return;

            if (!PlayoutStore.CanAdd)
            {
                SetStatus($"Without activation a list can have {5} items. Activate the software for more.");
                return;
            }

            var item = new PlayoutItem
            {
                Kind = kind,
                SendToPgm = PlayoutPgmMode.Cut,
            };

            var saved = await PlayoutItemEditWindow.ShowAsync(this, item, _vm, isNew: true);
            if (saved == null) return;

            // SelectedItem is null whenever ItemGrid is hidden, so in that view Add gets no place
            // to insert relative to.
            PlayoutStore.Add(saved, SelectedItem());

            // Only when the engine has neither a Next nor an on-air item. Even then, Next becomes
            // the first item of the list, which is the new item only if it landed at the top;
            // adding to an empty list makes it Next.
            if (PlayoutEngine.Next == null && PlayoutEngine.OnAir == null)
                PlayoutEngine.SetNext(PlayoutStore.Active.Items.FirstOrDefault());

            SelectInList(saved);
            SetStatus($"Added: {saved.Number}. {saved.DisplayName}.");
        }

        // Import an ordered list of Playout items onto the list from files.
        private async void OnImportItemClick(object? sender, RoutedEventArgs e)
        {
            var storage = StorageProvider;
            var picked = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import Playout item",
                AllowMultiple = true,
                FileTypeFilter = new[] { PlayoutItemFileType },
            });

            // Entries without a local path become null and are dropped by OfType<string>. A
            // cancelled picker gives an empty list, and ImportItems returns at once.
            ImportItems(picked.Select(f => f.TryGetLocalPath()).OfType<string>().ToList());
        }

        // Item files dragged onto the list are imported.
        private void OnItemFileDragOver(object? sender, DragEventArgs e)
        {
            // Copy is offered only when unlocked and at least one .vuplayoutitem file is in the
            // drag; otherwise None, so the drop is refused.
            e.DragEffects = !PlayoutStore.Locked && DraggedItemFiles(e).Count > 0
                ? DragDropEffects.Copy
                : DragDropEffects.None;
        }

        private void OnItemFileDrop(object? sender, DragEventArgs e)
        {
            // The paths are read again from the drop event rather than taken from the DragOver
            // result.
            var paths = DraggedItemFiles(e);
            if (paths.Count == 0) return;

            // A locked list was already refused in DragOver; this check reports it if a drop
            // arrives anyway.
            if (PlayoutStore.Locked)
            {
                SetStatus("The list is locked. Switch LOCK off to import items.");
                return;
            }

            ImportItems(paths);
        }

        // The playout item files in this drag.
        private static List<string> DraggedItemFiles(DragEventArgs e)
        {
            // Without a DataTransfer the empty list is returned. Each entry must carry a file
            // whose local path ends in .vuplayoutitem, compared without case, so
            // "Intro.VUPLAYOUTITEM" is kept and "clip.mp4" is skipped silently.
            var result = new List<string>();
            var transfer = e.DataTransfer;
            if (transfer == null) return result;

            foreach (var item in transfer.Items)
            {
                if (!item.Contains(DataFormat.File)) continue;

                if (item.TryGetValue(DataFormat.File) is IStorageItem storage && storage.TryGetLocalPath() is { } path
                    && Path.GetExtension(path).Equals(".vuplayoutitem", StringComparison.OrdinalIgnoreCase))
                    result.Add(path);
            }

            return result;
        }

        // Add item files to the list, each after the previous one, starting
        // after the selected item.
        private void ImportItems(IReadOnlyList<string> paths)
        {
            // The lock is checked here too, since the picker path reaches this method without
            // checking it.
            if (paths.Count == 0 || PlayoutStore.Locked) return;

            var place = SelectedItem();
            // Despite its name, first ends up holding the last item imported successfully; the
            // selection and the single-item message use it.
            PlayoutItem? first = null;
            var imported = 0;
            var skippedByLimit = 0;
            var problems = "";

            foreach (var path in paths)
            {
                // CanAdd is checked for every file, so once the limit is reached the remaining
                // files are counted as skipped, not read, and are reported together at the end.
                if (!PlayoutStore.CanAdd)
                {
                    skippedByLimit++;
                    continue;
                }

                // An unreadable file adds its name and error to problems, and the loop goes on, so
                // one bad file does not stop the rest.
                var error = PlayoutStore.ReadItem(path, out var item);
                if (error != null || item == null)
                {
                    problems += $" {Path.GetFileName(path)}: {error}.";
                    continue;
                }

                PlayoutStore.Add(item, place);
                place = item;
                first = item;
                imported++;
            }

            // As in AddItemAsync, an idle engine with no Next gets the list's first item as Next,
            // and only if something was imported.
            if (imported > 0 && PlayoutEngine.Next == null && PlayoutEngine.OnAir == null)
                PlayoutEngine.SetNext(PlayoutStore.Active.Items.FirstOrDefault());

            if (first != null) SelectInList(first);

            if (skippedByLimit > 0)
                problems += $" {skippedByLimit} file(s) were not added: without activation a list can have {5} items.";

            // Names the item only when exactly one was imported; otherwise it gives the count,
            // which may be 0 when every file failed, followed by the problems.
            var message = imported == 1 && first != null
                ? $"Imported: {first.Number}. {first.DisplayName}."
                : $"Imported {imported} item(s).";
            SetStatus(message + problems);
        }

        // Run the Next item.
        private async void OnNextClick(object? sender, RoutedEventArgs e) => await RunNextAsync();

        // Stop the item on air.
        private async void OnStopClick(object? sender, RoutedEventArgs e) => await PlayoutEngine.StopAsync();

        // Back to the previous item.
        private async void OnPrevClick(object? sender, RoutedEventArgs e)
        {
            // The engine decides which item counts as previous; it is started through
            // RunItemAsync, so the lock confirmation applies to it as well.
            var previous = PlayoutEngine.PreviousItem();
            if (previous == null)
            {
                SetStatus("There is no previous item.");
                return;
            }
            await RunItemAsync(previous);
        }

        // Hold or continue the item on air.
        private async void OnPauseClick(object? sender, RoutedEventArgs e) => await PlayoutEngine.PauseAsync();

        /// <summary>
        /// Resumes a held item through the engine; it does not start the Next item.
        /// </summary>
        private async void OnPlayClick(object? sender, RoutedEventArgs e) => await PlayoutEngine.ResumeAsync();

        // Grid or List view; saved for the next start.
        private void OnViewGridClick(object? sender, RoutedEventArgs e)
        {
            // The mode is applied before Save, so the stored value matches what is shown.
            PlayoutStore.ViewMode = "Grid";
            ApplyViewMode();
            PlayoutStore.Save();
        }

        private void OnViewListClick(object? sender, RoutedEventArgs e)
        {
            PlayoutStore.ViewMode = "List";
            ApplyViewMode();
            PlayoutStore.Save();
        }

        // LOCK: items cannot be edited, and starting a new one while another
        // runs asks first. Saved for the next start.
        private void OnLockChanged(object? sender, RoutedEventArgs e)
        {
            // While _loading is true the change is ignored, so setting the toggle from code
            // neither stores, applies nor reports anything.
            if (_loading) return;
            // IsChecked is nullable; only true locks, and an indeterminate null counts as
            // unlocked.
            PlayoutStore.Locked = Button_Lock.IsChecked == true;
            ApplyLock();
            PlayoutStore.Save();
            SetStatus(PlayoutStore.Locked
                ? "Locked: the items cannot be edited, and starting an item while another one runs asks for confirmation."
                : "Unlocked: the items can be edited.");
        }

        // The countdown alone, in its own window.
        private void OnCountdownClick(object? sender, RoutedEventArgs e) =>
            PlayoutCountdownWindow.ShowOrActivate();

        // The zoom of the window, saved for the next start.
        private void OnScaleChanged(object? sender, RangeBaseValueChangedEventArgs e)
        {
            if (_loading) return;
            // Stored rounded to two decimals, e.g. a slider value of 1.2345 is saved as 1.23.
            PlayoutStore.Scale = Math.Round(e.NewValue, 2);
            ApplyScale();
            PlayoutStore.Save();
        }

        // The start time of the broadcast day. Start times before it are on
        // the next calendar day (+1).
        private void OnDayStartChanged(object? sender, NumericUpDownValueChangedEventArgs e)
        {
            if (_loading) return;

            // Empty boxes fall back to 06:00. Hour 5 and minute 30 are stored as "05:30:00" in
            // invariant format and shown as 05:30 in the status.
            var time = new TimeSpan((int)(DayStartHourBox.Value ?? 6), (int)(DayStartMinuteBox.Value ?? 0), 0);
            PlayoutStore.Active.DayStart = time.ToString(@"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture);
            // Refresh runs before Save and UpdateCountdown, so both work with the list under its
            // new day start.
            PlayoutStore.Refresh();
            PlayoutStore.Save();
            UpdateCountdown();
            SetStatus($"The broadcast day of \"{PlayoutStore.Active.Name}\" starts at {time:hh\\:mm}. Start times before it are on the next calendar day (+1).");
        }

        // The warning and critical thresholds of the countdown.
        private void OnThresholdChanged(object? sender, NumericUpDownValueChangedEventArgs e)
        {
            if (_loading) return;
            // Empty boxes mean 30 and 10 seconds. Both values are read on every change of either
            // box, and nothing here keeps the critical value below the warning value.
            PlayoutStore.WarningSeconds = (int)(WarningBox.Value ?? 30);
            PlayoutStore.CriticalSeconds = (int)(CriticalBox.Value ?? 10);
            PlayoutStore.Save();
            UpdateCountdown();
        }

        // The editing hotkeys of the window: NEXT and DELETE. They do nothing
        // while a text box or a number box has the keyboard.
        private async void OnWindowKeyDown(object? sender, KeyEventArgs e)
        {
            // The check includes any control inside a NumericUpDown, because its inner text box
            // holds the focus. This way Space and Delete keep their typing meaning there.
            var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
            if (focused is TextBox || focused is NumericUpDown
                || (focused is Control c && c.FindAncestorOfType<NumericUpDown>() != null))
                return;

            // Handled is set before the await, because the event finishes routing at the first
            // await. Without it a focused button would also receive the Space and be clicked.
            if (e.Key == Key.Space && e.KeyModifiers == KeyModifiers.None)
            {
                e.Handled = true;
                await RunNextAsync();
                return;
            }

            // Delete and Shift+Delete are both claimed even when nothing is selected or the list
            // is locked. The withoutShift flag tells DeleteItemAsync which of the two was pressed.
            if (e.Key == Key.Delete && (e.KeyModifiers == KeyModifiers.None || e.KeyModifiers == KeyModifiers.Shift))
            {
                e.Handled = true;

                var withoutShift = e.KeyModifiers == KeyModifiers.None;

                var selected = SelectedItem();
                if (selected == null) return;

                if (PlayoutStore.Locked)
                {
                    SetStatus("The list is locked. Switch LOCK off to delete items.");
                    return;
                }

                await DeleteItemAsync(selected, withoutShift);
                return;
            }

            // The switching hotkeys, which work here too.
            if (_vm?.HandleSwitchingHotkey(e.Key, e.KeyModifiers) == true)
                e.Handled = true;
        }

        // ── drag and drop of an item, to reorder the list ──

        // The item under a point of the window: the tile or the row.
        private PlayoutItem? ItemAt(Point point) =>
            Avalonia.VisualTree.VisualExtensions.GetVisualsAt(this, point)
                .OfType<StyledElement>()
                .Select(v => v.DataContext)
                .OfType<PlayoutItem>()
                .FirstOrDefault();

        /// <summary>
        /// The drag fields are cleared first, so a plain press leaves no drag from before. A
        /// reorder begins only with Ctrl and the left button on an item of an unlocked list.
        /// Setting _suppressClick here means a Ctrl+click never runs the item, even if the pointer
        /// does not move.
        /// </summary>
        private void OnDragPressed(object? sender, PointerPressedEventArgs e)
        {
            _dragItem = null;
            _dragging = false;
            if (PlayoutStore.Locked || !e.KeyModifiers.HasFlag(KeyModifiers.Control)
                || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;

            var point = e.GetPosition(this);
            if (ItemAt(point) is not { } item) return;

            _dragItem = item;
            _dragStart = point;
            _suppressClick = true;
        }

        private void OnDragMoved(object? sender, PointerEventArgs e)
        {
            if (_dragItem == null) return;

            var point = e.GetPosition(this);
            if (!_dragging)
            {
                // The squared distance is compared with 25, which is 5 pixels, without a square
                // root: a move of (3, 4) gives 25 and starts the drag.
                var gap = point - _dragStart;
                if (gap.X * gap.X + gap.Y * gap.Y < 25) return;   // small movements are clicks

                _dragging = true;
                Cursor = new Cursor(StandardCursorType.Hand);
            }

            var target = ItemAt(point);
            // Hovering empty space or the dragged item itself clears the target.
            SetDropTarget(target != null && target != _dragItem ? target : null);

            SetStatus(_dropTarget != null
                ? $"Move \"{_dragItem.DisplayName}\" to place {_dropTarget.Number}."
                : $"Drag \"{_dragItem.DisplayName}\" onto the item whose place it should take.");
        }

        private void OnDragReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (_dragItem == null) return;

            // These are copied to locals before SetDropTarget(null) and the reset below clear the
            // fields.
            var dragged = _dragItem;
            var target = _dropTarget;

            SetDropTarget(null);
            Cursor = Cursor.Default;
            _dragItem = null;

            if (_dragging && target != null)
            {
                // The dragged item takes the target's index as it stands at the drop. A release
                // without a target, or before the 5-pixel threshold, moves nothing.
                PlayoutStore.MoveTo(dragged, PlayoutStore.Active.Items.IndexOf(target));
                if (ItemGrid.IsVisible) ItemGrid.SelectedItem = dragged;
                SetStatus($"Moved: \"{dragged.DisplayName}\" is now item {dragged.Number}.");
            }

            _dragging = false;

            // A click event can come right after the button is released, so
            // keep the flag up until the click has reached the handler.
            Dispatcher.UIThread.Post(() => _suppressClick = false, DispatcherPriority.Background);
        }

        private void SetDropTarget(PlayoutItem? item)
        {
            // Keeps at most one item flagged IsDropTarget: the old one is cleared before the new
            // one is set, and the same item is not toggled again.
            if (_dropTarget == item) return;

            if (_dropTarget != null) _dropTarget.IsDropTarget = false;
            _dropTarget = item;
            if (_dropTarget != null) _dropTarget.IsDropTarget = true;
        }

        // ── rows, selection, and the commands of an item ──

        // The selected row of the list.
        private PlayoutItem? SelectedItem() =>
            ItemGrid.IsVisible ? ItemGrid.SelectedItem as PlayoutItem : null;

        // Select an item in the list, and show it.
        private void SelectInList(PlayoutItem item)
        {
            // In the hidden view nothing is selected. The scroll is posted at Background priority
            // so it runs after the work already queued for the new selection.
            if (!ItemGrid.IsVisible) return;
            ItemGrid.SelectedItem = item;
            Dispatcher.UIThread.Post(() => ItemGrid.ScrollIntoView(item, null), DispatcherPriority.Background);
        }

        // The item a command of the menu or the tile belongs to: the control
        // it was clicked on, else the selected item.
        private PlayoutItem? ItemOf(object? sender) =>
            (sender as Control)?.DataContext as PlayoutItem ?? ItemGrid.SelectedItem as PlayoutItem;

        // Start an item of the list.
        private async Task RunItemAsync(PlayoutItem item)
        {
            // Confirmation is asked only when the list is locked, another item is on air and a
            // different item is to start. Restarting the on-air item, or any start while unlocked,
            // runs at once; declining returns without playing.
            var current = PlayoutEngine.OnAir;
            if (PlayoutStore.Locked && current != null && current != item
                && !await ConfirmWindow.ShowAsync(this, "Playout",
                    $"\"{current.Number}. {current.DisplayName}\" is on air.\n\nStart \"{item.Number}. {item.DisplayName}\" now?", "Start"))
                return;

            await PlayoutEngine.PlayAsync(item);
        }

        // The item of NEXT: Next, else the first of the list when nothing is
        // on air.
        private async Task RunNextAsync()
        {
            // Example: with no Next and nothing on air, the first item runs. With no Next but
            // something on air, item is null and the message below is shown.
            var item = PlayoutEngine.Next
                       ?? (PlayoutEngine.OnAir == null ? PlayoutStore.Active.Items.FirstOrDefault() : null);
            if (item == null)
            {
                SetStatus("There is no next item.");
                return;
            }
            await RunItemAsync(item);
        }

        private async void OnTileClick(object? sender, RoutedEventArgs e)
        {
            if (_suppressClick) return;                          // a drag, not a click

            // ItemOf falls back to the grid's selected item when the sender carries no item.
            if (ItemOf(sender) is { } item) await RunItemAsync(item);
        }

        private async void OnRowPlayClick(object? sender, RoutedEventArgs e)
        {
            if (_suppressClick) return;                          // a drag, not a click

            // The row button uses only its own DataContext, with no fallback to the selection.
            if ((sender as Control)?.DataContext is PlayoutItem item) await RunItemAsync(item);
        }

        // Double-click a row of the list to edit the item.
        private async void OnGridDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
        {
            // Double taps that come from a Button are ignored, so quick clicks on a row's play
            // button do not open the editor.
            if (e.Source is Control { DataContext: PlayoutItem item } && e.Source is not Button)
                await EditItemAsync(item);
        }

        // Enable the commands that apply to the item under a context menu.
        private void OnItemMenuOpening(object? sender, CancelEventArgs e)
        {
            // Menu entries are matched by their header text. While locked only the five listed
            // stay enabled, and each header must match exactly, including the ellipsis character
            // in "Export Item…".
            if (sender is not ContextMenu menu) return;
            foreach (var entry in menu.Items.OfType<MenuItem>())
            {
                var enabled = entry.Header as string ?? "";
                entry.IsEnabled = !PlayoutStore.Locked
                                  || enabled == "Run" || enabled == "Set as next" || enabled == "Copy URL"
                                  || enabled == "Copy for Companion" || enabled == "Export Item…";
            }
        }

        // The item commands of the menu.
        private async void OnMenuRunClick(object? sender, RoutedEventArgs e)
        {
            if (ItemOf(sender) is { } item) await RunItemAsync(item);
        }

        private void OnMenuSetNextClick(object? sender, RoutedEventArgs e)
        {
            if (ItemOf(sender) is not { } item) return;
            // Setting Next works while locked, as the menu leaves this entry enabled.
            PlayoutEngine.SetNext(item);
            SetStatus($"Next: {item.Number}. {item.DisplayName}.");
        }

        // The external-control address of an item: the playitem command,
        // which looks the item up by its name.
        private static string ItemControlUri(PlayoutItem item) =>
            RemoteControl.BuildControlUri("playitem " + ControllerScript.QuoteArgument(item.DisplayName));

        // Whether the playitem command finds exactly this item: its name must
        // be one word, or quoted, for the script to keep it whole.
        private static bool NameIsAddressable(PlayoutItem item)
        {
            // Parses the same command the address will carry. The name counts as addressable only
            // if it parses with no errors into exactly one step whose trimmed value equals the
            // trimmed name.
            var (steps, errors) = ControllerScript.Parse("playitem " + ControllerScript.QuoteArgument(item.DisplayName));
            return errors.Count == 0 && steps.Count == 1 && steps[0].Value.Trim() == item.DisplayName.Trim();
        }

        // How many items share this name: the playitem command runs the first
        // of them.
        private static int SameNameCount(PlayoutItem item) =>
            PlayoutStore.Active.Items.Count(i => string.Equals(i.DisplayName.Trim(), item.DisplayName.Trim(),
                StringComparison.OrdinalIgnoreCase));

        // The reasons a copied address would not find the right item.
        private static string ItemAddressNote(PlayoutItem item)
        {
            // Only one name note is given: an unaddressable name skips the duplicate check. The
            // control note is added on its own, and each note begins with a space so it can follow
            // the status text.
            var note = "";
            if (!NameIsAddressable(item))
                note += " This name contains a special quotation mark, so the address cannot find the item: change its label.";
            else if (SameNameCount(item) > 1)
                note += " Several items have this name, and the address always runs the first one: give them different labels.";

            if (!RemoteControl.ControlEnabled)
                note += " External control is switched off, so the address is refused until you switch it on in Settings → Remote.";

            return note;
        }

        private async Task<bool> CopyTextAsync(string text)
        {
            // With no clipboard, false is returned without a status message.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard == null) return false;

            try
            {
                var item = new DataTransferItem();
                item.Set(DataFormat.Text, text);

                var transfer = new DataTransfer();
                transfer.Add(item);

                await clipboard.SetDataAsync(transfer);
                return true;
            }
            catch (Exception ex)
            {
                // The caller reports a copy only on true, so a failure shows this message and
                // nothing else.
                SetStatus("The address could not be copied: " + ex.Message);
                return false;
            }
        }

        // Copy the external-control address of an item: the whole playitem
        // URL, or just the command for the Companion URI field.
        private async Task CopyItemAddressAsync(object? sender, bool fullUrl)
        {
            if (ItemOf(sender) is not { } item)
            {
                SetStatus("Select an item first.");
                return;
            }

            // The Companion form is the bare command URI; the full URL wraps it through
            // BuildControlUrl with _vm.
            var uri = ItemControlUri(item);
            var copied = fullUrl ? RemoteControl.BuildControlUrl(_vm, uri) : uri;

            if (await CopyTextAsync(copied))
                SetStatus($"Copied{(fullUrl ? "" : " for the Companion URI field")}: {copied}.{ItemAddressNote(item)}");
        }

        private async void OnMenuCopyUrlClick(object? sender, RoutedEventArgs e) =>
            await CopyItemAddressAsync(sender, true);

        private async void OnMenuCopyCompanionClick(object? sender, RoutedEventArgs e) =>
            await CopyItemAddressAsync(sender, false);

        // Copy the address of every item of the list, tab separated: the
        // position, the name, and the playitem URL, one item a line, ready to
        // paste into a sheet.
        private async void OnCopyAllUrlsClick(object? sender, RoutedEventArgs e)
        {
            // Each line holds the number, name, tab and address, e.g. "3. Intro", a tab, then that
            // item's URL.
            var items = PlayoutStore.Active.Items;
            if (items.Count == 0)
            {
                SetStatus("This list has no items.");
                return;
            }

            var lines = items.Select(i => $"{i.Number}. {i.DisplayName}\t{RemoteControl.BuildControlUrl(_vm, ItemControlUri(i))}");
            if (!await CopyTextAsync(string.Join(Environment.NewLine, lines))) return;

            // The common reasons a list of names would not all work.
            var hidden = items.Count(i => !NameIsAddressable(i));
            // Counts every item that shares a name and excludes unaddressable ones, so two items
            // named "Intro" add 2.
            var duplicated = items.Count(i => NameIsAddressable(i) && SameNameCount(i) > 1);
            var notes = "";
            if (hidden > 0)
                notes += $" {hidden} item(s) have a name with a special quotation mark, so their address cannot find them: change the label.";
            if (duplicated > 0)
                notes += $" {duplicated} item(s) share a name, and the address always runs the first one: give them different labels.";
            if (!RemoteControl.ControlEnabled)
                notes += " External control is switched off, so the addresses are refused until you switch it on in Settings → Remote.";

            SetStatus($"Copied the addresses of {items.Count} item(s).{notes}");
        }

        // The menu's EDIT command.
        private async void OnMenuEditClick(object? sender, RoutedEventArgs e)
        {
            if (ItemOf(sender) is { } item) await EditItemAsync(item);
        }

        // Edit an item. Not possible while the list is locked; Cancel leaves
        // the item as it was.
        private async Task EditItemAsync(PlayoutItem item)
        {
            // Double-click reaches this method without the menu's lock gating, so the lock is
            // checked here as well.
            if (PlayoutStore.Locked)
            {
                SetStatus("The list is locked. Switch LOCK off to edit the items.");
                return;
            }

            // A copy is edited; OK replaces the item in place.
            var saved = await PlayoutItemEditWindow.ShowAsync(this, item.Clone(false), _vm, isNew: false);
            if (saved == null) return;

            // Captured before Replace, comparing by reference, because the engine still refers to
            // the old instance afterwards.
            var wasNext = PlayoutEngine.Next == item;
            var wasOnAir = PlayoutEngine.OnAir == item;

            PlayoutStore.Replace(item, saved);
            if (ItemGrid.IsVisible) ItemGrid.SelectedItem = saved;

            // Next is pointed at the new instance. The on-air item is not swapped, which is why
            // its old settings stay until it runs again.
            if (wasNext) PlayoutEngine.SetNext(saved);
            if (wasOnAir)
                SetStatus($"Updated: {saved.Number}. {saved.DisplayName}. "
                          + "The running item keeps its old settings until it runs again.");
            else
                SetStatus($"Updated: {saved.Number}. {saved.DisplayName}.");
        }

        private void OnMenuDuplicateClick(object? sender, RoutedEventArgs e)
        {
            // Returns silently while locked or when no item applies.
            if (PlayoutStore.Locked || ItemOf(sender) is not { } item) return;

            if (!PlayoutStore.CanAdd)
            {
                SetStatus($"Without activation a list can have {5} items. Activate the software for more.");
                return;
            }

            // Uses Clone(true), whereas editing uses Clone(false). The copy is inserted relative
            // to the original and is not made Next, even when the engine is idle.
            var copy = item.Clone(true);
            PlayoutStore.Add(copy, item);
            SelectInList(copy);
            SetStatus($"Duplicated: {copy.Number}. {copy.DisplayName}.");
        }

        private void OnMenuMoveUpClick(object? sender, RoutedEventArgs e)
        {
            // Moves one place up (-1) or down (+1); a locked list ignores the command without a
            // message.
            if (!PlayoutStore.Locked && ItemOf(sender) is { } item) PlayoutStore.Move(item, -1);
        }

        private void OnMenuMoveDownClick(object? sender, RoutedEventArgs e)
        {
            if (!PlayoutStore.Locked && ItemOf(sender) is { } item) PlayoutStore.Move(item, 1);
        }
    }
}
