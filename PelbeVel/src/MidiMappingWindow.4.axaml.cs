/*
 * Nests a private two-value enum, Assign or Search, inside the partial window class.
 */
using Avalonia.Controls;

namespace PelbeVel
{
    public partial class MidiMappingWindow : Window
    {
        /// <summary>
        /// Being private and nested, only this window's code can use it.
        /// </summary>
        private enum CaptureTarget
        {
            Assign,
            Search
        }
    }
}
