/*
 * Draws and edits a compressor transfer curve for the effect block found in DataContext, with
 * input dB across and output dB up, built from that block's threshold, ratio and gain parameters.
 * While the control is attached to the visual tree it listens to those parameters and to the
 * enable switch, and any property change on them repaints the control. Pointer handling hit-tests
 * two handles, captures the pointer on press, and on each move turns the pointer position back
 * into dB and writes it into the parameters. Drawing and dragging use the same mapping helpers, so
 * handle positions and parameter values stay in step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace PelbeVel.Controls
{
    /// <summary>
    /// Transfer-curve editor for the Compressor chain block. The x-axis is the
    /// input level, the y-axis the output level — the identity diagonal is
    /// unity gain and everything the gate/compressor does lives in the gap
    /// between that diagonal and the line drawn here.
    ///
    /// The path is linear below the knee, Input/Ratio above it, then Gain.
    ///
    /// Two handles:
    ///   • Knee (Threshold + Gain)  : drag moves the corner — Threshold via x,
    ///                                Gain via the y offset above the line it is
    ///                                locked to. Threshold and Gain stay
    ///                                independent.
    ///   • Ratio end point          : drag bends the whole above-knee line;
    ///                                horizontal collapses it to a hard limit.
    /// </summary>
    public sealed class CompressorCurveControl : Control
    {
        // dB range of the axes.
        private const double InMin = -60, InMax = 0;
        /// <summary>
        /// The output axis reaches 10 dB above the input maximum so positive gain stays visible
        /// above 0 dB; YOf clamps to this range, while XOf does not clamp input values.
        /// </summary>
        private const double OutMin = -60, OutMax = 10;
        /// <summary>
        /// Both axes share these values; 0 is within both ranges, so every entry draws a vertical
        /// and a horizontal line.
        /// </summary>
        private static readonly double[] GridLines = { -50, -40, -30, -20, -10, 0 };

        /// <summary>
        /// The left and bottom margins leave room for the tick labels that DrawLabel places outside
        /// the plot rectangle.
        /// </summary>
        private const double MarginLeft = 34;
        private const double MarginRight = 12;
        private const double MarginTop = 10;
        private const double MarginBottom = 20;
        private const double HandleRadius = 7;
        /// <summary>
        /// This is larger than the drawn handle radius of 7, so a press up to 13 px from a handle's
        /// centre still grabs it.
        /// </summary>
        private const double HitRadius = 13;

        // ----- Param owner -----

        private AudioEffectBlock? _block;
        /// <summary>
        /// These are the objects whose PropertyChanged is hooked to OnValueChanged; keeping them in
        /// a list lets Unsubscribe remove exactly those handlers even after DataContext has already
        /// changed.
        /// </summary>
        private readonly List<INotifyPropertyChanged> _subscriptions;

        /// <summary>
        /// ClipToBounds stops the curve and handles from painting outside the control.
        /// </summary>
        public CompressorCurveControl()
        {
            _subscriptions = new List<INotifyPropertyChanged>();
            ClipToBounds = true;
            Focusable = false;
        }

        /// <summary>
        /// A DataContext change before attachment is ignored here, because OnAttachedToVisualTree
        /// subscribes anyway once the control is attached.
        /// </summary>
        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            if (Avalonia.VisualTree.VisualExtensions.IsAttachedToVisualTree(this))
                Resubscribe();
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            Resubscribe();
        }

        /// <summary>
        /// Detaching drops every handler and the block reference, so a removed control is not kept
        /// alive by the block's parameters.
        /// </summary>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            Unsubscribe();
        }

        /// <summary>
        /// Unsubscribe runs first so that handlers are never added twice; a DataContext that is not
        /// an AudioEffectBlock, or one with fewer than 5 parameters, leaves the list empty and the
        /// control shows only the grid.
        /// </summary>
        private void Resubscribe()
        {
            Unsubscribe();
            _block = DataContext as AudioEffectBlock;
            // Params 0, 1 and 4 are the ones this control owns: Threshold,
            // Ratio, Gain. The rest don't show on the curve.
            if (_block is { Parameters.Count: >= 5 })
            {
                _subscriptions.Add(_block.Parameters[0]);
                _subscriptions.Add(_block.Parameters[1]);
                _subscriptions.Add(_block.Parameters[4]);
                if (_block.Enable is not null)
                    _subscriptions.Add(_block.Enable);
                foreach (var sub in _subscriptions)
                    sub.PropertyChanged += OnValueChanged;
            }
            // The repaint runs even when nothing was subscribed, so a removed or invalid block
            // clears the old curve.
            InvalidateVisual();
        }

        private void Unsubscribe()
        {
            foreach (var sub in _subscriptions)
                sub.PropertyChanged -= OnValueChanged;
            _subscriptions.Clear();
            _block = null;
        }

        private void OnValueChanged(object? sender, PropertyChangedEventArgs e)
            => InvalidateVisual();

        /// <summary>
        /// These return null unless the block has at least 5 parameters; Render and HitTest bail
        /// out on null, so no curve or handle exists without a valid block.
        /// </summary>
        private AudioParam? Threshold => _block is { Parameters.Count: >= 5 } ? _block.Parameters[0] : null;
        private AudioParam? Ratio => _block is { Parameters.Count: >= 5 } ? _block.Parameters[1] : null;
        private AudioParam? Gain => _block is { Parameters.Count: >= 5 } ? _block.Parameters[4] : null;

        // ----- Coordinate mapping -----

        private Rect Plot => new(MarginLeft, MarginTop,
            Math.Max(1, Bounds.Width - MarginLeft - MarginRight),
            Math.Max(1, Bounds.Height - MarginTop - MarginBottom));

        /// <summary>
        /// Linear map from dB to pixels, e.g. with a plot 200 px wide starting at x=34, -30 dB maps
        /// to 34 + 0.5*200 = 134.
        /// </summary>
        private double XOf(double inDb) => Plot.X + (inDb - InMin) / (InMax - InMin) * Plot.Width;
        private double YOf(double outDb) => Plot.Bottom - (Math.Clamp(outDb, OutMin, OutMax) - OutMin) / (OutMax - OutMin) * Plot.Height;

        /// <summary>
        /// InOf and OutOf invert XOf and YOf without clamping, so a drag past the plot edge yields
        /// dB values outside the axis range.
        /// </summary>
        private double InOf(double x) => InMin + (x - Plot.X) / Plot.Width * (InMax - InMin);
        private double OutOf(double y) => OutMin + (Plot.Bottom - y) / Plot.Height * (OutMax - OutMin);

        /// <summary>
        /// Below the threshold the input passes at 1:1; above it, each dB over the threshold
        /// becomes 1/ratio dB, and gain then shifts the whole curve. For example, threshold -20,
        /// ratio 4 and gain 3 give -8 → -20 + 12/4 + 3 = -14, and -30 → -30 + 3 = -27.
        /// </summary>
        private static double Transfer(double input, double threshold, double ratio, double gain)
        {
            double atten = input < threshold ? input : threshold + (input - threshold) / ratio;
            return atten + gain;
        }

        /// <summary>
        /// At input == threshold both branches of Transfer agree, so the knee sits at output
        /// threshold + gain.
        /// </summary>
        private Point KneePoint(double t, double r, double g)
            => new(XOf(t), YOf(Transfer(t, t, r, g)));

        /// <summary>
        /// The ratio handle is always pinned to the 0 dB input edge, so only its height varies.
        /// </summary>
        private Point RatioPoint(double t, double r, double g)
            => new(XOf(0), YOf(Transfer(0, t, r, g)));

        // ----- Render -----

        public override void Render(DrawingContext context)
        {
            base.Render(context);

            var plot = Plot;
            context.DrawRectangle(BackgroundBrush, null, new Rect(Bounds.Size), 6, 6);

            // Grid every 10 dB on each axis.
            foreach (var g in GridLines)
            {
                context.DrawLine(GridPen, new Point(XOf(g), plot.Top), new Point(XOf(g), plot.Bottom));
                context.DrawLine(GridPen, new Point(plot.Left, YOf(g)), new Point(plot.Right, YOf(g)));

                DrawLabel(context, g.ToString(CultureInfo.InvariantCulture),
                    new Point(XOf(g), plot.Bottom + 3), center: true);
                DrawLabel(context, g.ToString(CultureInfo.InvariantCulture),
                    new Point(plot.Left - 4, YOf(g) - 7), center: false);
            }

            // Unity diagonal — what the controller passes through untouched.
            context.DrawLine(UnityPen, new Point(XOf(-60), YOf(-60)), new Point(XOf(0), YOf(0)));

            // Everything below needs all three parameters; without them only the background, grid
            // and unity line are drawn.
            if (Threshold is not { } thr || Ratio is not { } rat || Gain is not { } gain)
                return;

            double t = thr.Value;
            // Clamping the ratio to at least 1 keeps the division in Transfer away from zero and
            // keeps the above-knee segment no steeper than unity.
            double r = Math.Max(1, rat.Value);
            double g2 = gain.Value;

            // A block without an Enable switch is drawn as enabled.
            bool on = _block?.Enable?.IsOn ?? true;

            // Knee line — vertical tick at the threshold.
            context.DrawLine(ThresholdPen, new Point(XOf(t), plot.Top), new Point(XOf(t), plot.Bottom));

            // Transfer curve: diagonal below the knee, collapsing to the ratio
            // line above it.
            var start = new Point(XOf(-60), YOf(Transfer(-60, t, r, g2)));
            var knee = KneePoint(t, r, g2);
            var end = RatioPoint(t, r, g2);
            // When the block is disabled the same path is drawn with the dashed, translucent pen.
            var curve = on ? CurvePen : CurveOffPen;
            context.DrawLine(curve, start, knee);
            context.DrawLine(curve, knee, end);

            DrawHandle(context, knee, KneeBrush, _hover == Handle.Knee || _drag == Handle.Knee);
            DrawHandle(context, end, RatioBrush, _hover == Handle.Ratio || _drag == Handle.Ratio);

            // The numeric readout only appears while a handle is being dragged, and it shows the
            // values of that handle.
            if (_drag != Handle.None)
            {
                string readout = _drag == Handle.Knee
                    ? $"Threshold {t.ToString("0", CultureInfo.InvariantCulture)} dB   Gain {g2.ToString("0.0", CultureInfo.InvariantCulture)} dB"
                    : $"Ratio {r.ToString("0.0", CultureInfo.InvariantCulture)}:1";
                DrawReadout(context, readout);
            }
        }

        private static void DrawHandle(DrawingContext context, Point center, IBrush brush, bool highlighted)
            => context.DrawEllipse(brush, highlighted ? HandleHoverPen : null, center, 7, 7);

        /// <summary>
        /// With center true the text is centred on the anchor (x-axis labels); otherwise its right
        /// edge sits on the anchor (y-axis labels).
        /// </summary>
        private static void DrawLabel(DrawingContext context, string text, Point anchor, bool center)
        {
            var ft = new FormattedText(text, CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Typeface.Default, 9, LabelBrush);
            var origin = center
                ? new Point(anchor.X - ft.Width / 2, anchor.Y)
                : new Point(anchor.X - ft.Width, anchor.Y);
            context.DrawText(ft, origin);
        }

        private void DrawReadout(DrawingContext context, string text)
        {
            var ft = new FormattedText(text, CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Typeface.Default, 11, Brushes.White);
            // The box sits in the top-left corner of the plot and is padded 6 px on each side
            // horizontally and 3 px vertically around the text.
            var box = new Rect(Plot.X + 6, Plot.Y + 4, ft.Width + 12, ft.Height + 6);
            context.DrawRectangle(ReadoutBackground, null, box, 4, 4);
            context.DrawText(ft, new Point(box.X + 6, box.Y + 3));
        }

        // ----- Interaction -----

        private enum Handle { None, Knee, Ratio }

        private Handle _drag = Handle.None;
        private Handle _hover = Handle.None;

        /// <summary>
        /// This uses the same KneePoint and RatioPoint as Render, so the hit areas match where the
        /// handles are drawn.
        /// </summary>
        private Handle HitTest(Point point)
        {
            if (Threshold is not { } thr || Ratio is not { } rat || Gain is not { } gain)
                return Handle.None;

            double t = thr.Value;
            double r = Math.Max(1, rat.Value);
            double g = gain.Value;

            // Ratio end first: it sits on the right edge, so when the knee
            // is near that edge the two handles can sit close together.
            if (Distance(point, RatioPoint(t, r, g)) <= HitRadius)
                return Handle.Ratio;
            if (Distance(point, KneePoint(t, r, g)) <= HitRadius)
                return Handle.Knee;
            return Handle.None;
        }

        private static double Distance(Point a, Point b)
            => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            // Only a left-button press can start a drag.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;

            _drag = HitTest(e.GetPosition(this));
            if (_drag == Handle.None)
                return;

            // Capturing the pointer keeps move and release events arriving while the drag leaves
            // the control.
            e.Pointer.Capture(this);
            e.Handled = true;
            InvalidateVisual();
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            var point = e.GetPosition(this);

            // With no drag in progress, a move only updates the hover state, and it repaints only
            // when the hovered handle actually changes.
            if (_drag == Handle.None)
            {
                var hit = HitTest(point);
                if (hit != _hover)
                {
                    _hover = hit;
                    Cursor = hit == Handle.None ? Cursor.Default : new Cursor(StandardCursorType.Hand);
                    InvalidateVisual();
                }
                return;
            }

            if (Threshold is not { } thr || Ratio is not { } rat || Gain is not { } gain)
                return;

            // No InvalidateVisual is called during a drag; the redraw comes from OnValueChanged
            // when the written parameters raise PropertyChanged.
            if (_drag == Handle.Knee)
            {
                // Horizontal position sets Threshold; vertical sets Gain as the
                // offset above the (1:1) line. Gain can go negative.
                thr.Value = InOf(point.X);
                // Gain is computed from the threshold value read back after assignment, so the
                // knee's output height is threshold + gain. For example, a pointer at -20 dB input
                // and -14 dB output gives threshold -20 and gain 6.
                gain.Value = OutOf(point.Y) - thr.Value;
            }
            else
            {
                // Ratio is whatever slope the end point implies. Dragging below
                // the knee (or onto it) would need an infinite / negative ratio,
                // which the transfer curve has no form for — pin it at the hard
                // limit instead.
                double keep = thr.Value;
                double g = gain.Value;
                double slope = OutOf(point.Y) - keep - g;
                // The ratio is solved from the end point's output, threshold + (0 - threshold)/r +
                // gain, which gives r = -threshold/slope. For example, threshold -20, gain 0 and a
                // pointer at -10 dB give slope 10 and ratio 2.
                rat.Value = slope <= 0.01 ? rat.Maximum : -keep / slope;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Releasing clears the drag and frees the capture; the hover state is left for the next
        /// move to update.
        /// </summary>
        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            if (_drag == Handle.None)
                return;
            _drag = Handle.None;
            e.Pointer.Capture(null);
            InvalidateVisual();
        }

        /// <summary>
        /// Leaving the control removes the hover highlight, but only repaints when a handle was
        /// actually highlighted.
        /// </summary>
        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);
            if (_hover == Handle.None)
                return;
            _hover = Handle.None;
            InvalidateVisual();
        }

        // ----- Brushes -----

        private static readonly IBrush BackgroundBrush = new SolidColorBrush(Color.Parse("#0B0E16"));
        /// <summary>
        /// The pens and brushes are static and shared by every instance, so none of them is created
        /// per render.
        /// </summary>
        private static readonly IPen GridPen = new Pen(new SolidColorBrush(Color.Parse("#232A3A")), 1);
        private static readonly IPen UnityPen = new Pen(new SolidColorBrush(Color.Parse("#3A4560")), 1,
            new DashStyle(new[] { 3.0, 3.0 }, 0));
        private static readonly IBrush LabelBrush = new SolidColorBrush(Color.Parse("#7A8499"));
        private static readonly IPen CurvePen = new Pen(new SolidColorBrush(Color.Parse("#E6E6E6")), 2);
        private static readonly IPen CurveOffPen = new Pen(new SolidColorBrush(Color.Parse("#E6E6E6"), 0.45), 2,
            new DashStyle(new[] { 4.0, 3.0 }, 0));
        private static readonly IPen ThresholdPen = new Pen(new SolidColorBrush(Color.Parse("#E5A50A"), 0.6), 1,
            new DashStyle(new[] { 2.0, 3.0 }, 0));
        private static readonly IBrush KneeBrush = new SolidColorBrush(Color.Parse("#E5A50A"));
        private static readonly IBrush RatioBrush = new SolidColorBrush(Color.Parse("#58A6FF"));
        private static readonly IPen HandleHoverPen = new Pen(Brushes.White, 2);
        private static readonly IBrush ReadoutBackground = new SolidColorBrush(Color.Parse("#1E2433"), 0.92);
    }
}
