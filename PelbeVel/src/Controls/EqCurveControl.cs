/*
 * Draws and edits the three-band equalizer of the AudioSettingsViewModel found in DataContext:
 * frequency on a log axis across, gain up, one point per band and the summed response of the
 * enabled bands. Dragging a point writes the band's frequency and gain, the wheel over a point
 * steps its Q, and a double-click sets its gain back to 0 dB. Any change of a band value or switch
 * repaints the control; the subscriptions live only while the control is in the visual tree.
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

namespace PelbeVel.Controls
{
    /// <summary>Response-curve editor beside the Equalizer band panels.</summary>
    public sealed class EqCurveControl : Control
    {
        /// <summary>
        /// Plots the three equalizer bands of an AudioSettingsViewModel taken from DataContext, on
        /// a logarithmic 20 Hz to 20 kHz axis against a linear ±15 dB axis. Resubscribe hooks
        /// PropertyChanged on every band parameter and switch to a repaint, and Unsubscribe
        /// releases exactly that set. The pointer handlers only hit-test points and write model
        /// values through the inverse axis mappings, so edits repaint through those notifications.
        /// _drag is shared between the pointer handlers and Render, which outlines the dragged
        /// point and shows its readout.
        /// </summary>
        private const double FreqMin = 20, FreqMax = 20000;
        private const double GainMin = -15, GainMax = 15;
        private const double MarginLeft = 34, MarginRight = 12, MarginTop = 10, MarginBottom = 20;
        private const double HitRadius = 12;
        /// <summary>
        /// Labels of 1000 Hz and above are written in thousands, so 2000 reads "2k".
        /// </summary>
        private static readonly double[] FreqLines = { 50, 100, 200, 500, 1000, 2000, 5000, 10000 };
        private static readonly double[] GainLines = { -12, -6, 0, 6, 12 };
        private static readonly IBrush[] BandBrushes =
        {
            new SolidColorBrush(Color.Parse("#E5A50A")), new SolidColorBrush(Color.Parse("#3FB950")), new SolidColorBrush(Color.Parse("#58A6FF")),
        };

        private AudioSettingsViewModel? _model;
        /// <summary>
        /// Holds the objects hooked to OnValueChanged, so Unsubscribe can detach exactly these even
        /// after DataContext has changed.
        /// </summary>
        private readonly List<INotifyPropertyChanged> _subscriptions = new();
        /// <summary>Index of the band being dragged, or -1.</summary>
        private int _drag = -1;

        public EqCurveControl()
        {
            ClipToBounds = true;
            Focusable = false;
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            // The guard means a detached control never hooks the model; attaching calls
            // Resubscribe anyway.
            if (Avalonia.VisualTree.VisualExtensions.IsAttachedToVisualTree(this))
                Resubscribe();
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            Resubscribe();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            Unsubscribe();
        }

        private void Resubscribe()
        {
            // Clearing first stops a repeated call from hooking the same objects twice or leaving
            // a previous model hooked.
            Unsubscribe();
            _model = DataContext as AudioSettingsViewModel;
            if (_model != null)
            {
                _subscriptions.AddRange(Bands.SelectMany(b => b.Parameters));
                // Only the band switches that raise PropertyChanged are hooked; null switches drop
                // out through OfType.
                _subscriptions.AddRange(Bands.Select(b => b.Enable).OfType<INotifyPropertyChanged>());
                if (_model.Equalizer.Enable is { } enable) _subscriptions.Add(enable);
                foreach (var sub in _subscriptions)
                    sub.PropertyChanged += OnValueChanged;
            }
            InvalidateVisual();
        }

        private void Unsubscribe()
        {
            foreach (var sub in _subscriptions)
                sub.PropertyChanged -= OnValueChanged;
            _subscriptions.Clear();
            // With _model null, Bands is empty, so Render draws only the grid.
            _model = null;
        }

        private void OnValueChanged(object? sender, PropertyChangedEventArgs e) => InvalidateVisual();

        /// <summary>Low, mid and high; each block's parameters are frequency, gain and Q.</summary>
        private AudioEffectBlock[] Bands => _model == null ? Array.Empty<AudioEffectBlock>() : new[] { _model.EqLow, _model.EqMid, _model.EqHigh };

        /// <summary>
        /// Width and height are kept at least 1, so FreqOf and GainOf never divide by zero when the
        /// control is smaller than its margins.
        /// </summary>
        private Rect Plot => new(MarginLeft, MarginTop,
            Math.Max(1, Bounds.Width - MarginLeft - MarginRight), Math.Max(1, Bounds.Height - MarginTop - MarginBottom));

        /// <summary>
        /// Position grows with log(hz/20) over log(1000), so 200 Hz sits a third of the way across
        /// and 2 kHz two thirds; values outside 20..20000 are pinned to the edges.
        /// </summary>
        private double XOf(double hz) => Plot.X + Math.Log(Math.Clamp(hz, FreqMin, FreqMax) / FreqMin) / Math.Log(FreqMax / FreqMin) * Plot.Width;
        /// <summary>
        /// 0 dB falls at mid-height, and gains beyond ±15 dB are pinned to the edges.
        /// </summary>
        private double YOf(double db) => Plot.Bottom - (Math.Clamp(db, GainMin, GainMax) - GainMin) / (GainMax - GainMin) * Plot.Height;
        /// <summary>
        /// Unlike XOf this does not clamp, so a drag past the plot edge writes a frequency outside
        /// 20..20000 while the point is still drawn at the edge.
        /// </summary>
        private double FreqOf(double x) => FreqMin * Math.Pow(FreqMax / FreqMin, (x - Plot.X) / Plot.Width);
        private double GainOf(double y) => GainMin + (Plot.Bottom - y) / Plot.Height * (GainMax - GainMin);

        /// <summary>A peaking band's gain at a frequency: the full gain at its centre, falling off faster with a higher Q.</summary>
        private static double BandGain(AudioEffectBlock band, double hz)
        {
            // Q is held at 0.1 or more, so a zero Q still gives a finite bell.
            double f0 = band.Parameters[0].Value, gain = band.Parameters[1].Value, q = Math.Max(0.1, band.Parameters[2].Value);
            double d = q * (hz / f0 - f0 / hz);
            // At the centre d is 0 and the full gain applies; with Q 1 an octave up, d = 1.5, so a
            // 6 dB band gives 6 / 3.25 ≈ 1.8 dB.
            return gain / (1 + d * d);
        }

        private Point PointOf(AudioEffectBlock band) => new(XOf(band.Parameters[0].Value), YOf(band.Parameters[1].Value));

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            var plot = Plot;
            context.DrawRectangle(BackgroundBrush, null, new Rect(Bounds.Size), 6, 6);
            foreach (double f in FreqLines)
            {
                context.DrawLine(GridPen, new Point(XOf(f), plot.Top), new Point(XOf(f), plot.Bottom));
                DrawLabel(context, f >= 1000 ? (f / 1000).ToString(CultureInfo.InvariantCulture) + "k" : f.ToString(CultureInfo.InvariantCulture),
                    new Point(XOf(f), plot.Bottom + 3), center: true);
            }
            foreach (double g in GainLines)
            {
                context.DrawLine(g == 0 ? ZeroPen : GridPen, new Point(plot.Left, YOf(g)), new Point(plot.Right, YOf(g)));
                // Gain labels are right-aligned 4 px left of the plot and raised 7 px to sit about
                // level with their line.
                DrawLabel(context, g.ToString(CultureInfo.InvariantCulture), new Point(plot.Left - 4, YOf(g) - 7), center: false);
            }

            var bands = Bands;
            if (bands.Length == 0) return;
            // The summed response of the enabled bands; dashed while the equalizer is off.
            var active = bands.Where(b => b.Enable?.IsOn ?? true).ToList();
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                // Takes 161 samples, evenly spaced in x and therefore in log frequency; YOf pins a
                // sum beyond ±15 dB to the plot edge.
                for (int i = 0; i <= 160; i++)
                {
                    double x = plot.X + plot.Width * i / 160;
                    double hz = FreqOf(x);
                    var p = new Point(x, YOf(active.Sum(b => BandGain(b, hz))));
                    if (i == 0) ctx.BeginFigure(p, false);
                    else ctx.LineTo(p);
                }
            }
            // Bands being non-empty means _model is set here.
            bool on = _model!.Equalizer.Enable?.IsOn ?? true;
            context.DrawGeometry(null, on ? CurvePen : CurveOffPen, geometry);

            for (int i = 0; i < bands.Length; i++)
            {
                bool bandOn = bands[i].Enable?.IsOn ?? true;
                // Brushes follow band order: low, mid, high.
                context.DrawEllipse(bandOn ? BandBrushes[i] : OffBrush, i == _drag ? HandlePen : null, PointOf(bands[i]), 7, 7);
            }
            if (_drag >= 0)
            {
                var b = bands[_drag];
                DrawReadout(context, $"{b.Parameters[0].Value.ToString("0", CultureInfo.InvariantCulture)} Hz   "
                    + $"{b.Parameters[1].Value.ToString("0.0", CultureInfo.InvariantCulture)} dB   Q {b.Parameters[2].Value.ToString("0.0", CultureInfo.InvariantCulture)}");
            }
        }

        private static void DrawLabel(DrawingContext context, string text, Point anchor, bool center)
        {
            var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 9, LabelBrush);
            // A centred label straddles the anchor; any other label ends at it.
            context.DrawText(ft, new Point(anchor.X - (center ? ft.Width / 2 : ft.Width), anchor.Y));
        }

        private void DrawReadout(DrawingContext context, string text)
        {
            var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 11, Brushes.White);
            var box = new Rect(Plot.X + 6, Plot.Y + 4, ft.Width + 12, ft.Height + 6);
            context.DrawRectangle(ReadoutBackground, null, box, 4, 4);
            context.DrawText(ft, new Point(box.X + 6, box.Y + 3));
        }

        /// <summary>The band whose point is nearest within the hit radius, or -1.</summary>
        private int HitTest(Point point)
        {
            var bands = Bands;
            int best = -1;
            // Starting at HitRadius admits only points within 12 px, and the <= lets a later band
            // win a tie, so overlapping points resolve to the highest band.
            double bestDistance = HitRadius;
            for (int i = 0; i < bands.Length; i++)
            {
                var c = PointOf(bands[i]);
                double d = Math.Sqrt((c.X - point.X) * (c.X - point.X) + (c.Y - point.Y) * (c.Y - point.Y));
                if (d <= bestDistance) { best = i; bestDistance = d; }
            }
            return best;
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            int hit = HitTest(e.GetPosition(this));
            if (hit < 0) return;
            // A double-click's first press has already started and ended a drag; this second press
            // only resets the gain and starts no drag.
            if (e.ClickCount == 2)
            {
                Bands[hit].Parameters[1].Value = 0;
                e.Handled = true;
                return;
            }
            _drag = hit;
            // Capture keeps moves and the release coming to this control when the pointer leaves
            // it mid-drag.
            e.Pointer.Capture(this);
            e.Handled = true;
            // Repaints to outline the grabbed point and show its readout.
            InvalidateVisual();
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            var point = e.GetPosition(this);
            if (_drag < 0)
            {
                // Without a drag, moving only switches the cursor to a hand over a point.
                Cursor = HitTest(point) < 0 ? Cursor.Default : new Cursor(StandardCursorType.Hand);
                return;
            }
            var band = Bands[_drag];
            // No InvalidateVisual is needed: setting these values raises PropertyChanged, which
            // repaints.
            band.Parameters[0].Value = FreqOf(point.X);
            band.Parameters[1].Value = GainOf(point.Y);
            e.Handled = true;
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            if (_drag < 0) return;
            _drag = -1;
            // Releasing capture and clearing _drag removes the outline and readout on the next
            // repaint.
            e.Pointer.Capture(null);
            InvalidateVisual();
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            int hit = HitTest(e.GetPosition(this));
            if (hit < 0 || e.Delta.Y == 0) return;
            // Wheel up raises Q by one step and wheel down lowers it; the Control and Shift flags
            // pass to StepBy unchanged.
            Bands[hit].Parameters[2].StepBy(e.Delta.Y > 0 ? 1 : -1, e.KeyModifiers.HasFlag(KeyModifiers.Control), e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            e.Handled = true;
        }

        private static readonly IBrush BackgroundBrush = new SolidColorBrush(Color.Parse("#0B0E16"));
        private static readonly IPen GridPen = new Pen(new SolidColorBrush(Color.Parse("#232A3A")), 1);
        private static readonly IPen ZeroPen = new Pen(new SolidColorBrush(Color.Parse("#3A4560")), 1);
        private static readonly IBrush LabelBrush = new SolidColorBrush(Color.Parse("#7A8499"));
        private static readonly IBrush OffBrush = new SolidColorBrush(Color.Parse("#5A6478"));
        private static readonly IPen CurvePen = new Pen(new SolidColorBrush(Color.Parse("#E6E6E6")), 2);
        /// <summary>
        /// The dashed curve is the same white at 45% opacity, 4 px drawn and 3 px skipped.
        /// </summary>
        private static readonly IPen CurveOffPen = new Pen(new SolidColorBrush(Color.Parse("#E6E6E6"), 0.45), 2, new DashStyle(new[] { 4.0, 3.0 }, 0));
        private static readonly IPen HandlePen = new Pen(Brushes.White, 2);
        private static readonly IBrush ReadoutBackground = new SolidColorBrush(Color.Parse("#1E2433"), 0.92);
    }
}
