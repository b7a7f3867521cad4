/*
 * Runs a still-image browser and player panel for a video switcher device. It finds storage roots
 * over anonymous FTP, lists their image folders, and downloads thumbnails one at a time on
 * background threads; each new listing cancels the one before it through a shared cancellation
 * source. Loaded entries go into one collection, and the search box and type filter rebuild the
 * visible cards from it. Players are queried and set with small JSON messages through the view
 * model, and replies come back through OnDeviceMessage to be applied on the UI thread. Pointer
 * handlers record presses on image cards and slots so a short release selects, while slots dropped
 * on a player or Alt-clicked are sent to that player.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace PelbeVel
{
    public partial class StillsMemoryWindow : Window
    {
        /// <summary>
        /// The source of the detail panel follows what is shown: a storage button is highlighted
        /// while that storage is displayed, and the synthetic "All storages" button only while
        /// every detected storage is shown.
        /// </summary>
        private void SetActiveSource(StillsStorageItem? storage)
        {
            // Only the given storage ends up selected, so passing null clears every storage
            // button.
            foreach (StillsStorageItem item in _storages)
                item.IsSelected = item == storage;
            // The "preview" class goes on the All-storages button only when no single storage is
            // shown and the button is visible; the Contains check keeps it from being added twice.
            if (storage == null && AllStoragesButton.IsVisible)
            {
                if (!AllStoragesButton.Classes.Contains("preview"))
                    AllStoragesButton.Classes.Add("preview");
            }
            else
            {
                AllStoragesButton.Classes.Remove("preview");
            }
        }

        /// <summary>Shows the images folder of one storage, optionally one of its subfolders.</summary>
        private async Task LoadStorageAsync(StillsStorageItem storage, string? folder = null)
        {
            // A null folder means the storage's images root.
            string folderPath = folder ?? storage.ImagesPath;
            // The current storage and folder are recorded before the listing starts, so they
            // already describe the new view while it loads.
            _currentStorage = storage;
            _currentFolderPath = folderPath;
            SetActiveSource(storage);

            // Parent of the images root is the storage root and has no item.
            string? parentPath = string.Equals(folderPath.TrimEnd('/'), storage.ImagesPath, StringComparison.OrdinalIgnoreCase)
                ? null
                : folderPath.TrimEnd('/').Substring(0, folderPath.TrimEnd('/').LastIndexOf('/'));
            // Suppose ImagesPath were /SD/images and folder were /SD/images/news/: the trimmed
            // path /SD/images/news gives the parent /SD/images, which becomes the ".." entry. At
            // the images root itself the comparison, which ignores case, yields no parent.
            await LoadImagesAsync(new List<string> { folderPath }, folderPath, parentPath);
        }

        /// <summary>Shows all images folders side by side.</summary>
        private async Task LoadAllStoragesAsync()
        {
            // Clearing the current storage and folder marks the combined view. The label is used
            // only for status text.
            _currentStorage = null;
            _currentFolderPath = null;
            SetActiveSource(null);
            // Each storage's images root is listed in the order of _storages, with no ".." entry.
            await LoadImagesAsync(_storages.Select(s => s.ImagesPath).ToList(), "all storage devices", null);
        }

        /// <summary>Opens a folder entry within its storage.</summary>
        private async Task OpenFolderAsync(StillsImageItem folder)
        {
            // Folder entries carry the name of their storage, matched case-insensitively against
            // FolderName; when nothing matches, the click does nothing.
            StillsStorageItem? storage = _storages.FirstOrDefault(s => s.FolderName.Equals(folder.StorageName, StringComparison.OrdinalIgnoreCase));
            if (storage != null)
                await LoadStorageAsync(storage, folder.RemotePath);
        }

        /// <summary>Root directories that hold an "images" directory: the storage devices.</summary>
        private List<StillsStorageItem> FindStorages()
        {
            var storages = new List<StillsStorageItem>();
            // One blocking FTP listing runs for the root and one for each root directory. A
            // failing root listing is not caught here and reaches the caller.
            foreach (var dir in GetFtpDirectoryListing("/").Where(f => f.IsDirectory))
            {
                try
                {
                    // A directory named "images" in any letter case makes its parent a storage.
                    bool hasImages = GetFtpDirectoryListing("/" + dir.Name)
                        .Any(f => f.IsDirectory && f.Name.Equals("images", StringComparison.OrdinalIgnoreCase));
                    if (hasImages)
                        storages.Add(new StillsStorageItem { FolderName = dir.Name });
                }
                catch (Exception)
                {
                    // Unreadable directory - not an image storage.
                }
            }
            return storages;
        }

        private async void OnStorageButtonClick(object? sender, RoutedEventArgs e)
        {
            // Storage buttons carry their StillsStorageItem as DataContext; other senders are
            // ignored.
            if (sender is Button { DataContext: StillsStorageItem storage })
                await LoadStorageAsync(storage);
        }

        private async void OnAllStoragesClick(object? sender, RoutedEventArgs e)
        {
            // Without any detected storage there is nothing to list, so only a status message is
            // shown.
            if (_storages.Count == 0)
            {
                SetStatus("No storage device with an 'images' folder was found.");
                return;
            }
            await LoadAllStoragesAsync();
        }

        private async void OnRescanClick(object? sender, RoutedEventArgs e) => await ScanStoragesAsync();

        /// <summary>Shows the listing of the given FTP folders: one folder with parent navigation
        /// (parentPath), or several side by side without it.</summary>
        private async Task LoadImagesAsync(List<string> paths, string label, string? parentPath)
        {
            // Cancelling the previous source stops the earlier load's listing and thumbnail loop,
            // so only the newest call fills the collections.
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            _loadCts = new CancellationTokenSource();
            var ct = _loadCts.Token;
            // _currentPath keeps the label for the final thumbnail status message.
            _currentPath = label;

            // The old cards, the selection and the filtered view are cleared together, so no
            // reference to a discarded item remains.
            _images.Clear();
            _selectedImage = null;    // its card is discarded with this listing
            _visibleImages.Clear();   // same for the search results before their cards are removed
            SetStatus($"Loading {label}...");

            // Show the listing immediately (thumbnails follow).
            if (parentPath != null)
                _images.Add(new StillsImageItem { Name = "..", RemotePath = parentPath, IsFolder = true, TileWidth = ThumbSizeSlider.Value });

            // Folders go into _images per path as they are listed, but images are only collected.
            // With several storages, every folder of every storage therefore comes before all the
            // images.
            var imageItems = new List<StillsImageItem>();
            foreach (var path in paths)
            {
                List<FtpFileInfo> files;
                try
                {
                    // The listing runs on a thread-pool thread.
                    var stopwatch = Stopwatch.StartNew();
                    // The token only stops the task if it is cancelled before it starts; the
                    // listing itself runs to the end, which is why cancellation is checked again
                    // below.
                    files = await Task.Run(() => GetFtpDirectoryListing(path), ct);
                    StillsDiagnostics.Write($"folder listed: {path} - {files.Count} item(s) in {stopwatch.ElapsedMilliseconds} ms");
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // A failing folder is skipped, and its error status is later overwritten by
                    // the image count.
                    SetStatus($"Error: {ex.Message}");
                    continue;
                }
                if (ct.IsCancellationRequested)
                    return;
                // Temporary folders are hidden. The natural order puts "img2" before "img10".
                foreach (var dir in files.Where(f => f.IsDirectory && !IsTempFolder(f.Name)).OrderBy(f => f.Name, NaturalStringComparer.Instance))
                {
                    _images.Add(new StillsImageItem
                    {
                        Name = dir.Name,
                        RemotePath = path.TrimEnd('/') + "/" + dir.Name,
                        IsFolder = true,
                        TileWidth = ThumbSizeSlider.Value
                    });
                }
                foreach (var file in files.Where(f => !f.IsDirectory).OrderBy(f => f.Name, NaturalStringComparer.Instance))
                {
                    // The extension is compared without its dot, so "photo.png" gives "png"; files
                    // whose extension is not in _imageExtensions do not appear.
                    string ext = Path.GetExtension(file.Name).TrimStart('.');
                    if (_imageExtensions.Contains(ext))
                    {
                        imageItems.Add(new StillsImageItem
                        {
                            Name = file.Name,
                            RemotePath = path.TrimEnd('/') + "/" + file.Name,
                            SizeBytes = file.Size,
                            TileWidth = ThumbSizeSlider.Value
                        });
                    }
                }
            }

            foreach (var item in imageItems)
                _images.Add(item);
            // RebuildTypeFilter ends by applying the search, which fills the visible cards.
            RebuildTypeFilter();
            SetStatus($"{imageItems.Count} image(s) in {label}. Loading thumbnails...");

            // Thumbnails download sequentially on a background thread; each one appears as it is ready.
            _thumbnailsLoading = true;
            // _thumbnailsLoading is set before the loop and cleared only by a load that was not
            // superseded.
            try
            {
                await LoadThumbnailsAsync(imageItems, ct);
            }
            finally
            {
                // A cancelled load leaves the flag alone, because the newer load that cancelled it
                // has already set it to true.
                if (!ct.IsCancellationRequested)
                    _thumbnailsLoading = false;
            }
        }

        private async Task LoadThumbnailsAsync(List<StillsImageItem> items, CancellationToken ct)
        {
            // Only successful thumbnails are counted, so the final message can show fewer than the
            // listed images.
            int loaded = 0;
            foreach (var item in items)
            {
                if (ct.IsCancellationRequested)
                    return;
                try
                {
                    var diagClock = Stopwatch.StartNew();
                    // The download runs on the thread pool, and the token is passed in so it can
                    // stop partway through a file.
                    byte[] data = await Task.Run(() => DownloadFtpFileToMemory(item.RemotePath, ct), ct);
                    long downloadMs = diagClock.ElapsedMilliseconds;
                    // A new listing may have started during the download; its thumbnail is then
                    // dropped.
                    if (ct.IsCancellationRequested)
                        return;
                    using var stream = new MemoryStream(data);
                    diagClock.Restart();
                    // Decoding to ThumbnailDecodeWidth keeps each bitmap small. The decode runs on
                    // whichever thread the await resumed on, and the diagnostic line records
                    // whether that was the UI thread.
                    var thumbnail = Bitmap.DecodeToWidth(stream, ThumbnailDecodeWidth, BitmapInterpolationMode.HighQuality);
                    StillsDiagnostics.Write($"thumbnail {item.Name}: {data.Length / 1024.0:0} KB, download {downloadMs} ms, " +
                                            $"shrink {diagClock.ElapsedMilliseconds} ms" + (Dispatcher.UIThread.CheckAccess() ? " (on the UI thread)" : ""));
                    // Thumbnail is bound to the card, so it is assigned on the UI thread.
                    await Dispatcher.UIThread.InvokeAsync(() => item.Thumbnail = thumbnail);
                    loaded++;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the whole loop, not just this item.
                    return;
                }
                catch (Exception)
                {
                    // Keep the placeholder; the listing is still complete.
                }
            }
            // A superseded load writes no final status, so it cannot overwrite the newer load's
            // message.
            if (!ct.IsCancellationRequested)
                SetStatus($"{loaded} thumbnail(s) loaded from {_currentPath}.");
        }

        /// <summary>Anonymous-FTP download of a file into memory (for the thumbnail decode).</summary>
        private byte[] DownloadFtpFileToMemory(string remotePath, CancellationToken ct)
        {
            // remotePath starts with "/", so the URL is the host followed directly by the path.
            var request = (FtpWebRequest)WebRequest.Create($"ftp://{_ftpHost}{remotePath}");
            request.Method = WebRequestMethods.Ftp.DownloadFile;
            request.Credentials = new NetworkCredential("anonymous", "");
            request.UseBinary = true;
            request.UsePassive = true;
            // Each request times out after 15000 ms, so one unresponsive file cannot block the
            // sequential loop forever.
            request.Timeout = 15000;

            using var response = (FtpWebResponse)request.GetResponse();
            using var stream = response.GetResponseStream();
            using var ms = new MemoryStream();
            var buffer = new byte[65536];
            int bytesRead;
            // The token is checked after each 64 KiB chunk; cancellation throws
            // OperationCanceledException, which the thumbnail loop treats as its end.
            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                ms.Write(buffer, 0, bytesRead);
            }
            return ms.ToArray();
        }

        // The listing parser lives in StillsLoader.
        private List<FtpFileInfo> GetFtpDirectoryListing(string path)
        {
            // The listing is synchronous, so callers on the UI thread wrap it in Task.Run.
            return StillsLoader.ListDirectory(_ftpHost, path);
        }

        // The button collapses the file browser to a narrow strip and expands it again,
        // restoring the remembered column widths.
        private void OnToggleBrowserClick(object? sender, RoutedEventArgs e)
        {
            // Columns 0, 1 and 2 are the browser, the splitter and the slots.
            var browserColumn = ColumnsGrid.ColumnDefinitions[0];
            var splitterColumn = ColumnsGrid.ColumnDefinitions[1];
            var slotsColumn = ColumnsGrid.ColumnDefinitions[2];

            if (BrowserPanel.IsVisible)
            {
                // The widths are saved before collapsing, so expanding restores the user's
                // splitter position.
                _browserColumnWidth = browserColumn.Width;
                _slotsColumnWidth = slotsColumn.Width;
                BrowserPanel.IsVisible = false;
                BrowserCollapsedStrip.IsVisible = true;
                BrowserSplitter.IsVisible = false;
                // MinWidth is dropped so the Auto column can shrink to the strip; 370 is restored
                // on expand.
                browserColumn.MinWidth = 0;
                browserColumn.Width = GridLength.Auto;
                splitterColumn.Width = new GridLength(8);
                slotsColumn.Width = new GridLength(1, GridUnitType.Star); // slots take what is left
            }
            else
            {
                BrowserCollapsedStrip.IsVisible = false;
                BrowserPanel.IsVisible = true;
                BrowserSplitter.IsVisible = true;
                browserColumn.MinWidth = 370;
                browserColumn.Width = _browserColumnWidth;
                splitterColumn.Width = new GridLength(10);
                slotsColumn.Width = _slotsColumnWidth;
            }
        }

        /// <summary>Fixed viewport height so the image fills the player width at 16:9 (plus the frame).</summary>
        private void UpdatePlayerViewHeight(double width)
        {
            // The 2 px frame is taken off before scaling to 16:9 and added back. A width of 322
            // gives 320 × 9 / 16 = 180, plus 2, which is 182; very small widths are held at 40.
            double viewHeight = Math.Max(40, Math.Round(Math.Max(0, width - 2) * 9.0 / 16.0) + 2);
            foreach (var player in _players)
                player.ViewHeight = viewHeight;
        }

        /// <summary>Once the pending still images are in place, ask the players for their state.</summary>
        private async void RequestPlayersAfterStillImages()
        {
            // The token of _imageCts is captured, so cancelling that source ends the wait and
            // skips the request.
            var ct = _imageCts.Token;
            // Give the first still image requests time to start.
            await Task.Delay(1000);
            var watch = Stopwatch.StartNew();
            // Polls every 300 ms while the image worker runs or images are queued, for at most two
            // minutes; after that the players are queried anyway.
            while ((_imageWorkerRunning || _pendingImages.Count > 0)
                   && !ct.IsCancellationRequested
                   && watch.Elapsed < TimeSpan.FromMinutes(2))
            {
                await Task.Delay(300);
            }
            if (!ct.IsCancellationRequested)
                RequestPlayers();
        }

        /// <summary>Asks the device for the state of each player.</summary>
        private void RequestPlayers()
        {
            // Does nothing while disconnected; replies arrive later through OnDeviceMessage.
            if (_viewModel == null || !_viewModel.IsConnected)
                return;
            // One get request goes out per player, such as
            // {"id":"mediaPlayer","type":"get","value":[1]}; the send task is not awaited.
            foreach (var player in _players)
                _ = _viewModel.SendJsonAsyncFromVm($"{{\"id\":\"mediaPlayer\",\"type\":\"get\",\"value\":[{player.Index}]}}");
        }

        private void UpdateBrowserToggleVisibility()
        {
            // The toggle appears only when DeviceType is 10, and then only on the player whose
            // Index is 1.
            bool supported = MultiSourceViewModel.DeviceType == 10;
            foreach (var player in _players)
            {
                player.ShowBrowserToggle = supported && player.Index == 1;
                player.RefreshTitle();
            }
        }

        private async void OnPlayerBrowserToggled(StillsPlayerItem player, bool browser)
        {
            if (_viewModel == null || !_viewModel.IsConnected)
            {
                SetStatus("Not connected to a GoStream device.");
                return;
            }
            // Browser mode always sends source 0. Switching back sends LastStill, so the
            // remembered still returns; the status shows LastStill + 1, so 0 is shown as "Still
            // 1".
            string value = browser ? $"[{player.Index},\"Browser\",0]" : $"[{player.Index},\"Still\",{player.LastStill}]";
            await _viewModel.SendJsonAsyncFromVm("{\"id\":\"mediaPlayer\",\"type\":\"set\",\"value\":" + value + "}");
            SetStatus(browser ? $"{player.Title}: Browser" : $"{player.Title}: Still {player.LastStill + 1}");
            // A short pause before re-querying lets the reported state include the change.
            await Task.Delay(150);
            RequestPlayers();
        }

        private void OnRefreshPlayersClick(object? sender, RoutedEventArgs e)
        {
            if (_viewModel == null || !_viewModel.IsConnected)
            {
                SetStatus("Not connected to a GoStream device.");
                return;
            }
            RequestPlayers();
        }

        private void OnDeviceMessage(GoStreamMessage msg)
        {
            // Only mediaPlayer messages matter; their value is flattened to index, type and
            // source.
            if (msg.Id != "mediaPlayer")
                return;
            var items = ProtocolBinder.Flatten(msg.Value);
            // At least three items and an integer index are required. A missing source becomes 0,
            // and an empty type is ignored.
            if (items.Count < 3 || SettingsHelpers.Int(items[0]) is not int index)
                return;
            string type = SettingsHelpers.Str(items[1]);
            int source = SettingsHelpers.Int(items[2]) ?? 0;
            if (type.Length == 0)
                return;
            // The message may arrive off the UI thread, so the bound player item is updated
            // through Post.
            Dispatcher.UIThread.Post(() => ApplyPlayer(index, type, source));
        }

        private void ApplyPlayer(int index, string type, int source)
        {
            var player = _players.FirstOrDefault(p => p.Index == index);
            if (player == null)
                return;
            bool still = string.Equals(type, "Still", StringComparison.OrdinalIgnoreCase);
            // In Still mode the source is a slot DeviceIndex and is resolved to its slot; other
            // modes get no slot. An unknown player index is ignored.
            var slot = still ? _slots.FirstOrDefault(s => s.DeviceIndex == source) : null;
            player.Set(type, source, slot);
        }

        /// <summary>Sends one still slot to a player.</summary>
        private async void SendSlotToPlayer(StillSlotItem slot, int playerIndex)
        {
            if (_viewModel == null || !_viewModel.IsConnected)
            {
                SetStatus("Not connected to a GoStream device.");
                return;
            }
            if (!slot.IsLoaded)
            {
                SetStatus($"Slot {slot.Number} is empty.");
                return;
            }
            // playerIndex is used both as a position in _players and as the index in the message,
            // and out-of-range values are ignored.
            if (playerIndex < 0 || playerIndex >= _players.Count)
                return;

            var player = _players[playerIndex];
            // In browser mode nothing is sent; the still is remembered for when the player is
            // switched back.
            if (player.IsBrowser)
            {
                // The player stays in "Browser" mode - the panel remembers the still for the switch back.
                player.RememberStill(slot.DeviceIndex);
                SetStatus($"{player.Title} shows the Browser: slot {slot.Number} ({slot.ShortName}) " +
                          "is shown when the Browser is switched off.");
                return;
            }
            // For example, slot DeviceIndex 3 sent to player 0 sends value [0,"Still",3]; the
            // state is re-queried after the same short pause as the toggle.
            await _viewModel.SendJsonAsyncFromVm($"{{\"id\":\"mediaPlayer\",\"type\":\"set\",\"value\":[{playerIndex},\"Still\",{slot.DeviceIndex}]}}");
            SetStatus($"Slot {slot.Number} ({slot.ShortName}) → {player.Title}");
            await Task.Delay(150);
            RequestPlayers();
        }

        /// <summary>Alt/Opt + click sends the still card under the pointer to a player (left = left).</summary>
        private void OnSlotPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not Control { DataContext: StillSlotItem slot })
                return;
            var props = e.GetCurrentPoint(this).Properties;
            // Alt with the left button sends the slot to player 0, and Alt with the right button
            // to player 1; other buttons leave the event unhandled.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Alt))
            {
                if (props.IsLeftButtonPressed)
                    SendSlotToPlayer(slot, 0);
                else if (props.IsRightButtonPressed)
                    SendSlotToPlayer(slot, 1);
                else
                    return;
                e.Handled = true;
                // Clearing the press state keeps an Alt-click from also arming a drag.
                ResetSlotPressState();
                return;
            }
            // Only a left press on a loaded slot records a press, since empty slots have nothing
            // to send.
            if (!props.IsLeftButtonPressed || !slot.IsLoaded)
                return;
            // The press point, slot and event arguments are kept while _isSlotDragging is cleared;
            // release resets them all.
            _slotPressPoint = e.GetPosition(this);
            _slotPressItem = slot;
            _slotPressEventArgs = e;
            _isSlotDragging = false;
        }

        private void OnSlotPointerReleased(object? sender, PointerReleasedEventArgs e) => ResetSlotPressState();

        private void ResetSlotPressState()
        {
            _slotPressPoint = null;
            _slotPressItem = null;
            _slotPressEventArgs = null;
            _isSlotDragging = false;
        }

        /// <summary>
        /// The drag payload carries the slot's DeviceIndex as invariant-culture text under
        /// StillSlotFormat; missing or non-numeric data gives null.
        /// </summary>
        private int? DraggedSlotIndex(DragEventArgs e)
            => int.TryParse(e.DataTransfer?.TryGetValue(StillSlotFormat), NumberStyles.Integer, CultureInfo.InvariantCulture, out int index)
                ? index : null;

        private void OnPlayerDragOver(object? sender, DragEventArgs e)
        {
            // Only slot drags are accepted, as Copy; any other data gets None and no highlight.
            e.Handled = true;
            bool slotDrag = DraggedSlotIndex(e) != null;
            e.DragEffects = slotDrag ? DragDropEffects.Copy : DragDropEffects.None;
            if (sender is Control { DataContext: StillsPlayerItem player })
                player.IsDropTarget = slotDrag;
        }

        private void OnPlayerDragLeave(object? sender, DragEventArgs e)
        {
            // Leaving the player removes the drop highlight set during drag-over.
            if (sender is Control { DataContext: StillsPlayerItem player })
                player.IsDropTarget = false;
        }

        private void OnPlayerDrop(object? sender, DragEventArgs e)
        {
            e.Handled = true;
            if (sender is not Control { DataContext: StillsPlayerItem player })
                return;
            // The highlight is cleared before the payload is checked, so it cannot remain after a
            // rejected drop.
            player.IsDropTarget = false;
            if (DraggedSlotIndex(e) is not int index)
                return;
            // The slot is found by its DeviceIndex; an unknown index drops nothing.
            var slot = _slots.FirstOrDefault(s => s.DeviceIndex == index);
            if (slot != null)
                SendSlotToPlayer(slot, player.Index);
        }

        // --- Image cards: selection and drag (card -> slot) ---

        private void OnImagePointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not Control { DataContext: StillsImageItem item })
                return;
            // Only a left press is recorded; other buttons leave the previous press state in
            // place.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;
            // The press point, item and event arguments are kept while _isDragging is cleared, so
            // the release can tell a click from a drag.
            _pressPoint = e.GetPosition(this);
            _pressItem = item;
            _pressEventArgs = e;
            _isDragging = false;
        }

        private void OnImagePointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            // A short press without a drag selects the file, or deselects it when it is already selected.
            if (!_isDragging)
            {
                // Folders are never selected. Pressing the selected image again deselects it.
                if (_pressItem is { IsFolder: false })
                    SelectImage(ReferenceEquals(_pressItem, _selectedImage) ? null : _pressItem);
            }
            // The press state is cleared on every release, whether or not a drag took place.
            ResetPressState();
        }

        private void SelectImage(StillsImageItem? item)
        {
            // At most one card has IsSelected set: the old one is cleared before the new one is
            // marked.
            if (_selectedImage != null)
                _selectedImage.IsSelected = false;
            _selectedImage = item;
            if (_selectedImage != null)
                _selectedImage.IsSelected = true;
        }

        private bool MatchesSearch(StillsImageItem item)
        {
            if (item.IsFolder)
                return true;   // folders stay for navigation
            // The type filter compares TypeText ignoring case; the AllTypes entry or no selection
            // lets every type through.
            string? selectedType = TypeFilterCombo.SelectedItem as string;
            if (selectedType is { } f && f != AllTypes && !string.Equals(item.TypeText, f, StringComparison.OrdinalIgnoreCase))
                return false;
            // An empty needle matches everything; otherwise it may occur in the name or the type,
            // so "png" also matches every PNG file.
            string needle = (SearchBox.Text ?? "").Trim();
            return needle.Length == 0
                   || item.Name.Contains(needle, StringComparison.OrdinalIgnoreCase)
                   || item.TypeText.Contains(needle, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Rebuilds the visible card list from the loaded listing and the search box.</summary>
        private void ApplySearch()
        {
            // The visible list is rebuilt from scratch in the order of _images.
            _visibleImages.Clear();
            foreach (var item in _images.Where(MatchesSearch))
                _visibleImages.Add(item);
            // A selection hidden by the filter is dropped, so no invisible card stays selected.
            if (_selectedImage != null && !_visibleImages.Contains(_selectedImage))
                SelectImage(null);
            bool filtering = (SearchBox.Text ?? "").Trim().Length > 0
                             || (TypeFilterCombo.SelectedItem is string f && f != AllTypes);
            // The count appears only while a search or type filter is active, and folders are left
            // out of both numbers.
            if (filtering)
                SetStatus($"Showing {_visibleImages.Count(i => !i.IsFolder)} of {_images.Count(i => !i.IsFolder)} images");
        }

        /// <summary>
        /// Rebuilds the type filter list from the distinct file types of the loaded listing, keeping the
        /// current selection when that type is still present and "All types" otherwise, then applies
        /// the search.
        /// </summary>
        private void RebuildTypeFilter()
        {
            // The old selection is read before ItemsSource is replaced, because replacing it can
            // clear the selection.
            string? previous = TypeFilterCombo.SelectedItem as string;
            var list = new List<string> { AllTypes };
            list.AddRange(_images.Select(i => i.TypeText).Where(t => t.Length > 0)
                                 .Distinct(StringComparer.OrdinalIgnoreCase)
                                 .OrderBy(t => t, StringComparer.OrdinalIgnoreCase));
            // The flag keeps OnTypeFilterChanged from applying the search during the swap;
            // ApplySearch runs once at the end.
            _rebuildingTypeFilter = true;
            try
            {
                TypeFilterCombo.ItemsSource = list;
                // The previous type is kept if the new listing still has it; otherwise the
                // selection falls back to AllTypes.
                TypeFilterCombo.SelectedItem = previous != null && list.Contains(previous) ? previous : (object)AllTypes;
            }
            finally
            {
                _rebuildingTypeFilter = false;
            }
            ApplySearch();
        }

        private void OnSearchChanged(object? sender, TextChangedEventArgs e) => ApplySearch();

        private void OnTypeFilterChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (!_rebuildingTypeFilter)
                ApplySearch();
        }

        private void OnClearSearchClick(object? sender, RoutedEventArgs e)
        {
            // Both changes go through their change handlers, each of which applies the search
            // again.
            SearchBox.Text = "";
            TypeFilterCombo.SelectedItem = AllTypes;
        }
    }
}
