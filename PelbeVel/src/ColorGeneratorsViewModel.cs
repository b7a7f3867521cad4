/*
 * Exposes two colour generators, each a KeyBorderColor made of hue, saturation and brightness
 * parameters. Both are bound to the same colorHue, colorSaturation and colorBrightness keys
 * through one ProtocolBinder, and they are told apart by index 0 or 1.
 */
using System;
using ValsaRo.Licensing;

namespace PelbeVel
{
    /// <summary>Color Generator surface: hue, saturation and brightness per generator 1/2.</summary>
    public sealed class ColorGeneratorsViewModel : IDisposable
    {
        public ColorGeneratorsViewModel(Func<string, System.Threading.Tasks.Task> send)
        {
            _binder = new ProtocolBinder(send);
            // CreateColor runs once per generator, so the two never share parameter instances.
            // Color1 binds to index 0 and Color2 to index 1.
            Color1 = CreateColor();
            Color2 = CreateColor();
            BindColor(Color1, 0);
            BindColor(Color2, 1);
        }

        public KeyBorderColor Color1 { get; }
        public KeyBorderColor Color2 { get; }

        private static KeyBorderColor CreateColor()
        {
            var hue = new AudioParam("Hue", "°", 0, 359, 0)
            {
                ShowHueScale = true,
            };
            return new KeyBorderColor(hue, new AudioParam("Saturation", "%", 0, 100), new AudioParam("Brightness", "%", 0, 100));
        }

        private void BindColor(KeyBorderColor color, int index)
        {
            _binder.Bind(color.Hue, "colorHue", index);
            _binder.Bind(color.Saturation, "colorSaturation", index);
            _binder.Bind(color.Brightness, "colorBrightness", index);
        }

        /// <summary>
        /// Requests, message handling and disposal all go through the single binder.
        /// </summary>
        public void RequestAll() => _binder.RequestAll();

        public void HandleMessage(GoStreamMessage msg) => _binder.HandleMessage(msg);

        public void Dispose() => _binder.Dispose();

        private readonly ProtocolBinder _binder;
    }
}
