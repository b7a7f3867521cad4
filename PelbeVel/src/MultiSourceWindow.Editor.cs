/*
 * The editor's remaining event handlers: on load the window takes the device's last known
 * window layout from MultiSourceStateMonitor without sending anything back; the border colour
 * swatch follows the selected window; and a rectangle drag started in OnVideoRectPointerPressed
 * moves every selected window by the pointer offset, turning canvas pixels back into the 32x18
 * position grid, so each move goes to the device as multiSourceWindowXPosition/YPosition. Shift
 * keeps the drag on one axis, and with snapping on the dragged rectangle's edges and centre catch
 * the canvas edges and centre and the other windows' edges and centres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace PelbeVel;

public partial class MultiSourceWindow : Window
{
    /// <summary>
    /// Shows the window layout that MultiSourceStateMonitor already holds for the device. The
    /// values are written silently, so they record no undo step and are not sent back. Sources
    /// and the fill source are left to the device's replies, which arrive after their lists: a
    /// combo box given a value before its list would not show it.
    /// </summary>
    private void OnWindowLoaded(object? sender, RoutedEventArgs e)
    {
        var state = MultiSourceStateMonitor.GetSnapshot();
        _isApplyingSnapshot = true;
        try
        {
            _viewModel.SetPlaceInFromRemote(state.PlaceIn ?? "Background");
            for (int i = 0; i < 4 && state.Windows != null && i < state.Windows.Length; i++)
            {
                if (state.Windows[i] == null) continue;
                state.Windows[i].VideoSource = _viewModel.VideoInputs[i].VideoSource;
                ApplySnapshotSilent(_viewModel.VideoInputs[i], state.Windows[i]);
            }
        }
        finally
        {
            _isApplyingSnapshot = false;
        }

        UpdateAllVideoRectangles();
        UpdateSelectedRectangleHighlight();
        UpdateUndoRedoButtons();
        UpdateBorderColorPreview();
    }

    /// <summary>
    /// Paints the border colour swatch from the selected window's hue, saturation and brightness.
    /// </summary>
    private void UpdateBorderColorPreview()
    {
        if (this.FindControl<Border>("BorderColorPreview") is not { } preview)
            return;

        var input = _viewModel.SelectedVideoInput;
        preview.Background = new SolidColorBrush(HsvToRgb(input.BorderHue, input.BorderSaturation, input.BorderBrightness));
    }

    /// <summary>
    /// Moves every selected window from its press-time rectangle by the pointer offset. The writes
    /// are made with _isPropagatingChange raised, because each window is placed from its own start
    /// position rather than by delta propagation.
    /// </summary>
    private void OnVideoRectPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isDragging || _draggedRectIndex < 0) return;

        var point = e.GetPosition(EditorCanvas);
        double dx = point.X - _dragStartPoint.X;
        double dy = point.Y - _dragStartPoint.Y;

        // Shift locks the drag to the axis of the first clear movement.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            if (!_axisLocked && (Math.Abs(dx) > SNAP_THRESHOLD || Math.Abs(dy) > SNAP_THRESHOLD))
            {
                _axisLocked = true;
                _lockedToXAxis = Math.Abs(dx) >= Math.Abs(dy);
            }
            if (_axisLocked)
            {
                if (_lockedToXAxis) dy = 0; else dx = 0;
            }
        }
        else
        {
            _axisLocked = false;
        }

        var dragged = _videoRectangles[_draggedRectIndex];
        double snapX = double.NaN, snapY = double.NaN;
        if (_isSnappingEnabled)
        {
            // Candidates: canvas edges and centre, and the edges and centres of visible windows
            // that are not being dragged.
            var xs = new List<double> { 0, CANVAS_WIDTH / 2, CANVAS_WIDTH };
            var ys = new List<double> { 0, CANVAS_HEIGHT / 2, CANVAS_HEIGHT };
            for (int i = 0; i < 4; i++)
            {
                if (_selectedIndices.Contains(i) || !_videoRectangles[i].IsVisible) continue;
                var r = _videoRectangles[i];
                double l = Canvas.GetLeft(r), t = Canvas.GetTop(r);
                xs.AddRange(new[] { l, l + r.Width / 2, l + r.Width });
                ys.AddRange(new[] { t, t + r.Height / 2, t + r.Height });
            }
            // A locked axis stays where it is and does not snap.
            if (!_axisLocked || _lockedToXAxis)
                dx += Snap(_dragStartLeft + dx, dragged.Width, xs, out snapX);
            if (!_axisLocked || !_lockedToXAxis)
                dy += Snap(_dragStartTop + dy, dragged.Height, ys, out snapY);
        }
        ShowSnapLines(snapX, snapY);

        _isPropagatingChange = true;
        try
        {
            foreach (var (idx, start) in _multiDragStartPositions)
            {
                var input = _viewModel.VideoInputs[idx];
                double scale = input.Scale / 100.0;
                // Inverse of UpdateVideoRectangle: remove the centring offset and the left/top
                // crop shift, then divide by one grid unit.
                double offsetLeft = (CANVAS_WIDTH - CANVAS_WIDTH * scale) / 2 + CANVAS_WIDTH * scale * input.CropLeft / 100.0;
                double offsetTop = (CANVAS_HEIGHT - CANVAS_HEIGHT * scale) / 2 + CANVAS_HEIGHT * scale * input.CropTop / 100.0;
                // The setters ignore changes of 0.001 or less, so an axis that did not move sends
                // nothing.
                input.PositionX = (start.left + dx - offsetLeft) / (CANVAS_WIDTH / 32.0);
                input.PositionY = (start.top + dy - offsetTop) / (CANVAS_HEIGHT / 18.0);
            }
        }
        finally
        {
            _isPropagatingChange = false;
        }
    }

    /// <summary>
    /// Returns the shift that puts the nearest of a span's left edge, centre or right edge on a
    /// candidate within SNAP_THRESHOLD, or 0; line receives that candidate or NaN.
    /// </summary>
    private static double Snap(double start, double length, List<double> candidates, out double line)
    {
        line = double.NaN;
        double best = SNAP_THRESHOLD + 1;
        double shift = 0;
        foreach (double edge in new[] { start, start + length / 2, start + length })
        {
            foreach (double c in candidates)
            {
                if (Math.Abs(c - edge) < Math.Abs(best) && Math.Abs(c - edge) <= SNAP_THRESHOLD)
                {
                    best = c - edge;
                    shift = best;
                    line = c;
                }
            }
        }
        return shift;
    }

    private void ShowSnapLines(double x, double y)
    {
        if (_snapLineVertical != null)
        {
            _snapLineVertical.IsVisible = !double.IsNaN(x);
            if (_snapLineVertical.IsVisible)
            {
                _snapLineVertical.StartPoint = new Point(x, 0);
                _snapLineVertical.EndPoint = new Point(x, CANVAS_HEIGHT);
            }
        }
        if (_snapLineHorizontal != null)
        {
            _snapLineHorizontal.IsVisible = !double.IsNaN(y);
            if (_snapLineHorizontal.IsVisible)
            {
                _snapLineHorizontal.StartPoint = new Point(0, y);
                _snapLineHorizontal.EndPoint = new Point(CANVAS_WIDTH, y);
            }
        }
    }

    /// <summary>
    /// Ends a rectangle drag: detaches the handlers added on press, drops the press-time undo
    /// snapshot of every window that did not actually move, and clears the drag state.
    /// </summary>
    private void OnVideoRectPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is Rectangle rect)
        {
            rect.PointerMoved -= OnVideoRectPointerMoved;
            rect.PointerReleased -= OnVideoRectPointerReleased;
        }
        e.Pointer.Capture(null);

        foreach (var idx in _multiDragStartPositions.Keys)
        {
            var stack = _undoStacks[idx];
            var input = _viewModel.VideoInputs[idx];
            if (stack.Count > 0
                && Math.Abs(stack[^1].PositionX - input.PositionX) < 0.001
                && Math.Abs(stack[^1].PositionY - input.PositionY) < 0.001)
            {
                stack.RemoveAt(stack.Count - 1);
            }
        }

        _isDragging = false;
        _isDraggingRect = false;
        _draggedRectIndex = -1;
        _axisLocked = false;
        _multiDragStartPositions.Clear();
        ShowSnapLines(double.NaN, double.NaN);
        _lastModifiedProperty = null;
        _lastModifiedWindowIndex = -1;
        UpdateUndoRedoButtons();
    }
}
