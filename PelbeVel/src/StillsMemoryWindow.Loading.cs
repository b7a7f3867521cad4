/*
 * Handles the stills-memory window's bulk loading and drag-and-drop, turning picked storage
 * images, folders or dropped computer files into ordered slot assignments. Storage images map onto
 * consecutive slots starting at the Slot field, are measured for oversize, confirmed by the user
 * and then either sent as a load sequence or, on devices that cannot set a still from storage,
 * downloaded over FTP and uploaded. Dropped local files go either to the storage over FTP (image
 * list) or straight into slots (slot panel). Shared flags such as _isUploading,
 * _holdImageDownloads and the recording state gate each path, so only one load or upload runs at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace PelbeVel
{
    public partial class StillsMemoryWindow : Window
    {
        /// <summary>
        /// Fills consecutive slots from the Slot field onward with the non-folder images, starting
        /// at the selected image. Example: 20 slots, Slot field 18, 10 images, selected image at
        /// index 3 gives count = min(20-18+1, 10-3) = 3, slots 18-20. If the selected item is not
        /// among the images, IndexOf returns -1 and the list starts at 0.
        /// </summary>
        private async void OnLoadAllClick(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null)
            {
                SetStatus("Not connected to a GoStream device.");
                return;
            }
            var images = _visibleImages.Where(i => !i.IsFolder).ToList();
            int startIndex = _selectedImage != null ? Math.Max(0, images.IndexOf(_selectedImage)) : 0;
            int slotsTotal = _slots.Count;
            int firstSlot = (int)(SlotBox.Value ?? 1);
            if (firstSlot > slotsTotal)
            {
                SetStatus($"Load all fills slots up to {slotsTotal}. Set the Slot field to {slotsTotal} or lower.");
                return;
            }
            // Zero or negative when the start image is past the end of the list, which the next
            // check reports.
            int count = Math.Min(slotsTotal - firstSlot + 1, images.Count - startIndex);
            if (count <= 0)
            {
                SetStatus("There are no images to load.");
                return;
            }
            var targets = images.Skip(startIndex).Take(count).ToList();
            int endSlot = firstSlot + count - 1;
            // Slot i of the run is _slots[firstSlot - 1 + i], since slot numbers are 1-based and
            // the list is 0-based; count keeps every index inside the list.
            var loadItems = targets.Select((img, i) =>
                new StillsLoader.StillLoadItem(_slots[firstSlot - 1 + i].DeviceIndex, _slots[firstSlot - 1 + i].Number,
                    img.DevicePath, img.SizeBytes)).ToList();
            // Checked before the size check and the dialog so a blocked upload is refused without
            // any FTP work or confirmation.
            if (UploadsStorageImages)
            {
                var uploadReason = StillUploadBlockReason("from the storage");
                if (uploadReason != null)
                {
                    SetStatus(uploadReason);
                    return;
                }
            }
            // The size check needs loadItems even in upload mode, where they are used for nothing
            // else.
            string largeNote = await LargeImagesNoteAsync(loadItems);
            SetStatus("Ready");
            var confirmed = await ConfirmWindow.ShowAsync(this, "Load all",
                $"Load {count} image(s) into slots {firstSlot}-{endSlot}, starting with \"{targets[0].Name}\"? " +
                $"The current contents of these slots will be replaced.{largeNote}", "Load");
            if (!confirmed)
                return;
            StillsDiagnostics.MarkActive();
            StillsDiagnostics.Write($"LOAD ALL: {count} image(s) from {_currentPath} into slots {firstSlot}-{endSlot}; " +
                $"recording: {(IsRecordingActive() ? "yes" : "no")}; " +
                $"thumbnails still loading: {(_thumbnailsLoading ? "yes" : "no")}");
            // Upload mode downloads each image and sends it as a still, so the load sequence below
            // is skipped.
            if (UploadsStorageImages)
            {
                await UploadStorageImagesAsync(targets.Select(img => (img.RemotePath, img.Name)).ToList(), firstSlot,
                    $"slots {firstSlot}-{endSlot}");
                return;
            }
            // The preview for each loaded slot is the thumbnail already shown in the image list,
            // found by device path; the stored bytes are null because nothing was downloaded.
            await RunStillSequenceAsync(loadItems, $"slots {firstSlot}-{endSlot}",
                item => Task.FromResult(
                    (_images.FirstOrDefault(i => i.DevicePath == item.DevicePath)?.Thumbnail, (byte[])null)));
        }

        /// <summary>
        /// Measures the real size of the images first, so the warning names the actual size.
        /// </summary>
        private async Task<string> LargeImagesNoteAsync(IReadOnlyList<StillsLoader.StillLoadItem> items)
        {
            // ReadImageSizes runs on the thread pool so the window stays responsive; each size
            // read is limited to ten seconds. Images it could not measure are missing from the
            // returned dictionary, and LargeImagesNote then judges them by file size.
            SetStatus($"Checking the size of {items.Count} image(s)…");
            var sizes = await Task.Run(
                () => StillsLoader.ReadImageSizes(_ftpHost, items.Select(i => i.DevicePath), TimeSpan.FromSeconds(10)));
            return LargeImagesNote(items, sizes);
        }

        /// <summary>
        /// Explains what a large image costs and how to avoid it, if there is an image to warn
        /// about. Images whose size could not be read are judged by their file size.
        /// </summary>
        private static string LargeImagesNote(IReadOnlyList<StillsLoader.StillLoadItem> items,
            Dictionary<string, (int Width, int Height)> sizes)
        {
            // A measured oversize image takes precedence: when any exists, the file-size note
            // below is never produced.
            var large = items.Where(i => sizes.TryGetValue(i.DevicePath, out var size) && StillsLoader.IsLarge(size)).ToList();
            if (large.Count > 0)
            {
                // The area is computed as long so very large dimensions cannot overflow int, e.g.
                // 50000×50000 is 2.5 billion.
                var largest = large.Select(i => sizes[i.DevicePath]).MaxBy(s => (long)s.Width * s.Height);
                string which = large.Count == items.Count ? "All the images are" : $"{large.Count} of the images are";
                StillsDiagnostics.Write($"warning: {large.Count} image(s) larger than 2400×1350, " +
                    $"largest {largest.Width}×{largest.Height}");
                return $"\n\n{which} much larger than the output of the GoStream (the largest is {largest.Width}×{largest.Height}). " +
                    "The GoStream has to shrink every image, which takes several seconds per image with images this large, " +
                    "and it does not answer anything meanwhile. " +
                    "Resize the images to 1920×1080 - they look the same on the output and load much faster.";
            }
            // Only unmeasured images count here; 1048576 bytes is the 1 MB the message names.
            // Example: a 3145728-byte file shows as 3.0 MB.
            var unknown = items.Where(i => !sizes.ContainsKey(i.DevicePath) && i.Size > 1048576).ToList();
            // The empty string appends nothing to the confirmation text.
            if (unknown.Count == 0)
                return "";
            double largestMb = unknown.Max(i => i.Size) / 1024.0 / 1024.0;
            return $"\n\n{unknown.Count} of the images are larger than 1 MB (the largest is {largestMb.ToString("0.0", CultureInfo.InvariantCulture)} MB). " +
                $"The GoStream loads large images slowly and does not answer anything while it loads them. " +
                $"Images of the output size (1920×1080) load much faster.";
        }

        /// <summary>
        /// Sends a load sequence, with the slot image downloads held back for its duration,
        /// then shows the loaded images.
        /// </summary>
        private async Task<StillsLoader.StillLoadResult> RunStillSequenceAsync(List<StillsLoader.StillLoadItem> items, string target,
            Func<StillsLoader.StillLoadItem, Task<(Bitmap preview, byte[] stored)>> imageSource = null)
        {
            // A counter rather than a flag, so overlapping sequences keep downloads held until the
            // last one ends; finally restores it even when the sequence throws or is cancelled.
            _holdImageDownloads++;
            try
            {
                var result = await LoadItemsAsync(items, target);
                // Runs after the sequence so the slots show images only once the result says which
                // loads succeeded.
                await ApplyLoadedImagesAsync(items, result, imageSource);
                return result;
            }
            finally
            {
                _holdImageDownloads--;
            }
        }

        private void OnInFlightChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns when nothing valid is selected or the value already matches, so no
            // diagnostic line or status change is produced.
            if (InFlightCombo.SelectedItem is not int inFlight || inFlight == StillsLoader.MaxInFlight)
                return;
            StillsLoader.MaxInFlight = inFlight;
            StillsDiagnostics.Write($"in flight set to {inFlight}");
            SetStatus(inFlight == 1
                ? "Images are sent one by one, each after the GoStream confirmed the previous one."
                : $"At most {inFlight} images are sent to the GoStream before it confirms them.");
        }

        /// <summary>
        /// Does nothing to the device when no load is running and the token source is null, yet the
        /// status line still changes.
        /// </summary>
        private void OnCancelLoadClick(object sender, RoutedEventArgs e)
        {
            _stillLoadCts?.Cancel();
            SetStatus("Cancelling - no more images are sent. The image sent last may still be loading on the GoStream.");
        }

        private bool IsRecordingActive()
        {
            // Both normal recording and ISO recording count; without a view model it reports
            // false.
            return _viewModel != null && (_viewModel.IsRecordActive || _viewModel.IsIsoActive);
        }

        /// <summary>
        /// Collects the local file paths of a drag; items that carry no file or have no local
        /// file-system path are skipped, and an empty list means nothing usable was dragged.
        /// </summary>
        private static List<string> GetDroppedLocalFiles(DragEventArgs e)
        {
            var files = new List<string>();
            var dataTransfer = e.DataTransfer;
            if (dataTransfer == null)
                return files;
            foreach (var item in dataTransfer.Items)
            {
                if (!item.Contains(DataFormat.File))
                    continue;
                var storageItem = item.TryGetValue(DataFormat.File);
                var localPath = storageItem?.TryGetLocalPath();
                if (localPath != null)
                    files.Add(localPath);
            }
            return files;
        }

        /// <summary>
        /// The checks run in a fixed order, so the first failing one decides the message shown. At
        /// least one file must have an accepted extension; the drop handler later skips the others.
        /// </summary>
        private string UploadBlockReason(List<string> files)
        {
            if (!DeviceCapabilities.Current.SupportsUpload)
                return "Upload is not available on this device.";
            if (IsRecordingActive())
                return "Upload not allowed while recording";
            if (_currentStorage == null)
                return "Select a storage device (not All) to upload images.";
            if (_isUploading)
                return "An upload is already running.";
            if (!files.Any(f => _uploadExtensions.Contains(Path.GetExtension(f))))
                return "Only .jpg, .png (lowercase) files can be uploaded.";
            return null;
        }

        /// <summary>
        /// Refuses the drag visually and puts the reason on the status line while the files hover
        /// over the image list.
        /// </summary>
        private void OnImageListDragOver(object sender, DragEventArgs e)
        {
            var files = GetDroppedLocalFiles(e);
            if (files.Count == 0)
            {
                e.DragEffects = DragDropEffects.None;
                return;
            }
            var reason = UploadBlockReason(files);
            e.DragEffects = reason == null ? DragDropEffects.Copy : DragDropEffects.None;
            if (reason != null)
                SetStatus(reason);
        }

        /// <summary>
        /// Uploads dropped computer files to the folder currently open on the selected storage, one
        /// at a time.
        /// </summary>
        private async void OnImageListDrop(object sender, DragEventArgs e)
        {
            var files = GetDroppedLocalFiles(e);
            if (files.Count == 0)
                return;
            var reason = UploadBlockReason(files);
            if (reason != null)
            {
                SetStatus(reason);
                return;
            }
            // The storage is captured before any await so the reload at the end targets the
            // storage the files went to, even if the selection changes meanwhile;
            // UploadBlockReason has already ensured it is not null.
            var storage = _currentStorage;
            string folderPath = _currentFolderPath ?? storage!.ImagesPath;
            var uploads = files.Where(f => _uploadExtensions.Contains(Path.GetExtension(f))).ToList();
            _isUploading = true;
            try
            {
                for (int i = 0; i < uploads.Count; i++)
                {
                    string localPath = uploads[i];
                    string fileName = Path.GetFileName(localPath);
                    SetStatus($"Uploading [{i + 1}/{uploads.Count}] {fileName}...");
                    // Trimming avoids a double slash, e.g. "/images/" and "a.jpg" give
                    // "/images/a.jpg".
                    string remotePath = folderPath.TrimEnd('/') + "/" + fileName;
                    // Each upload runs off the UI thread and is awaited before the next; an
                    // exception stops the remaining files and is shown by the catch below.
                    await Task.Run(() => UploadFtpFile(localPath, remotePath));
                }
                SetStatus($"Upload finished. {uploads.Count} image(s) uploaded.");
            }
            catch (Exception ex)
            {
                SetStatus("Upload error: " + ex.Message);
            }
            finally
            {
                // Cleared in finally so a failed upload does not leave every later upload and
                // still load refused as already running.
                _isUploading = false;
            }
            // The refresh and reload run whether the upload succeeded or not, so files uploaded
            // before an error still appear.
            RefreshOtherStorageDevice();
            await LoadStorageAsync(storage, folderPath);
        }

        private void UploadFtpFile(string localPath, string remotePath)
        {
            // Anonymous FTP in binary, passive mode; any failure surfaces as an exception to the
            // caller.
            var request = (FtpWebRequest)WebRequest.Create("ftp://" + _ftpHost + remotePath);
            request.Method = WebRequestMethods.Ftp.UploadFile;
            request.Credentials = new NetworkCredential("anonymous", "");
            request.UseBinary = true;
            request.UsePassive = true;
            // The request stream is closed before GetResponse, so the whole file is written before
            // the server's reply is read.
            using (var fs = File.OpenRead(localPath))
            using (var stream = request.GetRequestStream())
                fs.CopyTo(stream);
            using var response = (FtpWebResponse)request.GetResponse();
        }

        private void RefreshOtherStorageDevice()
        {
            if (_viewModel == null)
                return;
            // If no selection was set, the device is left on the temporary value.
            string selection = _viewModel.Settings.OtherStorageDevice;
            // Toggle to a different value and back to force a re-listing.
            _viewModel.Settings.RequestSetOtherStorageDevice("G0stream");
            if (!string.IsNullOrEmpty(selection))
                _viewModel.Settings.RequestSetOtherStorageDevice(selection);
        }

        /// <summary>
        /// Clears the state that tracks a pointer press and a possible drag from the image list.
        /// </summary>
        private void ResetPressState()
        {
            _pressPoint = null;
            _pressItem = null;
            _pressEventArgs = null;
            _isDragging = false;
        }

        private async void OnImageDoubleTapped(object sender, TappedEventArgs e)
        {
            if (sender is not Control control || control.DataContext is not StillsImageItem item)
                return;
            if (item.IsFolder)
            {
                await OpenFolderAsync(item);
                return;
            }
            // After sending, the Slot field moves to the next slot so repeated double-taps fill
            // consecutive slots, e.g. 5 then 6; at the maximum it stays put.
            int slot = (int)(SlotBox.Value ?? 1);
            SendStillToSlot(slot, item);
            if (slot < (int)SlotBox.Maximum)
                SlotBox.Value = slot + 1;
        }

        private void OnSlotDragOver(object sender, DragEventArgs e)
        {
            // Marked handled so handlers further up the route do not process this drag-over too.
            e.Handled = true;
            // A drag of an image-list item is always accepted here; only local files are checked
            // against the load rules.
            if (e.DataTransfer?.TryGetValue(StillImageFormat) != null)
            {
                e.DragEffects = DragDropEffects.Copy;
                return;
            }
            var files = GetDroppedLocalFiles(e);
            if (files.Count == 0)
            {
                e.DragEffects = DragDropEffects.None;
                return;
            }
            var reason = LocalLoadBlockReason(files);
            e.DragEffects = reason == null ? DragDropEffects.Copy : DragDropEffects.None;
            if (reason != null)
                SetStatus(reason);
        }

        /// <summary>
        /// Files dropped between the slots fill the slots too, starting at the slot of the Slot field.
        /// </summary>
        private void OnSlotPanelDragOver(object sender, DragEventArgs e)
        {
            // Same rules as a drop on a slot, but the start slot comes from the Slot field.
            var files = GetDroppedLocalFiles(e);
            if (files.Count == 0)
            {
                e.DragEffects = DragDropEffects.None;
                return;
            }
            var reason = LocalLoadBlockReason(files);
            e.DragEffects = reason == null ? DragDropEffects.Copy : DragDropEffects.None;
            if (reason != null)
                SetStatus(reason);
        }

        private async void OnSlotPanelDrop(object sender, DragEventArgs e)
        {
            var files = GetDroppedLocalFiles(e);
            if (files.Count == 0)
                return;
            // A Slot field without a value counts as slot 1.
            await LoadLocalFilesToSlotsAsync(files, (int)(SlotBox.Value ?? 1));
        }

        /// <summary>
        /// True for the parent-folder tile of the image list.
        /// </summary>
        private static bool IsParentTile(StillsImageItem item) => item.IsFolder && item.Name == "..";

        private async void OnSlotDrop(object sender, DragEventArgs e)
        {
            if (sender is not Control control || control.DataContext is not StillSlotItem slot)
                return;
            e.Handled = true;
            // Local files dropped on a slot fill the slots starting at that slot.
            var dropped = GetDroppedLocalFiles(e);
            if (dropped.Count > 0)
            {
                await LoadLocalFilesToSlotsAsync(dropped, slot.Number);
                return;
            }
            string? remotePath = e.DataTransfer?.TryGetValue(StillImageFormat);
            if (string.IsNullOrEmpty(remotePath))
                return;
            // The dragged item is found by its remote path; if the list was reloaded and the item
            // is gone, the drop is ignored.
            var image = _images.FirstOrDefault(i => i.RemotePath == remotePath);
            if (image == null)
                return;
            if (image.IsFolder)
            {
                // A folder fills slots from the Slot field's value, not from the slot it was
                // dropped on.
                await LoadFolderToSlotsAsync(image, (int)(SlotBox.Value ?? 1));
                return;
            }
            SendStillToSlot(slot.Number, image);
        }

        /// <summary>
        /// A folder image dropped on a slot of the memory: the images of the folder fill the
        /// slots starting at firstSlot, after a confirmation dialog.
        /// </summary>
        private async Task LoadFolderToSlotsAsync(StillsImageItem folder, int firstSlot)
        {
            if (_viewModel == null)
            {
                SetStatus("Not connected to a GoStream device.");
                return;
            }
            // Rejects a start slot outside the memory, which would make the slot index below
            // negative or past the list.
            if (firstSlot < 1 || firstSlot > _slots.Count)
            {
                SetStatus($"Set the Slot field to a slot between 1 and {_slots.Count}.");
                return;
            }
            SetStatus("Reading folder " + folder.Name + "...");
            List<FtpFileInfo> images;
            try
            {
                var listClock = Stopwatch.StartNew();
                // Listing runs on the thread pool; a listing error is shown and ends the load.
                images = await Task.Run(() => StillsLoader.ListImages(_ftpHost, folder.RemotePath));
                StillsDiagnostics.Write($"folder listed: {folder.RemotePath} - {images.Count} image(s) in {listClock.ElapsedMilliseconds} ms");
            }
            catch (Exception ex)
            {
                SetStatus("Cannot read folder " + folder.Name + ": " + ex.Message);
                return;
            }
            if (images.Count == 0)
            {
                SetStatus("There are no images in the folder " + folder.Name + ".");
                return;
            }
            int slotsTotal = _slots.Count;
            // Example: 20 slots, start slot 15, 9 images gives count 6, slots 15-20, and the note
            // says only the first 6 fit.
            int count = Math.Min(slotsTotal - firstSlot + 1, images.Count);
            int endSlot = firstSlot + count - 1;
            string more = images.Count > count
                ? $" The folder has {images.Count} images; only the first {count} fit up to slot {slotsTotal}."
                : "";
            // The device path is "/mnt" plus the folder path and file name, e.g. folder
            // "/sd/pics/" gives "/mnt/sd/pics/a.jpg"; the upload path below uses the folder path
            // without the prefix.
            var loadItems = images.Take(count).Select((img, i) =>
                new StillsLoader.StillLoadItem(_slots[firstSlot - 1 + i].DeviceIndex, _slots[firstSlot - 1 + i].Number,
                    "/mnt" + folder.RemotePath.TrimEnd('/') + "/" + img.Name, img.Size)).ToList();
            if (UploadsStorageImages)
            {
                var uploadReason = StillUploadBlockReason("from the storage");
                if (uploadReason != null)
                {
                    SetStatus(uploadReason);
                    return;
                }
            }
            string largeNote = await LargeImagesNoteAsync(loadItems);
            SetStatus("Ready");
            var confirmed = await ConfirmWindow.ShowAsync(this, "Load folder",
                $"Load {count} image(s) of the folder \"{folder.Name}\" into slots {firstSlot}-{endSlot}? " +
                $"The current contents of these slots will be replaced.{more}{largeNote}", "Load");
            // Unlike Load all, a declined dialog here reports the cancellation on the status line.
            if (!confirmed)
            {
                SetStatus("Loading cancelled.");
                return;
            }
            // Byte totals are used only for the diagnostic line.
            long totalBytes = images.Take(count).Sum(f => f.Size);
            StillsDiagnostics.MarkActive();
            StillsDiagnostics.Write($"FOLDER DRAG: {count} image(s) from {folder.RemotePath} into slots {firstSlot}-{endSlot}, " +
                $"{(totalBytes / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture)} MB in all, " +
                $"largest {images.Take(count).Max(f => f.Size) / 1024.0:0} KB; " +
                $"recording: {(IsRecordingActive() ? "yes" : "no")}; thumbnails still loading: {(_thumbnailsLoading ? "yes" : "no")}");
            if (UploadsStorageImages)
            {
                await UploadStorageImagesAsync(
                    images.Take(count).Select(img => (folder.RemotePath.TrimEnd('/') + "/" + img.Name, img.Name)).ToList(),
                    firstSlot, $"slots {firstSlot}-{endSlot} from {folder.Name}");
                return;
            }
            await RunStillSequenceAsync(loadItems, $"slots {firstSlot}-{endSlot} from {folder.Name}");
        }

        /// <summary>
        /// Case-insensitive, so any capitalization of TempFolderName matches.
        /// </summary>
        private static bool IsTempFolder(string name) =>
            name.Equals(TempFolderName, StringComparison.OrdinalIgnoreCase);

        private static string TempFolderOf(StillsStorageItem storage) => storage.ImagesPath + "/" + TempFolderName;

        /// <summary>
        /// Adds the extension rule to the general still-loading rules; the general reason is
        /// returned first when both apply.
        /// </summary>
        private string LocalLoadBlockReason(List<string> files)
        {
            var reason = StillUploadBlockReason("from the computer");
            if (reason != null)
                return reason;
            if (!files.Any(f => _uploadExtensions.Contains(Path.GetExtension(f))))
                return "Only .jpg, .png (lowercase) files can be loaded.";
            return null;
        }

        /// <summary>
        /// Null when loading still images works now; otherwise the reason for the status line and
        /// for refusing the drop.
        /// </summary>
        private string StillUploadBlockReason(string from)
        {
            // The checks run in this order, so without a connection only that reason is shown,
            // even while recording.
            if (_viewModel == null)
                return "Not connected to a GoStream device.";
            if (!DeviceCapabilities.Current.SupportsStillUpload)
                return "Loading images " + from + " is not available on this device.";
            if (IsRecordingActive())
                return "Images cannot be loaded " + from + " while recording.";
            // Covers both a storage upload from the computer and a running still sequence, so a
            // second load cannot start alongside either.
            if (_isUploading || StillsLoader.IsSequenceRunning)
                return "Another load is running. Wait for it to finish, or press Cancel.";
            return null;
        }

        /// <summary>
        /// True on devices that cannot set a still from a storage device (GoStream Deck):
        /// a still dropped from the image list is downloaded and sent to the mixer like any other still.
        /// </summary>
        private static bool UploadsStorageImages => !DeviceCapabilities.Current.SupportsStillSetFromStorage;

        /// <summary>
        /// The name a still is sent under: the extension in lowercase, .jpeg becomes .jpg.
        /// </summary>
        private static string UploadName(string name)
        {
            // Example: "Photo.JPEG" becomes "Photo.jpg", "Logo.PNG" becomes "Logo.png"; the name
            // part keeps its case.
            string extension = Path.GetExtension(name).ToLowerInvariant();
            if (extension == ".jpeg")
                extension = ".jpg";
            return Path.GetFileNameWithoutExtension(name) + extension;
        }

        /// <summary>
        /// Downloads each picked image from the storage over FTP and sends it to the device as a still.
        /// </summary>
        private async Task UploadStorageImagesAsync(List<(string RemotePath, string Name)> images, int firstSlot,
            string target)
        {
            // Checked again because the confirmation dialog was awaited in between, and recording
            // or another load may have started meanwhile.
            var reason = StillUploadBlockReason("from the storage");
            if (reason != null)
            {
                SetStatus(reason);
                return;
            }
            // Each job holds a download delegate rather than the bytes, so a file is fetched only
            // when its job runs and the cancellation token can stop both the task and the
            // download. Image i goes to _slots[firstSlot - 1 + i]; callers limit the list so these
            // indexes exist.
            var jobs = images.Select((img, i) => new StillUploadJob(_slots[firstSlot - 1 + i], UploadName(img.Name),
                img.RemotePath,
                ct => Task.Run(() => DownloadFtpFileToMemory(img.RemotePath, ct), ct))).ToList();
            StillsDiagnostics.MarkActive();
            StillsDiagnostics.Write($"STORAGE IMAGES (Deck profile: FTP download + upload): {jobs.Count} image(s) into {target}; " +
                $"recording: {(IsRecordingActive() ? "yes" : "no")}");
            // The target text is only used for status and diagnostics; the slots come from the
            // jobs.
            await UploadJobsAsync(jobs, target);
        }
    }
}
