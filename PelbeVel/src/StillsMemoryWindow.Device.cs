/*
 * Connects the stills memory window to the device view model, the FTP server on the switcher and
 * the slot list held in _slots. View-model, device and player events are moved onto the UI thread;
 * opening the window requests player and still state, and closing it cancels running loads and
 * removes every subscription. Local pictures are filtered, sorted and fitted into a run of slots,
 * then passed to the shared upload path, with a confirmation first when more than one slot
 * changes. One stored picture is either uploaded or set directly on a slot, and leftover temp
 * folders on each storage are emptied and removed with plain FTP commands.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using PelbeVel.Controls;

namespace PelbeVel
{
    public partial class StillsMemoryWindow : Window
    {
        /// <summary>
        /// The extensions here have no leading dot and match in any letter case, while
        /// _uploadExtensions below needs the dot and exact case, so "a.JPG" is not accepted by Load
        /// local.
        /// </summary>
        private static readonly HashSet<string> _imageExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            "jpg", "jpeg", "png"
        };

        // The payload of a drag started from the left image list: the device path of the
        // stored image, carried as a platform-specific format.
        private static readonly DataFormat<string> StillImageFormat =
            DataFormat.CreateStringPlatformFormat("lorsatix-still-image");

        // The payload of a drag started from a slot.
        private static readonly DataFormat<string> StillSlotFormat =
            DataFormat.CreateStringPlatformFormat("lorsatix-still-slot");

        // The file extensions the 'Load local' button accepts into a slot or slot range.
        private static readonly HashSet<string> _uploadExtensions = new(StringComparer.Ordinal)
        {
            ".jpg", ".png"
        };

        private static readonly int[] InFlightChoices = { 1, 2, 3, 4, 6, 8 };

        /// <summary>
        /// Each of these handlers only posts its work to the UI thread, so the work runs later on
        /// that thread and never on the thread that raised the event.
        /// </summary>
        private void QueueBrowserToggleUpdate() => Dispatcher.UIThread.Post(UpdateBrowserToggleVisibility);
        private void OnPlayerListSizeChanged(object sender, SizeChangedEventArgs e) => UpdatePlayerViewHeight(e.NewSize.Width);
        /// <summary>
        /// The index and path are captured by the lambda, so every event keeps its own values even
        /// when several are queued before the UI thread runs.
        /// </summary>
        private void OnStillInfoReceived(int index, string path) => Dispatcher.UIThread.Post(() => ApplyStillInfo(index, path));
        private void OnSlotChanged(int index, string name) => Dispatcher.UIThread.Post(() => OnSlotImageInvalidated(index, name));
        private void OnAvailableStorageDevicesChanged() => Dispatcher.UIThread.Post(OnStorageListChanged);

        /// <summary>
        /// Running loads are cancelled before the event handlers are removed, and each removal is
        /// skipped when the handler was never stored. Players are detached last, after their toggle
        /// handler is removed.
        /// </summary>
        private void OnWindowClosed(object sender, EventArgs e)
        {
            _loadCts?.Cancel();
            // Only _loadCts is disposed and set to null here; _stillLoadCts and _imageCts are just
            // cancelled.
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
            if (_deviceChangedHandler != null)
                DeviceCapabilities.Changed -= _deviceChangedHandler;
            foreach (StillsPlayerItem player in _players)
            {
                player.BrowserToggled -= OnPlayerBrowserToggled;
                player.Detach();
            }
        }

        /// <summary>
        /// The three requests are sent without waiting for their answers, and only the storage scan
        /// is awaited.
        /// </summary>
        private async void OnWindowOpened(object sender, EventArgs e)
        {
            RequestPlayers();
            RequestAllStillInfo();
            RequestPlayersAfterStillImages();
            await ScanStoragesAsync();
        }

        private void OnDiagnosticTogglePropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            // The guard on StillsDiagnostics.Enabled matters for the failure path below. Setting
            // IsChecked to false after a failed start raises this handler again, but the new value
            // then equals the stopped state, so it returns at once.
            if (e.Property != CustomToggle.IsCheckedProperty || e.NewValue is not bool on || on == StillsDiagnostics.Enabled)
                return;
            if (!on)
            {
                // The path is read before Stop so that the status line can still name the finished
                // log file.
                string filePath = StillsDiagnostics.FilePath;
                StillsDiagnostics.Stop();
                SetStatus("Diagnostic log stopped. Send this file for troubleshooting: " + filePath);
                return;
            }
            string error = StillsDiagnostics.Start();
            if (error != null)
            {
                DiagnosticToggle.IsChecked = false;
                SetStatus("The diagnostic log cannot be started: " + error);
                return;
            }
            SetStatus("Diagnostic log is on: " + StillsDiagnostics.FilePath + ". Do the slow Load all, then switch it off.");
        }

        private void OnLoadProgress(int sent, int confirmed, int total, StillsLoader.StillLoadItem item)
        {
            // Example: with sent 8, confirmed 5 and total 20, the line reads "5 of 20 confirmed, 8
            // sent", because sent counts images already sent to the device and confirmed counts
            // those the device has acknowledged.
            SetStatus($"Loading - {confirmed} of {total} confirmed by the GoStream, {sent} sent " +
                $"(at most {StillsLoader.MaxInFlight} at a time). Last: slot {item.SlotNumber}, {item.Name}. " +
                "Cancel sends no more images.");
        }

        /// <summary>
        /// A refusal from LocalLoadBlockReason stops the load before any file is touched.
        /// </summary>
        private async Task LoadLocalFilesToSlotsAsync(List<string> files, int droppedSlot)
        {
            string refusal = LocalLoadBlockReason(files);
            if (refusal != null)
            {
                SetStatus(refusal);
                return;
            }

            // Only .jpg / .png files; of files with the same name the first one is kept.
            List<string> images = files
                .Where(f => _uploadExtensions.Contains(Path.GetExtension(f)))
                .GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(Path.GetFileName, NaturalStringComparer.Instance)
                .ToList();
            // Example: for a.jpg, b.png, c.txt and other/a.jpg, the list keeps a.jpg and b.png, so
            // skipped is 2. Natural ordering puts img2 before img10.
            int skipped = files.Count - images.Count;

            // One image goes to the slot it was dropped on, and several images start at the Slot
            // field, or at slot 1 when the field is empty.
            int firstSlot = images.Count == 1 ? droppedSlot : (int)(SlotBox.Value ?? 1);
            int lastSlot = _slots.Count;
            if (firstSlot < 1 || firstSlot > lastSlot)
            {
                SetStatus($"Set the Slot field to a slot between 1 and {lastSlot}.");
                return;
            }

            // Example: with 20 slots, a first slot of 15 and 10 images, count is 6 and endSlot is
            // 20, so the last 4 images are dropped.
            int count = Math.Min(lastSlot - firstSlot + 1, images.Count);
            int endSlot = firstSlot + count - 1;
            images = images.Take(count).ToList();
            // _slots is indexed from 0, so slot number n is read at n - 1. The items keep the same
            // order as images, which ReadLocalImageSizes depends on.
            var items = images.Select((path, i) =>
                new StillsLoader.StillLoadItem(_slots[firstSlot - 1 + i].DeviceIndex, _slots[firstSlot - 1 + i].Number, path, new FileInfo(path).Length)).ToList();

            // More than one image replaces a range of slots: confirm first.
            if (count > 1)
            {
                // Image headers are read on a pool thread so that the confirmation does not block
                // the UI.
                Dictionary<string, (int Width, int Height)> sizes = await Task.Run(() => ReadLocalImageSizes(images, items));
                string details = "";
                if (skipped > 0)
                    details += $" {skipped} file(s) are skipped (not .jpg / .png, or the same name twice).";
                // files.Count - skipped is the number of images before they were trimmed to fit
                // the slots.
                if (files.Count - skipped > count)
                    details += $" Only the first {count} image(s) fit up to slot {lastSlot}.";
                if (!await ConfirmWindow.ShowAsync(this, "Load images",
                        $"Load {count} image(s) from the computer into slots {firstSlot}-{endSlot}? " +
                        "The current contents of these slots will be replaced." + details +
                        LargeImagesNote(items, sizes), "Load"))
                {
                    SetStatus("Loading cancelled.");
                    return;
                }
            }

            // This busy check runs after the awaited dialog, so it also catches a load that
            // started while the dialog was open.
            if (_isUploading || StillsLoader.IsSequenceRunning)
            {
                SetStatus("Another load is running. Wait for it to finish, or press Cancel.");
                return;
            }

            StillsDiagnostics.MarkActive();
            StillsDiagnostics.Write($"LOCAL FILES: {count} image(s) into slots {firstSlot}-{endSlot} directly into the memory, " +
                $"{(items.Sum(i => i.Size) / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture)} MB in all; " +
                $"recording: {(IsRecordingActive() ? "yes" : "no")}");
            // Each job reads its file only when the upload calls the delegate, and passes the
            // token on so a cancel can stop the read.
            var jobs = images.Select((path, i) => new StillUploadJob(_slots[firstSlot - 1 + i],
                Path.GetFileName(path), path, ct => File.ReadAllBytesAsync(path, ct))).ToList();
            await UploadJobsAsync(jobs, $"slots {firstSlot}-{endSlot}");
        }

        /// <summary>
        /// Reads up to the first 64 KB of each file, enough header for ParseImageSize. ReadAtLeast
        /// with throwOnEndOfStream set to false returns fewer bytes for smaller files. Files that
        /// cannot be read or parsed are simply left out of the result.
        /// </summary>
        private static Dictionary<string, (int Width, int Height)> ReadLocalImageSizes(List<string> localPaths, List<StillsLoader.StillLoadItem> items)
        {
            var sizes = new Dictionary<string, (int Width, int Height)>(StringComparer.OrdinalIgnoreCase);
            byte[] header = new byte[65536];
            for (int i = 0; i < localPaths.Count; i++)
            {
                try
                {
                    using (FileStream stream = File.OpenRead(localPaths[i]))
                    {
                        int read = stream.ReadAtLeast(header, header.Length, false);
                        if (StillsLoader.ParseImageSize(header, read) is { } size)
                            sizes[items[i].DevicePath] = size;
                    }
                }
                catch (Exception)
                {
                    // An unreadable file has no known size.
                }
            }
            return sizes;
        }

        private async Task RemoveTempFoldersAsync(List<StillsStorageItem> storages)
        {
            // Storages are cleaned one after another on a pool thread. A failure is logged and the
            // loop goes on to the next storage.
            foreach (StillsStorageItem storage in storages)
            {
                try { await Task.Run(() => RemoveTempFolder(storage)); }
                catch (Exception ex) { StillsDiagnostics.Write($"temp folder of {storage.FolderName} not removed: {ex.Message}"); }
            }
        }
        private void RemoveTempFolder(StillsStorageItem storage)
        {
            string tempPath = TempFolderOf(storage);
            bool exists;
            try
            {
                // A failed listing of the images folder means the folder cannot be checked, so the
                // method returns without deleting anything.
                exists = GetFtpDirectoryListing(storage.ImagesPath).Any(f => f.IsDirectory && IsTempFolder(f.Name));
            }
            catch
            {
                return; // no temp folder, or the storage is gone
            }
            if (!exists)
                return;
            // Only plain files are deleted before RMD, because the directory has to be empty
            // before it can be removed.
            foreach (FtpFileInfo file in GetFtpDirectoryListing(tempPath).Where(f => !f.IsDirectory))
                FtpCommand(tempPath + "/" + file.Name, "DELE");
            FtpCommand(tempPath, "RMD");
            StillsDiagnostics.Write($"temp folder removed: {tempPath}");
        }
        /// <summary>
        /// Logs in anonymously with an empty password in passive mode, with a 10-second timeout.
        /// The response is disposed at once, so a failed command is reported only by the exception
        /// GetResponse throws. remotePath is placed directly after the host, so it needs a leading
        /// slash.
        /// </summary>
        private void FtpCommand(string remotePath, string method)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create($"ftp://{_ftpHost}{remotePath}");
            request.Method = method;
            request.Credentials = new NetworkCredential("anonymous", "");
            request.UsePassive = true;
            request.Timeout = 10000;
            using (request.GetResponse())
            {
            }
        }
        private async void SendStillToSlot(int number, StillsImageItem item)
        {
            // A slot number that is not in _slots is ignored without any message.
            StillSlotItem slot = _slots.FirstOrDefault(s => s.Number == number);
            if (slot == null)
                return;
            if (_viewModel == null)
            {
                SetStatus("Not connected to a GoStream device.");
                return;
            }
            StillsDiagnostics.MarkActive();
            StillsDiagnostics.Write($"SINGLE IMAGE (double-click or drag to a slot): slot {number} {item.DevicePath}" +
                (item.SizeBytes > 0 ? $", {item.SizeBytes / 1024.0:0} KB" : ""));
            // In upload mode the image is sent as one upload to this slot, and none of the direct
            // set-still steps below run.
            if (UploadsStorageImages)
            {
                await UploadStorageImagesAsync(
                    new List<(string RemotePath, string Name)> { (item.RemotePath, item.Name) }, number, $"slot {number}");
                return;
            }
            // The thumbnail is shown at once as a provisional image; ImageName is cleared so that
            // the displayed image is not taken as the device's confirmed one.
            if (item.Thumbnail != null)
            {
                slot.Image = item.Thumbnail;
                slot.ImageName = null;
                slot.ProvisionalName = item.Name;
            }
            _viewModel.RequestSetStill(slot.DeviceIndex, item.DevicePath);
            slot.ShortName = Path.GetFileNameWithoutExtension(item.Name);
            slot.ToolTipText = item.DevicePath;
            slot.IsLoaded = true;
            SetStatus($"Slot {number}: {item.DevicePath}");
            // The short pause gives the device time before the slot is read back. The answer is
            // expected through the StillInfoReceived event handled above.
            await Task.Delay(300);
            _viewModel.RequestGetStill(slot.DeviceIndex);
        }
    }
}
