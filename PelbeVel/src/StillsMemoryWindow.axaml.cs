/*
 * Drives a window that lists image folders on the device's storage and mirrors the switcher's
 * still slots with downloaded images. The constructor builds the slot and player collections and
 * subscribes to view-model and device events, posting most callbacks to the UI thread; the Closed
 * handler undoes each subscription and cancels the token sources. A still-info reply passes
 * through ApplyStillInfo to QueueSlotImage, which fills the shared _pendingImages map that a
 * single RunSlotImageWorker loop drains. A written image sets the slot's ExpectedName, so only a
 * reply naming that file settles the slot, and ScheduleSlotRecheck polls until one does. Opening
 * the window requests players and slot info, then scans the storages.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelbeVel.Controls;

namespace PelbeVel
{
    public partial class StillsMemoryWindow : Window
    {
        // Stills pressed and released within this distance are treated as a
        // normal click; beyond it the gesture becomes a drag.
        private const double DragThreshold = 4;

        /// <summary>
        /// Target widths in pixels for Bitmap.DecodeToWidth, which scales the height to keep the
        /// aspect ratio; slot images are decoded at 640 both in the worker and in
        /// ApplyLoadedImagesAsync.
        /// </summary>
        private const int ThumbnailDecodeWidth = 320;
        private const int SlotDecodeWidth = 640;

        // Name of the folder an image is staged in on the storage.
        private const string TempFolderName = "vutmp";

        /// <summary>
        /// Polling interval for the slot-image worker and the recheck loop while a still sequence
        /// is running.
        /// </summary>
        private const int UploadPauseMs = 500;
        private const int UploadRetryDelayMs = 2000;

        /// <summary>
        /// Device address given to the constructor; the parameterless constructor leaves it empty.
        /// </summary>
        private readonly string _ftpHost;
        private readonly MainViewModel _viewModel;
        private readonly ObservableCollection<StillsStorageItem> _storages = new();
        /// <summary>
        /// _images holds every image of the loaded folder and _visibleImages the subset bound to
        /// ImageList; the thumbnail slider walks _images, so filtered-out items also get the new
        /// width.
        /// </summary>
        private readonly ObservableCollection<StillsImageItem> _images = new();
        private readonly ObservableCollection<StillsImageItem> _visibleImages = new();
        /// <summary>
        /// One item per still slot, created once in the constructor from
        /// DeviceCapabilities.Current.StillSlotCount.
        /// </summary>
        private readonly ObservableCollection<StillSlotItem> _slots = new();

        private const string AllTypes = "All types";
        private bool _rebuildingTypeFilter; // true while the file type filter is being rebuilt
        private StillsStorageItem _currentStorage;
        private string _currentFolderPath;
        private StillsImageItem _selectedImage;
        private bool _isUploading; // true while images are being written to the storage
        private string _currentPath = string.Empty;
        // Incremented by each storage scan; an older scan stops once a newer one has started.
        private int _scanGeneration;

        // Cancels the currently displayed folder load.
        private CancellationTokenSource _loadCts;
        private bool _thumbnailsLoading;

        /// <summary>
        /// Handlers are kept in fields so the Closed handler can unsubscribe the same delegate
        /// instances; a new lambda would not match the subscribed one.
        /// </summary>
        private Action<int, string> _stillInfoHandler;
        private Action _storageListHandler;
        private Action<int, string> _slotChangedHandler;

        // Drag of an image tile, one active gesture at a time.
        private Point? _pressPoint;
        private StillsImageItem _pressItem;
        private PointerPressedEventArgs _pressEventArgs;
        private bool _isDragging;

        private const int PlayerCount = 2;
        private readonly ObservableCollection<StillsPlayerItem> _players = new();
        private Action<GoStreamMessage> _deviceMessageHandler;
        private Action _deviceChangedHandler;

        private const int BrowserTogglePlayerIndex = 1;

        // Drag of a slot, one active gesture at a time.
        private Point? _slotPressPoint;
        private StillSlotItem _slotPressItem;
        private PointerPressedEventArgs _slotPressEventArgs;
        private bool _isSlotDragging;

        // Widths of the two resizable columns. Kept so collapsing and
        // re-expanding a column restores its width.
        private GridLength _browserColumnWidth = new(1, GridUnitType.Star);
        private GridLength _slotsColumnWidth = new(1, GridUnitType.Star);

        // Slots whose image is being fetched, keyed by GoStream slot
        // index; the latest name of each slot replaces older entries.
        private readonly Dictionary<int, string> _pendingImages = new();

        // Stops the background fetch of slot images; cancelled when
        // this window closes.
        private CancellationTokenSource _imageCts = new();
        /// <summary>
        /// Keeps the worker single: RunSlotImageWorker returns at once while this is set, and the
        /// running loop also picks up entries added to _pendingImages later.
        /// </summary>
        private bool _imageWorkerRunning;

        // True after no usable image reply arrived; stops asking the device
        // until the slot images are refreshed.
        private bool _slotImagesUnavailable;

        // The worker holds back whenever this count is above zero.
        private int _holdImageDownloads;

        // Stills currently being sent to the device; cancelled when this
        // window closes.
        private CancellationTokenSource _stillLoadCts;

        /// <summary>
        /// With an empty host and a null view model, every device-related step below is skipped.
        /// </summary>
        public StillsMemoryWindow() : this(string.Empty, null) { }

        public StillsMemoryWindow(string ipAddress, MainViewModel viewModel)
        {
            InitializeComponent();

            _ftpHost = ipAddress;
            _viewModel = viewModel;

            StorageButtons.ItemsSource = _storages;
            ImageList.ItemsSource = _visibleImages;
            RebuildTypeFilter();

            // Slot numbers are 1-based, and each tile starts at the slider's current size so it
            // matches before the slider moves.
            for (int number = 1; number <= DeviceCapabilities.Current.StillSlotCount; number++)
            {
                _slots.Add(new StillSlotItem { Number = number, TileWidth = SlotSizeSlider.Value });
            }
            SlotList.ItemsSource = _slots;

            // Each player subscribes to BrowserToggled here; the Closed handler unsubscribes it
            // and calls Detach.
            for (int i = 0; i < PlayerCount; i++)
            {
                var player = new StillsPlayerItem { Index = i };
                player.BrowserToggled += OnPlayerBrowserToggled;
                _players.Add(player);
            }
            PlayerList.ItemsSource = _players;
            UpdateBrowserToggleVisibility();

            // The visibility update is posted to the UI thread rather than run on the thread that
            // raises Changed.
            _deviceChangedHandler = () => Dispatcher.UIThread.Post(UpdateBrowserToggleVisibility);
            DeviceCapabilities.Changed += _deviceChangedHandler;

            // Player views follow the width of the player area.
            PlayerScroll.SizeChanged += (_, e) => UpdatePlayerViewHeight(e.NewSize.Width);

            // The mouse wheel steps the slot number of the slot selection box.
            SlotBox.AddHandler(PointerWheelChangedEvent, OnSlotBoxWheel, RoutingStrategies.Tunnel,
                handledEventsToo: false);

            // Without a view model no device events are wired, and the null checks in the Closed
            // handler skip the matching unsubscriptions.
            if (_viewModel != null)
            {
                _stillInfoHandler = (index, path) =>
                    Dispatcher.UIThread.Post(() => ApplyStillInfo(index, path));
                _viewModel.StillInfoReceived += _stillInfoHandler;

                // The slot-change subscription exists only if StillImages is present at
                // construction time.
                if (_viewModel.StillImages != null)
                {
                    _slotChangedHandler = (index, name) =>
                        Dispatcher.UIThread.Post(() => OnSlotImageInvalidated(index, name));
                    _viewModel.StillImages.SlotChanged += _slotChangedHandler;
                }

                _storageListHandler = () =>
                    Dispatcher.UIThread.Post(OnStorageListChanged);
                _viewModel.Settings.AvailableStorageDevicesChanged += _storageListHandler;

                // Unlike the other handlers, this one calls OnDeviceMessage directly and does not
                // post to the UI thread.
                _deviceMessageHandler = OnDeviceMessage;
                _viewModel.DeviceMessageReceived += _deviceMessageHandler;
            }

            // Cancelling _imageCts ends RunSlotImageWorker at its next check and makes a pending
            // ScheduleSlotRecheck return without sending a request.
            Closed += (_, _) =>
            {
                _loadCts?.Cancel();
                _loadCts?.Dispose();
                _loadCts = null;
                _stillLoadCts?.Cancel();
                if (_viewModel != null && _stillInfoHandler != null)
                    _viewModel.StillInfoReceived -= _stillInfoHandler;
                _imageCts.Cancel();
                if (_viewModel?.StillImages != null && _slotChangedHandler != null)
                    _viewModel.StillImages.SlotChanged -= _slotChangedHandler;
                if (_viewModel != null && _storageListHandler != null)
                    _viewModel.Settings.AvailableStorageDevicesChanged -= _storageListHandler;
                if (_viewModel != null && _deviceMessageHandler != null)
                    _viewModel.DeviceMessageReceived -= _deviceMessageHandler;
                if (_deviceChangedHandler != null) DeviceCapabilities.Changed -= _deviceChangedHandler;
                foreach (var player in _players)
                {
                    player.BrowserToggled -= OnPlayerBrowserToggled;
                    player.Detach();
                }
            };

            // Device requests go out before the storage scan is awaited, so their replies reach
            // ApplyStillInfo through the dispatcher while the scan runs.
            Opened += async (_, _) =>
            {
                RequestPlayers();
                RequestAllStillInfo();
                RequestPlayersAfterStillImages();
                await ScanStoragesAsync();
            };

            // If the loader's current MaxInFlight is not one of the offered choices, the combo
            // shows 4.
            InFlightCombo.ItemsSource = InFlightChoices;
            InFlightCombo.SelectedItem = InFlightChoices.Contains(StillsLoader.MaxInFlight)
                ? StillsLoader.MaxInFlight
                : 4;

            // Start or stop the diagnostic log. It records all still-image
            // transfer traffic until switched off, so it can be attached to a
            // bug report as a file.
            DiagnosticToggle.IsChecked = StillsDiagnostics.Enabled;
            DiagnosticToggle.PropertyChanged += (_, e) =>
            {
                // A change that already matches the log state is ignored, so resetting the toggle
                // after a failed start causes no second action.
                if (e.Property != CustomToggle.IsCheckedProperty ||
                    e.NewValue is not bool enabled || enabled == StillsDiagnostics.Enabled)
                {
                    return;
                }
                if (!enabled)
                {
                    // Capture the path before Stop clears it.
                    string savedPath = StillsDiagnostics.FilePath;
                    StillsDiagnostics.Stop();
                    SetStatus($"Diagnostic log stopped. Send this file for troubleshooting: {savedPath}");
                    return;
                }
                // Start returns null on success and an error text otherwise; on failure the toggle
                // is switched back off.
                string failure = StillsDiagnostics.Start();
                if (failure != null)
                {
                    DiagnosticToggle.IsChecked = false;
                    SetStatus($"The diagnostic log cannot be started: {failure}");
                    return;
                }
                SetStatus($"Diagnostic log is on: {StillsDiagnostics.FilePath}. Do the slow Load all, then switch it off.");
            };
        }

        /// <summary>
        /// Asks the device for the still in every slot; each reply comes back through
        /// StillInfoReceived to ApplyStillInfo on the UI thread.
        /// </summary>
        private void RequestAllStillInfo()
        {
            if (_viewModel == null) return;
            foreach (var slot in _slots) _viewModel.RequestGetStill(slot.DeviceIndex);
        }

        /// <summary>
        /// Applies a device reply naming the file now in one slot, identified by device index.
        /// </summary>
        private void ApplyStillInfo(int deviceIndex, string path)
        {
            var slot = _slots.FirstOrDefault(s => s.DeviceIndex == deviceIndex);
            if (slot == null) return;

            // While a write is pending, only a reply naming exactly the
            // written image settles the slot; anything else is checked again.
            if (slot.ExpectedName != null)
            {
                if (!StillImageService.SameName(path, slot.ExpectedName))
                {
                    ScheduleSlotRecheck(slot);
                    return;
                }
                slot.ExpectedName = null;
                slot.RecheckCount = 0;
            }

            // An empty or whitespace path means the slot is empty; all name and image state is
            // cleared, so a later image in this slot starts fresh.
            if (string.IsNullOrWhiteSpace(path))
            {
                slot.ShortName = "-";
                slot.ToolTipText = "Empty";
                slot.IsLoaded = false;
                slot.CurrentName = null;
                slot.ImageName = null;
                slot.ProvisionalName = null;
                slot.Image = null;
                return;
            }

            // The short name is the file name without its extension, so 'stills/logo.png' shows as
            // 'logo'. QueueSlotImage skips the slot when that file is already shown.
            slot.ShortName = Path.GetFileNameWithoutExtension(path);
            slot.ToolTipText = path;
            slot.IsLoaded = true;
            slot.CurrentName = path;
            QueueSlotImage(slot);
        }

        /// <summary>
        /// Records the slot's current name as pending and starts the worker if it is idle.
        /// </summary>
        private void QueueSlotImage(StillSlotItem slot)
        {
            // Stop asking once the GoStream showed it has no image service;
            // the slot shows its empty state instead.
            if (_viewModel?.StillImages == null || _slotImagesUnavailable || slot.CurrentName == null)
            {
                return;
            }

            // Already decoded (or being decoded) for exactly this file.
            if (StillImageService.SameName(slot.ImageName, slot.CurrentName)) return;

            // Only an image provisionally showing this name stays; any other is dropped.
            if (slot.Image != null && !StillImageService.SameName(slot.ProvisionalName, slot.CurrentName))
            {
                slot.Image = null;
                slot.ProvisionalName = null;
            }

            // Keyed by device index, so repeated replies for one slot collapse to the latest name:
            // replies 'a' then 'b' leave only 'b' queued.
            _pendingImages[slot.DeviceIndex] = slot.CurrentName;
            RunSlotImageWorker();
        }

        // Downloads the pending slot images one at a time, holding back
        // while a still sequence or a stills list load is running; stops for
        // good once the GoStream shows it has no image service.
        private async void RunSlotImageWorker()
        {
            var service = _viewModel?.StillImages;
            if (_imageWorkerRunning || service == null) return;
            _imageWorkerRunning = true;

            // The token is read once, so every await in this run stops when the window closes.
            var ct = _imageCts.Token;
            int downloaded = 0;     // slot images received by this worker
            int failedInRow = 0;    // consecutive failed attempts
            try
            {
                while (_pendingImages.Count > 0 && !ct.IsCancellationRequested)
                {
                    // Polls every UploadPauseMs while a sequence runs or a hold is active, then
                    // resumes with whatever is pending at that point.
                    while ((StillsLoader.IsSequenceRunning || _holdImageDownloads > 0) &&
                           !ct.IsCancellationRequested)
                    {
                        SlotImagesStatus.Text = "Images: waiting for the load to finish…";
                        await Task.Delay(UploadPauseMs);
                    }
                    if (ct.IsCancellationRequested) break;

                    // The lowest device index goes first, so slots fill in order. The entry is
                    // removed before the await, so a newer name queued during the download adds
                    // the key again.
                    var (index, name) = _pendingImages
                        .OrderBy(p => p.Key)
                        .Select(p => (p.Key, p.Value))
                        .First();
                    _pendingImages.Remove(index);

                    var slot = _slots.FirstOrDefault(s => s.DeviceIndex == index);
                    // Skipped when the slot is gone, its name has changed since it was queued, or
                    // that file is already decoded.
                    if (slot == null || slot.CurrentName != name || StillImageService.SameName(slot.ImageName, name))
                    {
                        continue;
                    }

                    SlotImagesStatus.Text = $"Downloading images… slot {slot.Number}" +
                                            (_pendingImages.Count > 0 ? $" ({_pendingImages.Count} left)" : "");

                    byte[] png;
                    try
                    {
                        // A null result counts as a failed attempt; cancellation ends the worker,
                        // and the finally block still resets the running flag.
                        png = await service.DownloadAsync(index, name, ct);
                    }
                    catch (OperationCanceledException) { return; }

                    // ImageName is set even when the download fails, so QueueSlotImage does not
                    // queue the same file again until a refresh clears it.
                    slot.ImageName = name;
                    if (png == null)
                    {
                        failedInRow++;
                        // The image service is given up only if the first two attempts both fail.
                        // Fail, fail stops the worker, while success, fail, fail keeps going
                        // because downloaded is already 1.
                        if (failedInRow < 2 || downloaded != 0) continue;

                        _slotImagesUnavailable = true;
                        _pendingImages.Clear();
                        SlotImagesStatus.Text = "No images received from the GoStream";
                        return;
                    }

                    failedInRow = 0;
                    Bitmap bitmap = null;
                    try
                    {
                        // Decoding runs on the thread pool. A decode error leaves bitmap null, so
                        // the slot image is left as it was and the loop continues.
                        bitmap = await Task.Run(() =>
                        {
                            using var ms = new MemoryStream(png);
                            return Bitmap.DecodeToWidth(ms, SlotDecodeWidth, BitmapInterpolationMode.HighQuality);
                        }, ct);
                    }
                    catch (OperationCanceledException) { return; }
                    catch (Exception) { }

                    // A quick handoff could replace the name while the bytes
                    // were being fetched — only a current slot value is a
                    // usable result.
                    if (bitmap != null && slot.CurrentName == name)
                    {
                        slot.Image = bitmap;
                        slot.ProvisionalName = null;
                    }
                    // Counts every non-null download, even one that did not decode.
                    downloaded++;
                }
            }
            finally
            {
                // A cancelled load clears the queue from the UI thread, so the
                // message is cleared only once the worker has really stopped.
                _imageWorkerRunning = false;
                // When the service was found unavailable, its message stays in place instead of
                // being cleared.
                if (!ct.IsCancellationRequested && _pendingImages.Count == 0 && !_slotImagesUnavailable)
                {
                    SlotImagesStatus.Text = "";
                }
            }
        }

        private void OnRemoveSlotClick(object sender, RoutedEventArgs e)
        {
            // Marked handled first, so the click is not routed on to the tile underneath.
            e.Handled = true;
            if (sender is not Control { DataContext: StillSlotItem slot }) return;

            if (_viewModel == null || !_viewModel.IsConnected)
            {
                SetStatus("Not connected to a GoStream device.");
                return;
            }

            // Removal is refused while images are being uploaded or a still sequence runs.
            if (_isUploading || StillsLoader.IsSequenceRunning)
            {
                SetStatus("A load is running. Wait for it to finish, or press Cancel.");
                return;
            }

            // The old name is captured before the slot is cleared for the log and status text; the
            // slot is emptied locally without waiting for a reply.
            string oldName = slot.CurrentName;
            _viewModel.RequestRemoveStill(slot.DeviceIndex);
            slot.ShortName = "-";
            slot.ToolTipText = "Empty";
            slot.IsLoaded = false;
            slot.CurrentName = null;
            slot.ImageName = null;
            slot.ProvisionalName = null;
            slot.Image = null;
            StillsDiagnostics.Write($"REMOVE: slot {slot.Number} ({oldName})");
            SetStatus($"Slot {slot.Number} cleared" + (string.IsNullOrEmpty(oldName) ? "." : $" ({oldName})."));
        }

        // Re-reads every slot and re-downloads the images, for when the
        // cached copies are suspect.
        private void OnRefreshSlotImagesClick(object sender, RoutedEventArgs e)
        {
            if (_viewModel?.StillImages == null)
            {
                SetStatus("Not connected to a GoStream device.");
                return;
            }
            // Clearing the cache and _slotImagesUnavailable lets the worker try again after it
            // gave up. Resetting ImageName stops QueueSlotImage from treating the slots as already
            // decoded.
            _viewModel.StillImages.ClearCache();
            _slotImagesUnavailable = false;
            foreach (var slot in _slots)
            {
                slot.ImageName = null;
                slot.ProvisionalName = null;
                slot.Image = null;
            }
            RequestAllStillInfo();
        }

        // An image was written into this slot: the file behind the slot
        // image has changed, so the slot waits for the new name.
        private void OnSlotImageInvalidated(int deviceIndex, string name)
        {
            var slot = _slots.FirstOrDefault(s => s.DeviceIndex == deviceIndex);
            if (slot == null) return;

            // From here ApplyStillInfo accepts only a reply naming this file and schedules
            // rechecks for any other reply.
            slot.ExpectedName = name;
            slot.RecheckCount = 0;
            // An image already showing this name, decoded or provisional, is kept, so the tile is
            // not blanked.
            if (slot.Image != null &&
                (StillImageService.SameName(slot.ImageName, name) || StillImageService.SameName(slot.ProvisionalName, name)))
            {
                return;
            }

            slot.ProvisionalName = null;
            slot.ImageName = null;
            slot.Image = null;
        }

        /// <summary>
        /// Delays and re-requests a slot whose reply did not name the expected file. RecheckPending
        /// keeps one recheck per slot outstanding, and mismatches that arrive while it waits are
        /// dropped.
        /// </summary>
        private async void ScheduleSlotRecheck(StillSlotItem slot)
        {
            if (slot.RecheckPending || _viewModel == null) return;

            slot.RecheckPending = true;
            try
            {
                // Waits one second, then keeps waiting while a sequence runs, unless the window
                // has closed.
                await Task.Delay(1000);
                while (StillsLoader.IsSequenceRunning && !_imageCts.IsCancellationRequested)
                {
                    await Task.Delay(UploadPauseMs);
                }
            }
            finally
            {
                slot.RecheckPending = false;
            }

            // If the expected name has been consumed or cleared in the meantime
            // there is nothing left to verify.
            if (_imageCts.IsCancellationRequested || slot.ExpectedName == null) return;

            // Each recheck counts. The 21st gives up and clears ExpectedName, so the reply it
            // requests is accepted whatever it names.
            slot.RecheckCount++;

            // After 20 tries stop waiting for the written name.
            if (slot.RecheckCount > 20)
            {
                slot.ExpectedName = null;
                slot.RecheckCount = 0;
            }

            _viewModel.RequestGetStill(slot.DeviceIndex);
        }

        /// <summary>
        /// Updates slots after a load, using the first result.Sent items. Unconfirmed slots are
        /// re-read, and the others take bytes or a bitmap from source.
        /// </summary>
        private async Task ApplyLoadedImagesAsync(List<StillsLoader.StillLoadItem> items, StillsLoader.StillLoadResult result,
            Func<StillsLoader.StillLoadItem, Task<(Bitmap Bitmap, byte[] Bytes)>> source)
        {
            if (result == null) return;

            // Only items that were actually sent are touched: 5 items with Sent 3 update the first
            // three.
            var sent = items.Take(result.Sent).ToList();
            foreach (var item in sent)
            {
                var slot = _slots.FirstOrDefault(s => s.DeviceIndex == item.DeviceIndex);
                if (slot == null) continue;
                // Unconfirmed holds slot numbers, while the slot lookup above uses the device
                // index.
                if (result.Unconfirmed.Contains(item.SlotNumber))
                {
                    // The slot did not confirm its still: re-read the slot.
                    slot.ExpectedName = null;
                    _viewModel?.RequestGetStill(item.DeviceIndex);
                    continue;
                }
                // Without a source, confirmed slots keep their current image and wait for the next
                // still-info reply.
                if (source == null) continue;

                (Bitmap Bitmap, byte[] Bytes) known;
                try
                {
                    // A failing source skips only this item, and the remaining slots are still
                    // applied.
                    known = await source(item);
                }
                catch (Exception)
                {
                    continue;
                }

                if (known.Bytes != null)
                {
                    // The bytes go into the image cache under this slot and name and are then
                    // decoded. Setting ImageName stops the worker from downloading the same file
                    // again.
                    _viewModel?.StillImages?.Put(item.DeviceIndex, item.Name, known.Bytes);
                    var bitmap = await Task.Run(() =>
                    {
                        using var ms = new MemoryStream(known.Bytes);
                        return Bitmap.DecodeToWidth(ms, SlotDecodeWidth, BitmapInterpolationMode.HighQuality);
                    });
                    slot.Image = bitmap;
                    slot.ImageName = item.Name;
                    slot.ProvisionalName = null;
                }
                else if (known.Bitmap != null)
                {
                    // With only a bitmap, it is shown provisionally; ProvisionalName lets
                    // QueueSlotImage keep it on screen while the real image is fetched.
                    slot.Image = known.Bitmap;
                    slot.ProvisionalName = item.Name;
                }
            }
        }

        // Mouse wheel over the slot selection box nudges the slot: 1 by a wheel
        // click, 5 with Shift, 10 with Ctrl -- and the control's own limits clamp
        // the result. The wheel is handled at the tunnel stage.
        private void OnSlotBoxWheel(object sender, PointerWheelEventArgs e)
        {
            if (!SlotBox.IsEnabled) return;
            int step = 1;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) step = 5;
            else if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) step = 10;
            // Any delta that is not positive counts as a step down.
            int direction = e.Delta.Y > 0 ? 1 : -1;
            decimal minimum = SlotBox.Minimum, maximum = SlotBox.Maximum;
            // A null value starts from the minimum, so Shift with the wheel up on an empty box
            // with minimum 1 gives 6.
            decimal current = SlotBox.Value ?? minimum;
            SlotBox.Value = Math.Clamp(current + direction * step, minimum, maximum);
            e.Handled = true;
        }

        /// <summary>
        /// Applies the new thumbnail width to every image, visible or filtered out.
        /// </summary>
        private void OnThumbSizeChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            foreach (var item in _images)
            {
                item.TileWidth = e.NewValue;
            }
        }

        private void OnSlotSizeChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            foreach (var slot in _slots)
            {
                slot.TileWidth = e.NewValue;
            }
        }

        /// <summary>
        /// Writes directly on the UI thread and posts from any other thread, so callers on worker
        /// threads can use it.
        /// </summary>
        private void SetStatus(string text)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                StatusText.Text = text;
                return;
            }
            Dispatcher.UIThread.Post(() => StatusText.Text = text);
        }

        // Refresh only when the set of storage devices actually changed.
        private async void OnStorageListChanged()
        {
            if (_viewModel == null) return;

            // Empty device names are dropped and names are compared ignoring case, so 'USB1' and
            // 'usb1' count as one device.
            var available = _viewModel.Settings.AvailableStorageDevices
                .Where(d => !string.IsNullOrEmpty(d))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var shown = _storages
                .Select(s => s.FolderName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (available.SetEquals(shown)) return;

            SetStatus("Storage devices changed, refreshing...");
            await Task.Delay(1000);
            await ScanStoragesAsync();
        }

        /// <summary>
        /// Rebuilds the storage list from scratch, resets all browser state before searching, and
        /// then loads folders from what it finds.
        /// </summary>
        private async Task ScanStoragesAsync()
        {
            int generation = ++_scanGeneration;
            SetStatus("Scanning storage devices...");
            _storages.Clear();
            _images.Clear();
            _selectedImage = null;
            RebuildTypeFilter();
            _currentPath = string.Empty;
            _currentStorage = null;
            AllStoragesButton.IsVisible = false;
            SetActiveSource(null);

            List<StillsStorageItem> found;
            try
            {
                // FindStorages runs on the thread pool; any exception ends the scan with its
                // message in the status line.
                found = await Task.Run(() => FindStorages());
            }
            catch (Exception ex)
            {
                SetStatus("Error: " + ex.Message);
                return;
            }

            if (generation != _scanGeneration) return;
            foreach (var storage in found)
            {
                _storages.Add(storage);
            }

            if (_storages.Count == 0)
            {
                SetStatus("No storage device with an 'images' folder was found.");
                return;
            }

            SetStatus($"{_storages.Count} storage device(s) found.");
            // Temporary staging folders are removed only when no upload is in progress, since
            // images are staged there while being written.
            if (!_isUploading)
            {
                await RemoveTempFoldersAsync(_storages.ToList());
                if (generation != _scanGeneration) return;
            }

            // With several storages the All button is shown and all are loaded together; with
            // exactly one, only that storage is loaded.
            AllStoragesButton.IsVisible = _storages.Count > 1;
            if (_storages.Count > 1)
            {
                await LoadAllStoragesAsync();
            }
            else
            {
                await LoadStorageAsync(_storages[0], null);
            }
        }
    }
}
