/*
 * Parses four half-opacity colours once, into static fields that every window instance shares.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace PelbeVel
{
    public partial class MultiSourceWindow : Window
    {
        // ── RECTANGLE COLORS ──
        private static readonly Color _rectColor1 = Color.Parse("#807C363D");
        /// <summary>
        /// The leading 80 is the alpha byte in #AARRGGBB form: 128 of 255, so about half opacity.
        /// </summary>
        private static readonly Color _rectColor2 = Color.Parse("#808E9045");
        private static readonly Color _rectColor3 = Color.Parse("#80404477");
        private static readonly Color _rectColor4 = Color.Parse("#80476448");
    }
}
