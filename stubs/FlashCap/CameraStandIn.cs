// Stand-in for the FlashCap camera-capture library (a camera is a device, and no registry here
// serves the package). It holds only the members the program calls: one stand-in camera whose
// OpenAsync delivers generated frames (a moving colour gradient, encoded as BMP images) to the
// handler from StartAsync until StopAsync.
namespace FlashCap
{
    public enum DeviceTypes { VideoForWindows, DirectShow, V4L2, AVFoundation, StandIn }

    public sealed class VideoCharacteristics
    {
        public VideoCharacteristics(int width, int height, int framesPerSecond)
        {
            Width = width;
            Height = height;
            FramesPerSecond = framesPerSecond;
        }
        public int Width { get; }
        public int Height { get; }
        public int FramesPerSecond { get; }
        public override string ToString() => $"{Width}x{Height} [{FramesPerSecond} fps]";
    }

    public sealed class CaptureDevices
    {
        /// <summary>
        /// This stub always lists a single fixed device with one format of 320x180 at 10 fps.
        /// FlashCap's EnumerateDescriptors lists the capture devices present on the machine.
        /// </summary>
        public IEnumerable<CaptureDeviceDescriptor> EnumerateDescriptors() =>
            new[] { new CaptureDeviceDescriptor("Stand-in camera", "Generated test frames", DeviceTypes.StandIn,
                new[] { new VideoCharacteristics(320, 180, 10) }) };
    }

    public sealed class CaptureDeviceDescriptor
    {
        internal CaptureDeviceDescriptor(string name, string description, DeviceTypes deviceType, VideoCharacteristics[] characteristics)
        {
            Name = name;
            Description = description;
            DeviceType = deviceType;
            Characteristics = characteristics;
        }
        public string Name { get; }
        public string Description { get; }
        public DeviceTypes DeviceType { get; }
        public VideoCharacteristics[] Characteristics { get; }

        public Task<CaptureDevice> OpenAsync(VideoCharacteristics characteristics, Func<PixelBufferScope, Task> frameHandler) =>
            Task.FromResult(new CaptureDevice(characteristics, frameHandler));

        public override string ToString() => Name;
    }

    public sealed class CaptureDevice : IDisposable
    {
        private readonly VideoCharacteristics _characteristics;
        private readonly Func<PixelBufferScope, Task> _frameHandler;
        private CancellationTokenSource? _cts;
        private Task? _loop;

        internal CaptureDevice(VideoCharacteristics characteristics, Func<PixelBufferScope, Task> frameHandler)
        {
            _characteristics = characteristics;
            _frameHandler = frameHandler;
        }

        public Task StartAsync()
        {
            if (_loop != null) return Task.CompletedTask;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _loop = Task.Run(async () =>
            {
                var interval = TimeSpan.FromMilliseconds(1000.0 / Math.Max(1, _characteristics.FramesPerSecond));
                for (int frame = 0; !token.IsCancellationRequested; frame++)
                {
                    var buffer = new PixelBuffer(Bitmap.Gradient(_characteristics.Width, _characteristics.Height, frame));
                    try { await _frameHandler(new PixelBufferScope(buffer)); } catch { }
                    try { await Task.Delay(interval, token); } catch (OperationCanceledException) { }
                }
            });
            return Task.CompletedTask;
        }

        public async Task StopAsync()
        {
            var loop = _loop;
            _cts?.Cancel();
            _loop = null;
            if (loop != null) await loop;
        }

        /// <summary>
        /// Dispose here only cancels the frame loop and does not wait for it to end. In FlashCap,
        /// disposing a CaptureDevice also releases the capture device.
        /// </summary>
        public void Dispose() => _cts?.Cancel();
    }

    public sealed class PixelBuffer
    {
        internal PixelBuffer(byte[] image) => Image = image;
        internal byte[] Image { get; }
    }

    public sealed class PixelBufferScope
    {
        internal PixelBufferScope(PixelBuffer buffer) => Buffer = buffer;
        public PixelBuffer Buffer { get; }
    }

    public static class PixelBufferExtension
    {
        /// <summary>Returns a copy of the frame's encoded image, valid after the scope ends.</summary>
        public static byte[] CopyImage(PixelBuffer buffer) => (byte[])buffer.Image.Clone();
    }

    internal static class Bitmap
    {
        /// <summary>A 24-bit bottom-up BMP with a gradient that moves with the frame number.</summary>
        public static byte[] Gradient(int width, int height, int frame)
        {
            int stride = (width * 3 + 3) & ~3;
            int size = 54 + stride * height;
            var data = new byte[size];
            void Int(int at, int v) => BitConverter.GetBytes(v).CopyTo(data, at);
            data[0] = (byte)'B'; data[1] = (byte)'M';
            Int(2, size); Int(10, 54); Int(14, 40); Int(18, width); Int(22, height);
            data[26] = 1; data[28] = 24; Int(34, stride * height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int p = 54 + y * stride + x * 3;
                    data[p] = (byte)(x * 255 / width);
                    data[p + 1] = (byte)(y * 255 / height);
                    data[p + 2] = (byte)(frame * 8);
                }
            return data;
        }
    }
}
