/*
 * Lists capture devices, streams the chosen one into a live preview and saves the latest frame as
 * a PNG. The constructor fills the combo box and wires the handlers; opening the window and every
 * selection change run StartSelectedCameraAsync, which always stops the previous device through
 * StopCameraAsync before opening the next. The capture callback copies each frame into _lastFrame
 * and posts a decoded bitmap to the UI thread, and SaveSnapshotAsync decodes _lastFrame again when
 * a snapshot is requested. The _isClosing flag, set on closing, keeps the callback from touching
 * controls.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FlashCap;

namespace PelbeVel
{
    public partial class SnapshotWindow : Window
    {
        private readonly CaptureDevices _devices = new();
        private CaptureDevice? _device;
        /// <summary>
        /// Written by the capture callback and read by SaveSnapshotAsync, so a snapshot is always
        /// the newest frame copied, not what the preview last showed.
        /// </summary>
        private byte[]? _lastFrame;
        /// <summary>
        /// Volatile because it is read in the capture callback while the UI thread sets it.
        /// </summary>
        private volatile bool _isClosing;
        private IStorageFolder? _saveFolder;
        private string? _saveFolderPath;

        public SnapshotWindow()
        {
            InitializeComponent();

            // Drops devices with no formats and VideoForWindows devices, so every listed
            // descriptor has at least one characteristic.
            var descriptors = _devices.EnumerateDescriptors()
                                      .Where(d => d.Characteristics.Length > 0)
                                      .Where(d => d.DeviceType != FlashCap.DeviceTypes.VideoForWindows)
                                      .ToArray();
            CameraCombo.ItemsSource = descriptors;

            if (descriptors.Length > 0)
            {
                // Picks the first device whose name or description contains the fixed string,
                // ignoring case; otherwise the first listed device.
                var preferred = descriptors.FirstOrDefault(d =>
                    (d.Name?.Contains("GoStream",   StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (d.Description?.Contains("GoStream", StringComparison.OrdinalIgnoreCase) ?? false));
                CameraCombo.SelectedItem = preferred ?? descriptors[0];
            }
            else
            {
                StatusText.Text = "No camera found.";
            }

            CameraCombo.SelectionChanged += async (_, _) => await StartSelectedCameraAsync();
            SnapshotButton.Click += async (_, _) => await SaveSnapshotAsync();
            FolderButton.Click  += async (_, _) => await PickSaveFolderAsync();

            Opened  += async (_, _) => await StartSelectedCameraAsync();
            // The flag is set before stopping so frames already in flight return early; the stop
            // runs without waiting.
            Closing += (_, _) => { _isClosing = true; _ = StopCameraAsync(); };
        }

        private async Task StartSelectedCameraAsync()
        {
            // Releases any running device first, so switching cameras never leaves two devices
            // open.
            await StopCameraAsync();
            // Checked after the await because the window may have started closing while the stop
            // ran.
            if (_isClosing || CameraCombo.SelectedItem is not CaptureDeviceDescriptor descriptor) return;

            var characteristics = descriptor.Characteristics.FirstOrDefault();
            if (characteristics == null)
            {
                StatusText.Text = "The selected device has no usable format.";
                return;
            }

            try
            {
                var device = await descriptor.OpenAsync(characteristics,
                    async bufferScope =>
                    {
                        // Copies the frame so the bytes stay valid after the buffer scope ends.
                        var image = PixelBufferExtension.CopyImage(bufferScope.Buffer);
                        _lastFrame = image;
                        if (_isClosing) return;
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // Checked again because closing may begin while the call waits for the
                            // UI thread.
                            if (_isClosing) return;
                            try
                            {
                                using var ms = new MemoryStream(image);
                                // The new bitmap is assigned before the old one is disposed, so
                                // the Image never shows a disposed bitmap.
                                var old = PreviewImage.Source as Bitmap;
                                PreviewImage.Source = new Bitmap(ms);
                                old?.Dispose();
                            }
                            catch { /* ignore single-frame decode errors */ }
                        });
                    });
                // A device opened for a selection that has since changed, for a window that is
                // closing, or after another start already stored one, is released at once.
                if (_isClosing || _device != null || CameraCombo.SelectedItem != descriptor) { device.Dispose(); return; }
                // Stored before StartAsync so that if starting throws, the next StopCameraAsync
                // still disposes the device.
                _device = device;
                await device.StartAsync();
                StatusText.Text = $"{descriptor.Name}  -  {characteristics}";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Camera start error: " + ex.Message;
            }
        }

        private async Task StopCameraAsync()
        {
            // Taking and clearing the field first means a second call sees null and returns
            // instead of stopping the same device again.
            var device = _device;
            _device = null;
            if (device == null) return;
            try { await device.StopAsync(); }
            catch { /* ignore */ }
            finally { device.Dispose(); }
        }

        private async Task PickSaveFolderAsync()
        {
            var results = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select save folder",
                AllowMultiple = false
            });
            var folder = results.FirstOrDefault();
            if (folder == null) return;
            _saveFolder     = folder;
            // Null for folders with no local path; auto save then refuses, though the save dialog
            // can still start in the folder.
            _saveFolderPath = folder.TryGetLocalPath();
            SavePathBox.Text = _saveFolderPath ?? folder.Name;
        }

        private async Task SaveSnapshotAsync()
        {
            var frame = _lastFrame;
            if (frame == null)
            {
                StatusText.Text = "No image available to save yet.";
                return;
            }

            if (AutoSaveToggle.IsChecked == true)
            {
                if (string.IsNullOrEmpty(_saveFolderPath))
                {
                    StatusText.Text = "Select a save folder first.";
                    return;
                }
                try
                {
                    // Names have one-second resolution, so two saves within the same second give
                    // the same name and File.Create replaces the earlier file.
                    string fileName = $"snapshot_{DateTime.Now:yyyyMMdd_HHmmss}.png";
                    string path     = Path.Combine(_saveFolderPath, fileName);
                    using var ms     = new MemoryStream(frame);
                    // The frame bytes are decoded into a Bitmap, whose Save writes PNG data.
                    using var bitmap = new Bitmap(ms);
                    using var fs     = File.Create(path);
                    bitmap.Save(fs);
                    StatusText.Text  = "Saved: " + fileName;
                }
                catch (Exception ex)
                {
                    StatusText.Text = "Save error: " + ex.Message;
                }
                return;
            }

            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save snapshot",
                SuggestedFileName        = $"snapshot_{DateTime.Now:yyyyMMdd_HHmmss}",
                SuggestedStartLocation   = _saveFolder,
                DefaultExtension         = "png",
                FileTypeChoices          = new[] { new FilePickerFileType("PNG image") { Patterns = new[] { "*.png" } } }
            });
            // Null when the dialog is cancelled, leaving the status text unchanged.
            if (file == null) return;
            try
            {
                using var ms     = new MemoryStream(frame);
                using var bitmap = new Bitmap(ms);
                await using var stream = await file.OpenWriteAsync();
                bitmap.Save(stream);
                StatusText.Text = "Saved: " + file.Name;
            }
            catch (Exception ex)
            {
                StatusText.Text = "Save error: " + ex.Message;
            }
        }
    }
}
