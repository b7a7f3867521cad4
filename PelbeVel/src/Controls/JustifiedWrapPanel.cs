/*
 * Lays out visible children in rows. Each row is packed left to right until the next item would go
 * past the available width. Every row except the last is then stretched so its items share the
 * leftover width evenly. MeasureOverride builds the row list in _lines and ArrangeOverride reads
 * it back, so arranging depends on the measure pass that ran before it. Rows are stacked top to
 * bottom, with LineSpacing between them.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;

namespace PelbeVel.Controls
{
    /// <summary>
    /// A WrapPanel that stretches items to fill the row width on non-last-in-line rows.
    /// Lines are right-edge aligned and Spacing is preserved.
    /// </summary>
    public class JustifiedWrapPanel : Panel
    {
        /// <summary>
        /// Holds the rows from the most recent measure pass; it is cleared and rebuilt each time.
        /// </summary>
        private readonly List<Line> _lines = new();

        public static readonly StyledProperty<double> SpacingProperty =
            AvaloniaProperty.Register<JustifiedWrapPanel, double>(nameof(Spacing), 5d);

        public static readonly StyledProperty<double> LineSpacingProperty =
            AvaloniaProperty.Register<JustifiedWrapPanel, double>(nameof(LineSpacing), 5d);

        public double Spacing
        {
            get => GetValue(SpacingProperty);
            set => SetValue(SpacingProperty, value);
        }

        public double LineSpacing
        {
            get => GetValue(LineSpacingProperty);
            set => SetValue(LineSpacingProperty, value);
        }

        static JustifiedWrapPanel()
        {
            // A change to either spacing value re-runs MeasureOverride, which rebuilds the rows
            // that arranging uses.
            AffectsMeasure<JustifiedWrapPanel>(SpacingProperty, LineSpacingProperty);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            _lines.Clear();

            // Under an unbounded width, double.MaxValue means no row ever wraps, so all items
            // share one row.
            double available = double.IsInfinity(availableSize.Width) ? double.MaxValue : availableSize.Width;
            double spacing = Spacing;
            var current = new Line();
            double desiredHeight = 0;
            double desiredWidth = 0;

            foreach (var child in Children)
            {
                if (!child.IsVisible) continue;

                // An infinite width lets each child report its natural width, which is what the
                // row packing compares.
                child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
                Size childSize = child.DesiredSize;

                double widthIfAdded = current.NaturalWidth + spacing + childSize.Width;
                // The first item always joins the current row, even when it alone is wider than
                // available, so no row is ever empty. Example: with available 100, spacing 5 and a
                // row already 60 wide, a 40-wide child gives 105, which is over 100, so the row
                // closes and the child starts a new row.
                if (current.Items.Count > 0 && widthIfAdded > available)
                {
                    _lines.Add(current);
                    // LineSpacing is added after each closed row; the final row gets none.
                    desiredHeight += current.Height + LineSpacing;
                    desiredWidth = Math.Max(desiredWidth, current.NaturalWidth);
                    current = new Line();
                }

                if (current.Items.Count == 0)
                {
                    // The first item in a row has no spacing in front of it.
                    current.NaturalWidth = childSize.Width;
                    current.Height = childSize.Height;
                }
                else
                {
                    current.NaturalWidth = widthIfAdded;
                    current.Height = Math.Max(current.Height, childSize.Height);
                }

                current.Items.Add(child);
                current.NaturalWidths.Add(childSize.Width);
            }

            if (current.Items.Count > 0)
            {
                _lines.Add(current);
                desiredHeight += current.Height;
                desiredWidth = Math.Max(desiredWidth, current.NaturalWidth);
            }

            // With a bounded width the panel claims all of it so stretched rows reach the edge;
            // otherwise it reports the widest row.
            return new Size(double.IsInfinity(availableSize.Width) ? desiredWidth : availableSize.Width, desiredHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double spacing = Spacing;
            double y = 0;

            for (int lineIndex = 0; lineIndex < _lines.Count; lineIndex++)
            {
                Line line = _lines[lineIndex];
                bool isLastLine = lineIndex == _lines.Count - 1;

                // Last line — don't stretch; leave items at natural width, left-aligned.
                double extraPerChild = 0;
                if (!isLastLine && line.Items.Count > 0)
                {
                    // NaturalWidth already counts the gaps, so extra is only leftover space.
                    // Example: a final width of 200 and a three-item row 170 wide give extra 30,
                    // so each item grows by 10.
                    double extra = finalSize.Width - line.NaturalWidth;
                    if (extra > 0)
                        extraPerChild = extra / line.Items.Count;
                }

                double x = 0;
                for (int i = 0; i < line.Items.Count; i++)
                {
                    Control child = line.Items[i];
                    double width = line.NaturalWidths[i] + extraPerChild;

                    // Absorb float rounding on the final item to avoid half-pixel mismatch.
                    if (!isLastLine && i == line.Items.Count - 1)
                    {
                        // The row's final item takes whatever remains up to the right edge.
                        width = finalSize.Width - x;
                    }
                    width = Math.Max(0, width);

                    // Measuring again at the stretched size lets the child lay itself out at the
                    // width it is given.
                    child.Measure(new Size(width, line.Height));
                    child.Arrange(new Rect(x, y, width, line.Height));
                    x += width + spacing;
                }

                y += line.Height + LineSpacing;
            }

            return finalSize;
        }

        /// <summary>
        /// NaturalWidths pairs with Items by index, giving each child's unstretched width.
        /// </summary>
        private sealed class Line
        {
            public double NaturalWidth;
            public double Height;
            public readonly List<Control> Items = new();
            public readonly List<double> NaturalWidths = new();
        }
    }
}
