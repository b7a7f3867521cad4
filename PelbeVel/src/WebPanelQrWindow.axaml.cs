/*
 * Shows the web panel address from the window's MainViewModel as a QR code image and in a
 * read-only text box, lets the user copy that address, and closes on a button or Escape. The view
 * model is read only once, when the window opens, so DataContext must be set before then. The copy
 * button uses the address stored by that read.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using QRCoder;

namespace PelbeVel
{
    public partial class WebPanelQrWindow : Window
    {
        /// <summary>
        /// Starts as the same fallback address shown when there is no view model, so Copy URL still
        /// has an address to copy then.
        /// </summary>
        private string _currentUrl = "http://localhost:5050";

        public WebPanelQrWindow()
        {
            InitializeComponent();

            Opened += (_, _) => RenderQrFromViewModel();
        }

        private void RenderQrFromViewModel()
        {
            if (DataContext is not MainViewModel vm)
            {
                UrlText.Text = "http://localhost:5050";
                return;
            }

            var url = vm.WebPanelUrl;
            _currentUrl = url;
            UrlText.Text = url;

            try
            {
                using var gen = new QRCodeGenerator();
                // ECC level Q lets the code still scan when part of it is covered or damaged.
                using var data = gen.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
                // Scale up each QR module to make it easier to scan.
                var png = new PngByteQRCode(data);
                var bytes = png.GetGraphic(10);

                using var ms = new MemoryStream(bytes);
                QrImage.Source = new Bitmap(ms);
            }
            catch
            {
                // If encoding or decoding fails, the image is left empty while the address text
                // stays visible.
                QrImage.Source = null;
            }
        }

        private async void OnCopyUrlClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                var clipboard = GetTopLevel(this)?.Clipboard;
                if (clipboard is null)
                    return;

                var dt = new Avalonia.Input.DataTransferItem();
                dt.Set(Avalonia.Input.DataFormat.Text, _currentUrl);

                var transfer = new Avalonia.Input.DataTransfer();
                transfer.Add(dt);

                await clipboard.SetDataAsync(transfer);
            }
            catch
            {
                // Ignore clipboard errors; user can still read/type the URL manually.
            }
        }

        private void OnCloseClick(object? sender, RoutedEventArgs e)
        {
            // Posting defers the close until this click handler has returned.
            Dispatcher.UIThread.Post(Close);
        }

        protected override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }
    }
}
