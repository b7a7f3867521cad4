/*
 * Builds a frameless overlay whose constructor wires three handlers: left-button dragging,
 * top-right placement on the primary screen once opened, and hiding on Escape.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Platform;

namespace PelbeVel
{
    /// <summary>
    /// Frameless borderless overlay window for triggering playout graphic elements.
    /// Auto-docks top-right on startup. Drag empty areas to move.
    /// </summary>
    public partial class PlayoutWindow : Window
    {
        public PlayoutWindow()
        {
            InitializeComponent();

            // Default size
            Width = 260;
            Height = 600;

            // Enable window dragging (on empty areas)
            PointerPressed += (_, e) =>
            {
                // Only the left button starts a move drag; presses with other buttons leave the
                // window where it is.
                if (e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
                {
                    BeginMoveDrag(e);
                }
            };

            Opened += (_, __) =>
            {
                // Auto-dock to top-right on startup
                var screen = Screens.Primary;
                // With no primary screen reported, the window keeps its manual startup location.
                if (screen != null)
                {
                    // WorkingArea excludes taskbars; for example, X=0 and Width=1920 give X = 1920
                    // - 260 - 8 = 1652, Y = bounds.Y + 8.
                    var bounds = screen.WorkingArea;
                    var margin = 8;
                    var panelW = (int)(Width * screen.Scaling);
                    Position = new PixelPoint(
                        bounds.X + bounds.Width - panelW - margin,
                        bounds.Y + margin);
                }

                WriteDebug("PlayoutWindow opened");
            };

            // ESC to hide
            KeyDown += (_, e) =>
            {
                // Hide keeps the window instance alive rather than closing it.
                if (e.Key == Avalonia.Input.Key.Escape)
                    Hide();
            };
        }

        private static void WriteDebug(string msg) { }
    }
}
