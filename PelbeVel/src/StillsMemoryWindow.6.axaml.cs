/*
 * Code-behind for the stills memory window, a partial class whose constructor only loads the
 * window's markup.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace PelbeVel;

/// <summary>
/// Stills Memory / Media Cache window — a grid of image slots. Each slot shows
/// its image or its name, a number badge and a button that clears the slot.
/// </summary>
public partial class StillsMemoryWindow : Window
{
    public StillsMemoryWindow()
    {
        // Builds the controls declared in the markup, so any code that touches them must come
        // after this call.
        InitializeComponent();
    }
}
