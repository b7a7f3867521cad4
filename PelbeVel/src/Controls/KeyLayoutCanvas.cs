/*
 * Draws a 16:9 preview frame for a keyer layout and lets the mouse edit it. The layout is taken
 * from the DataContext, and the control redraws whenever any of its value objects raises
 * PropertyChanged. Every drawn shape is worked out again on each pass from the current values
 * through FrameRect, ToPoint, KeyRect and MaskRect, so nothing drawn is cached between renders. A
 * press hit-tests the point to pick a DragMode and stores the start values. Moves then write new
 * values straight into the layout, and the PropertyChanged events that follow trigger the redraw.
 * A release ends the drag, and the wheel steps the key size.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace PelbeVel.Controls
{
    /// <summary>
    /// Position units run from -16 to 16 across the frame width and from -9 to 9 down its height,
    /// with 0,0 at the centre and positive Y pointing down the screen.
    /// </summary>
    public sealed class KeyLayoutCanvas : Control
    {
        /// <summary>
        /// A position of ±16 maps exactly to the left or right frame edge, and ±9 maps to the top
        /// or bottom edge.
        /// </summary>
        private const double PositionRangeX = 16d;
        private const double PositionRangeY = 9d;
        /// <summary>
        /// Side length in pixels of the square drag handles. It is also the arm length of the
        /// sample crosshair.
        /// </summary>
        private const double HandleSize = 9d;
        /// <summary>
        /// Pick radius in pixels for handles, corners and the wipe marker. The sample point gets 2
        /// extra pixels.
        /// </summary>
        private const double HitDistance = 8d;

        private static readonly IBrush FrameBrush = new SolidColorBrush(Color.Parse("#0B0E16"));
        private static readonly IPen FramePen = new Pen(new SolidColorBrush(Color.Parse("#3A4560")));
        private static readonly IPen GuidePen = new Pen(
            new SolidColorBrush(Color.Parse("#232A3A")), 1d,
            new DashStyle(new[] { 3d, 3d }, 0));
        private static readonly Color KeyColor = Color.Parse("#58A6FF");
        private static readonly Color MaskColor = Color.Parse("#E5A50A");
        private static readonly Color SampleColor = Color.Parse("#3FB950");
        private static readonly Color WipeColor = Color.Parse("#BC8CFF");
        private static readonly IBrush LabelBrush = new SolidColorBrush(Color.Parse("#7A8499"));
        private static readonly IBrush ReadoutBackground = new SolidColorBrush(Color.Parse("#1E2433"), 0.92d);

        /// <summary>
        /// Null whenever the DataContext is not an IKeyLayout. Every handler returns early in that
        /// case.
        /// </summary>
        private IKeyLayout _layout;
        /// <summary>
        /// Anything other than None means a drag is active. The readout is shown, and pointer moves
        /// edit values instead of only updating the cursor.
        /// </summary>
        private DragMode _drag;
        /// <summary>
        /// Pointer position at press time. Move and MaskMove measure their total offset from here
        /// rather than adding up step by step, so a drag cannot drift.
        /// </summary>
        private Point _dragStart;
        private double _startX;
        private double _startY;
        /// <summary>
        /// Mask start, end, vertical start and vertical end at press time, in percent of the key
        /// rectangle. MaskMove uses them to clamp its shift.
        /// </summary>
        private (double H, double He, double V, double Ve) _startMask;
        /// <summary>
        /// Exactly the sources that had OnSourceChanged added, so Unsubscribe can remove the
        /// handler from each one even after the layout has changed.
        /// </summary>
        private readonly List<INotifyPropertyChanged> _subscriptions = new List<INotifyPropertyChanged>();

        public KeyLayoutCanvas()
        {
            ClipToBounds = true;
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            // A DataContext change while detached is left alone, because attaching calls
            // Resubscribe anyway.
            if (this.IsAttachedToVisualTree()) Resubscribe();
        }

        protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            Resubscribe();
        }

        protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            // Removes the handlers so the layout's value objects stop referring to a control that
            // is no longer shown.
            Unsubscribe();
        }

        private void Resubscribe()
        {
            // Clears the old handlers first, so calling this repeatedly never adds OnSourceChanged
            // twice to the same source.
            Unsubscribe();
            _layout = DataContext as IKeyLayout;
            if (_layout != null)
            {
                var sources = new INotifyPropertyChanged[]
                {
                    _layout.Size, _layout.XPosition, _layout.YPosition, _layout.Resize,
                    _layout.MaskHStart, _layout.MaskHEnd, _layout.MaskVStart,
                    _layout.MaskVEnd, _layout.MaskEnable, _layout.SampleEnable,
                    _layout.SampleX, _layout.SampleY, _layout.WipeX, _layout.WipeY,
                };
                // OfType drops null entries, so a layout without sample, wipe or resize values
                // subscribes only to the ones it has.
                foreach (var source in sources.OfType<INotifyPropertyChanged>())
                {
                    source.PropertyChanged += OnSourceChanged;
                    _subscriptions.Add(source);
                }
            }
            InvalidateVisual();
        }

        private void Unsubscribe()
        {
            foreach (var source in _subscriptions)
                source.PropertyChanged -= OnSourceChanged;
            _subscriptions.Clear();
        }

        private void OnSourceChanged(object sender, PropertyChangedEventArgs e) => InvalidateVisual();

        /// <summary>
        /// A layout with no Resize switch counts as always resized. The key is then placed by Size
        /// and position instead of filling the frame.
        /// </summary>
        private bool IsResizeOn => _layout != null && (_layout.Resize == null || _layout.Resize.IsOn);

        /// <summary>
        /// The sample point can only be dragged when its switch is on and both coordinates exist.
        /// Render may still draw it dimmed while the switch is off.
        /// </summary>
        private bool IsSampleOn => _layout?.SampleEnable?.IsOn == true
            && _layout.SampleX != null && _layout.SampleY != null;

        private bool HasWipe => _layout?.WipeX != null && _layout.WipeY != null;

        /// <summary>
        /// Largest 16:9 rectangle that fits in the bounds, centred. For bounds of 400×180, the
        /// width 400 would need a height of 225. So the height is capped at 180, the width becomes
        /// 320, and the rectangle starts at x 40, y 0.
        /// </summary>
        private Rect FrameRect
        {
            get
            {
                var width = Bounds.Width;
                var height = width * 9d / PositionRangeX;
                if (height > Bounds.Height)
                {
                    height = Bounds.Height;
                    width = height * PositionRangeX / 9d;
                }
                return new Rect((Bounds.Width - width) / 2d, (Bounds.Height - height) / 2d, width, height);
            }
        }

        /// <summary>
        /// Maps layout units to pixels around the frame centre. With a 320-pixel-wide frame centred
        /// at x 200, x 8 lands at 200 + 8/16 × 160 = 280.
        /// </summary>
        private Point ToPoint(double x, double y)
        {
            var r = FrameRect;
            return new Point(
                r.Center.X + x / PositionRangeX * r.Width / 2d,
                r.Center.Y + y / PositionRangeY * r.Height / 2d);
        }

        private Point SamplePoint() => ToPoint(_layout.SampleX.Value, _layout.SampleY.Value);

        /// <summary>
        /// Size is a percent of the full frame on each axis, so the key keeps its 16:9 shape. For
        /// example, Size 50 on a 320×180 frame gives a 160×90 rectangle centred on the position.
        /// With resize off, the key is the whole frame.
        /// </summary>
        private Rect KeyRect
        {
            get
            {
                var frame = FrameRect;
                if (_layout == null || !IsResizeOn) return frame;
                var scale = _layout.Size.Value / 100d;
                var center = ToPoint(_layout.XPosition.Value, _layout.YPosition.Value);
                var width = frame.Width * scale;
                var height = frame.Height * scale;
                return new Rect(center.X - width / 2d, center.Y - height / 2d, width, height);
            }
        }

        /// <summary>
        /// Mask edges are percents of the key rectangle, not of the frame, so the mask moves and
        /// scales with the key. Min and Max keep the rectangle valid even if a start value is
        /// larger than its end value.
        /// </summary>
        private Rect MaskRect
        {
            get
            {
                var key = KeyRect;
                if (_layout == null) return key;
                var x1 = key.Left + key.Width * _layout.MaskHStart.Value / 100d;
                var x2 = key.Left + key.Width * _layout.MaskHEnd.Value / 100d;
                var y1 = key.Top + key.Height * _layout.MaskVStart.Value / 100d;
                var y2 = key.Top + key.Height * _layout.MaskVEnd.Value / 100d;
                return new Rect(
                    new Point(Math.Min(x1, x2), Math.Min(y1, y2)),
                    new Point(Math.Max(x1, x2), Math.Max(y1, y2)));
            }
        }

        /// <summary>
        /// One handle at the middle of each mask edge. HitTest and Render both use this order.
        /// </summary>
        private (DragMode Mode, Point Center)[] MaskHandles()
        {
            var m = MaskRect;
            return new[]
            {
                (DragMode.MaskLeft, new Point(m.Left, m.Center.Y)),
                (DragMode.MaskRight, new Point(m.Right, m.Center.Y)),
                (DragMode.MaskTop, new Point(m.Center.X, m.Top)),
                (DragMode.MaskBottom, new Point(m.Center.X, m.Bottom)),
            };
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            var frame = FrameRect;
            context.FillRectangle(FrameBrush, frame);

            // Centre guides
            context.DrawLine(GuidePen, new Point(frame.Center.X, frame.Top),
                new Point(frame.Center.X, frame.Bottom));
            context.DrawLine(GuidePen, new Point(frame.Left, frame.Center.Y),
                new Point(frame.Right, frame.Center.Y));
            context.DrawRectangle(null, FramePen, frame);

            if (_layout == null) return;

            var resizeOn = IsResizeOn;
            var maskOn = _layout.MaskEnable.IsOn;
            var key = KeyRect;

            var fill = new SolidColorBrush(KeyColor, resizeOn ? 0.18 : 0.08);
            var keyPen = new Pen(new SolidColorBrush(KeyColor, resizeOn ? 1d : 0.45),
                thickness: resizeOn ? 2 : 1);

            // The key, mask and markers are clipped to the frame. The corner and mask handles are
            // drawn after the clip ends, so they stay grabbable even when the key reaches past the
            // frame.
            using (context.PushClip(frame))
            {
                context.FillRectangle(fill, key);
                context.DrawRectangle(null, keyPen, key);

                // The mask outline is always drawn. It is only dimmed and thinned when masking is
                // off.
                var maskPen = new Pen(new SolidColorBrush(MaskColor, maskOn ? 1d : 0.4),
                    thickness: maskOn ? 1.5 : 1, dashStyle: new DashStyle(new[] { 4d, 3d }, 0));
                context.DrawRectangle(null, maskPen, MaskRect);

                if (HasWipe)
                    DrawWipeCenter(context, ToPoint(_layout.WipeX.Value, _layout.WipeY.Value));
                // Drawn whenever all three sample values exist, dimmed when the sample is off. Its
                // hit test still needs IsSampleOn.
                if (_layout.SampleX != null && _layout.SampleY != null && _layout.SampleEnable != null)
                    DrawSamplePoint(context, SamplePoint(), IsSampleOn);
            }

            if (resizeOn)
            {
                foreach (var corner in new[] { key.TopLeft, key.TopRight, key.BottomLeft, key.BottomRight })
                    DrawHandle(context, corner, KeyColor);
            }
            if (maskOn)
            {
                foreach (var handle in MaskHandles())
                    DrawHandle(context, handle.Center, MaskColor);
            }

            // With resize off, KeyRect is the full frame and has no handles, so this label
            // explains why the key cannot be moved.
            if (!resizeOn)
                DrawLabel(context, "Size/Position off – full frame", new Point(frame.Left + 6, frame.Bottom - 18));

            // The numeric readout shows only while a drag is active. Release clears _drag and
            // redraws to remove it.
            if (_drag != DragMode.None)
                DrawReadout(context, frame);
        }

        private static void DrawHandle(DrawingContext context, Point center, Color color)
        {
            var rect = new Rect(center.X - HandleSize / 2d, center.Y - HandleSize / 2d,
                HandleSize, HandleSize);
            context.FillRectangle(new SolidColorBrush(color), rect);
            context.DrawRectangle(null, new Pen(Brushes.White), rect);
        }

        private static void DrawSamplePoint(DrawingContext context, Point center, bool active)
        {
            var pen = new Pen(new SolidColorBrush(SampleColor, active ? 1d : 0.4),
                thickness: active ? 2 : 1);
            context.DrawLine(pen, new Point(center.X - HandleSize, center.Y),
                new Point(center.X + HandleSize, center.Y));
            context.DrawLine(pen, new Point(center.X, center.Y - HandleSize),
                new Point(center.X, center.Y + HandleSize));
            context.DrawEllipse(null, pen, center, 5d, 5d);
        }

        /// <summary>
        /// Diamond-shaped marker with its points size pixels above, right, below and left of the
        /// centre.
        /// </summary>
        private static void DrawWipeCenter(DrawingContext context, Point center)
        {
            const double size = 7d;
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(new Point(center.X, center.Y - size), true);
                ctx.LineTo(new Point(center.X + size, center.Y));
                ctx.LineTo(new Point(center.X, center.Y + size));
                ctx.LineTo(new Point(center.X - size, center.Y));
                ctx.EndFigure(true);
            }
            context.DrawGeometry(new SolidColorBrush(WipeColor, 0.85),
                new Pen(Brushes.White), geometry);
        }

        /// <summary>
        /// Uses the invariant culture for this fixed label. DrawReadout formats its numbers with
        /// the current culture.
        /// </summary>
        private static void DrawLabel(DrawingContext context, string text, Point point)
        {
            var formatted = new FormattedText(text, CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Typeface.Default, 10, LabelBrush);
            context.DrawText(formatted, point);
        }

        /// <summary>
        /// Shows the values the active drag is changing. The default branch covers all the mask
        /// modes.
        /// </summary>
        private void DrawReadout(DrawingContext context, Rect frame)
        {
            if (_layout == null) return;
            var culture = CultureInfo.CurrentCulture;
            string text;
            switch (_drag)
            {
                case DragMode.Move:
                case DragMode.Resize:
                    text = $"Size {_layout.Size.Value.ToString("0", culture)} %   X {_layout.XPosition.Value.ToString("0.00", culture)}   Y {_layout.YPosition.Value.ToString("0.00", culture)}";
                    break;
                case DragMode.Sample:
                    text = $"Sample X {_layout.SampleX.Value.ToString("0.00", culture)}   Y {_layout.SampleY.Value.ToString("0.00", culture)}";
                    break;
                case DragMode.Wipe:
                    // The "0.##" format drops trailing zeros, so 1.50 shows as 1.5 and 2.00 as 2.
                    text = $"Wipe X {_layout.WipeX.Value.ToString("0.##", culture)}   Y {_layout.WipeY.Value.ToString("0.##", culture)}";
                    break;
                default:
                    text = $"H {_layout.MaskHStart.Value.ToString("0", culture)}–{_layout.MaskHEnd.Value.ToString("0", culture)} %   V {_layout.MaskVStart.Value.ToString("0", culture)}–{_layout.MaskVEnd.Value.ToString("0", culture)} %";
                    break;
            }

            var formatted = new FormattedText(text, culture, FlowDirection.LeftToRight,
                Typeface.Default, 11, Brushes.White);
            var bounds = new Rect(frame.Left + 6, frame.Top + 6,
                formatted.Width + 12, formatted.Height + 6);
            context.FillRectangle(ReadoutBackground, bounds, 3);
            context.DrawText(formatted, new Point(bounds.X + 6, bounds.Y + 3));
        }

        /// <summary>
        /// Earlier checks take priority when targets overlap. The order is Ctrl-drag of the mask
        /// body, then the sample point, the wipe marker, the mask edge handles, the key corners,
        /// and last the key body. So a point on both the key body and a marker picks the marker.
        /// </summary>
        private DragMode HitTest(Point point, bool ctrl = false)
        {
            if (_layout == null) return DragMode.None;

            // Moving the mask itself takes precedence while its rectangle is enabled.
            if (ctrl && _layout.MaskEnable.IsOn)
            {
                var mask = MaskRect;
                if (mask.Contains(point)) return DragMode.MaskMove;
            }
            // The sample gets a pick radius of 10 pixels instead of 8.
            if (IsSampleOn && Distance(point, SamplePoint()) <= HitDistance + 2)
                return DragMode.Sample;
            if (HasWipe && Distance(point, ToPoint(_layout.WipeX.Value, _layout.WipeY.Value)) <= HitDistance)
                return DragMode.Wipe;
            if (_layout.MaskEnable.IsOn)
            {
                foreach (var (mode, center) in MaskHandles())
                    if (Distance(point, center) <= HitDistance) return mode;
            }
            if (IsResizeOn)
            {
                var key = KeyRect;
                // Every corner maps to the same Resize mode, because resizing is measured from the
                // key centre and not from the grabbed corner.
                foreach (var corner in new[] { key.TopLeft, key.TopRight, key.BottomLeft, key.BottomRight })
                    if (Distance(point, corner) <= HitDistance) return DragMode.Resize;
                if (key.Contains(point)) return DragMode.Move;
            }
            return DragMode.None;
        }

        /// <summary>
        /// Straight-line pixel distance, compared against HitDistance.
        /// </summary>
        private static double Distance(Point a, Point b)
            => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        /// <summary>
        /// Hover cursor for each mode: a four-way arrow for moves, edge arrows for the mask sides,
        /// and a corner arrow for resize.
        /// </summary>
        private static Cursor CursorFor(DragMode mode)
        {
            return mode switch
            {
                DragMode.Move or DragMode.Sample or DragMode.Wipe or DragMode.MaskMove
                    => new Cursor(StandardCursorType.SizeAll),
                DragMode.Resize => new Cursor(StandardCursorType.BottomRightCorner),
                DragMode.MaskLeft or DragMode.MaskRight => new Cursor(StandardCursorType.SizeWestEast),
                DragMode.MaskTop or DragMode.MaskBottom => new Cursor(StandardCursorType.SizeNorthSouth),
                _ => Cursor.Default,
            };
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            if (_layout == null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            var point = e.GetPosition(this);
            // Ctrl enables MaskMove when the press is inside the mask rectangle.
            var mode = HitTest(point, e.KeyModifiers.HasFlag(KeyModifiers.Control));
            if (mode == DragMode.None) return;

            // A double click on the key body puts it back at the frame centre instead of starting
            // a drag.
            if (e.ClickCount == 2 && mode == DragMode.Move)
            {
                _layout.XPosition.Value = 0d;
                _layout.YPosition.Value = 0d;
                e.Handled = true;
                return;
            }

            _drag = mode;
            _dragStart = point;
            // All start values are captured whatever the mode. Only Move reads _startX and
            // _startY, and only MaskMove reads _startMask.
            _startX = _layout.XPosition.Value;
            _startY = _layout.YPosition.Value;
            _startMask = (_layout.MaskHStart.Value, _layout.MaskHEnd.Value,
                _layout.MaskVStart.Value, _layout.MaskVEnd.Value);
            // Capturing the pointer keeps moves and the release coming here even when the pointer
            // leaves the control mid-drag.
            e.Pointer.Capture(this);
            e.Handled = true;
            InvalidateVisual();
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (_layout == null) return;
            var point = e.GetPosition(this);
            // With no drag active, a move only updates the hover cursor.
            if (_drag == DragMode.None)
            {
                Cursor = CursorFor(HitTest(point, e.KeyModifiers.HasFlag(KeyModifiers.Control)));
                return;
            }

            var frame = FrameRect;
            var key = KeyRect;
            switch (_drag)
            {
                case DragMode.Move:
                    // The pixel offset from the press point is turned into layout units. Dragging
                    // 80 pixels right on a 320-pixel-wide frame adds 80/160 × 16 = 8 to X.
                    _layout.XPosition.Value = _startX + (point.X - _dragStart.X) / (frame.Width / 2d) * PositionRangeX;
                    _layout.YPosition.Value = _startY + (point.Y - _dragStart.Y) / (frame.Height / 2d) * PositionRangeY;
                    break;
                case DragMode.Resize:
                    // The new size puts the grabbed corner under the pointer on whichever axis
                    // reaches further from the key centre. For example, 120 pixels right of centre
                    // on a 320-pixel-wide frame gives 120/160 = 0.75, so Size becomes 75. That
                    // makes the half-width 0.75 × 160 = 120.
                    var scaleX = Math.Abs(point.X - key.Center.X) / (frame.Width / 2d);
                    var scaleY = Math.Abs(point.Y - key.Center.Y) / (frame.Height / 2d);
                    _layout.Size.Value = Math.Max(scaleX, scaleY) * 100d;
                    break;
                case DragMode.MaskLeft:
                    // Each edge handle is limited by the opposite edge, so the start can never go
                    // past the end.
                    _layout.MaskHStart.Value = Math.Min(Percent(point.X, key.Left, key.Width),
                        _layout.MaskHEnd.Value);
                    break;
                case DragMode.MaskRight:
                    _layout.MaskHEnd.Value = Math.Max(Percent(point.X, key.Left, key.Width),
                        _layout.MaskHStart.Value);
                    break;
                case DragMode.MaskTop:
                    _layout.MaskVStart.Value = Math.Min(Percent(point.Y, key.Top, key.Height),
                        _layout.MaskVEnd.Value);
                    break;
                case DragMode.MaskBottom:
                    _layout.MaskVEnd.Value = Math.Max(Percent(point.Y, key.Top, key.Height),
                        _layout.MaskVStart.Value);
                    break;
                case DragMode.Sample:
                    // Sample and wipe take absolute positions from the frame centre, not offsets,
                    // so the marker jumps to the pointer.
                    _layout.SampleX.Value = (point.X - frame.Center.X) / (frame.Width / 2d) * PositionRangeX;
                    _layout.SampleY.Value = (point.Y - frame.Center.Y) / (frame.Height / 2d) * PositionRangeY;
                    break;
                case DragMode.Wipe:
                    _layout.WipeX.Value = (point.X - frame.Center.X) / (frame.Width / 2d) * PositionRangeX;
                    _layout.WipeY.Value = (point.Y - frame.Center.Y) / (frame.Height / 2d) * PositionRangeY;
                    break;
                case DragMode.MaskMove:
                    MoveMask(point, key);
                    break;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Shifts all four mask edges by the same percent, so the mask keeps its size.
        /// </summary>
        private void MoveMask(Point point, Rect key)
        {
            if (_layout == null || key.Width <= 0 || key.Height <= 0) return;

            var deltaX = (point.X - _dragStart.X) / key.Width * 100d;
            var deltaY = (point.Y - _dragStart.Y) / key.Height * 100d;

            // The clamp keeps the shifted mask inside 0 to 100. For example, with H 10 and He 60,
            // a drag worth +50% is cut to +40, giving 50 to 100.
            deltaX = Math.Clamp(deltaX, -_startMask.H, 100d - _startMask.He);
            deltaY = Math.Clamp(deltaY, -_startMask.V, 100d - _startMask.Ve);

            _layout.MaskHStart.Value = _startMask.H + deltaX;
            _layout.MaskHEnd.Value = _startMask.He + deltaX;
            _layout.MaskVStart.Value = _startMask.V + deltaY;
            _layout.MaskVEnd.Value = _startMask.Ve + deltaY;
        }

        /// <summary>
        /// Converts a pixel coordinate into a percent of the span from start to start plus length,
        /// clamped to 0–100. A zero or negative length gives 0 instead of dividing by zero.
        /// </summary>
        private static double Percent(double value, double start, double length)
            => length <= 0 ? 0 : Math.Clamp((value - start) / length * 100d, 0, 100);

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            // A release with no drag active, such as after a double-click recentre, does nothing.
            if (_drag == DragMode.None) return;
            _drag = DragMode.None;
            e.Pointer.Capture(null);
            e.Handled = true;
            InvalidateVisual();
        }

        /// <summary>
        /// Scrolling over the key steps Size by one unit up or down.
        /// </summary>
        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            if (_layout == null || !IsResizeOn) return;
            var point = e.GetPosition(this);
            if (!KeyRect.Contains(point)) return;

            // Uses horizontal scroll when there is no vertical scroll. Only the sign of the delta
            // is used, so one wheel event is always a single step.
            var delta = e.Delta.Y != 0 ? e.Delta.Y : e.Delta.X;
            if (delta == 0) return;
            // The Ctrl and Shift states are passed on to StepBy along with the direction.
            _layout.Size.StepBy(delta > 0 ? 1 : -1,
                e.KeyModifiers.HasFlag(KeyModifiers.Control), e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            e.Handled = true;
        }

        /// <summary>
        /// What a press grabbed, chosen by HitTest. It sets both the cursor and how OnPointerMoved
        /// updates the layout.
        /// </summary>
        private enum DragMode
        {
            None,
            Move,
            Resize,
            MaskLeft,
            MaskRight,
            MaskTop,
            MaskBottom,
            Sample,
            Wipe,
            MaskMove,
        }
    }
}
