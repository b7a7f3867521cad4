/*
 * Code-behind for a title-bar control that drives the Window it sits in, finding that Window by
 * walking up the visual tree each time it is needed. A left press on the title area starts a move
 * drag, and a left double-click toggles maximize instead. The three buttons minimize, toggle
 * maximize and close the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace PelbeVel
{
    public partial class CustomTitleBar : UserControl
    {
        public static readonly StyledProperty<string> TitleProperty =
            AvaloniaProperty.Register<CustomTitleBar, string>(nameof(Title));

        public string Title
        {
            get => GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public CustomTitleBar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Looked up afresh on every access, so it is null until the control is attached under a
        /// Window; DragPressed, ToggleMaximize and CloseClick then do nothing.
        /// </summary>
        private Window? Window => this.FindAncestorOfType<Window>();

        private void DragPressed(object? sender, PointerPressedEventArgs e)
        {
            if (Window is null) return;

            var point = e.GetCurrentPoint(this);

            // The double-click check runs first so that the second press of a double-click toggles
            // maximize instead of starting another drag.
            if (point.Properties.IsLeftButtonPressed && e.ClickCount == 2)
            {
                ToggleMaximize();
                return;
            }

            if (point.Properties.IsLeftButtonPressed)
            {
                Window.BeginMoveDrag(e);
            }
        }

        private void TitleBarDoubleTap(object? sender, TappedEventArgs e)
        {
            ToggleMaximize();
        }

        private void MinimizeClick(object? sender, RoutedEventArgs e)
        {
            Window!.WindowState = WindowState.Minimized;
        }

        private void MaximizeClick(object? sender, RoutedEventArgs e)
        {
            ToggleMaximize();
        }

        private void CloseClick(object? sender, RoutedEventArgs e)
        {
            Window?.Close();
        }

        private void ToggleMaximize()
        {
            if (Window is null) return;

            // Any state other than Maximized, including Minimized, goes to Maximized.
            Window.WindowState = Window.WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }
    }
}
