/*
 * Places recipient TokenView children left to right in rows that wrap when the next token would
 * pass the available width, then puts the last visible TokenEntry or Label after them. OnMeasure
 * and LayoutChildren both call ComputeLayout, which rebuilds the shared _rows list from scratch,
 * so measuring and arranging work from freshly computed rows. Measuring sums the row heights and
 * takes the widest row, capped at the width constraint. Arranging passes each stored rectangle to
 * LayoutChildIntoBoundingRegion, and changing MaxTokenWidth invalidates the measure so the rows
 * are recomputed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    //<Summary>
    // These classes determine the position of the TokenView components for all recipients within the To, Cc & Bcc entry boxes.
    //</Summary>
    
    public class TokenLayout : Layout<View>
    {
        /// <summary>
        /// Holds the rows from the latest ComputeLayout call and is cleared at its start, so
        /// nothing carries over between passes.
        /// </summary>
        readonly List<Row> _rows = new List<Row>();

        /// <summary>
        /// Defaults to 100, and any change calls OnMaxTokenWidthChanged so the layout is measured
        /// again.
        /// </summary>
        public static readonly BindableProperty MaxTokenWidthProperty =
            BindableProperty.Create("MaxTokenWidth", typeof(double), typeof(TokenLayout), 100d, BindingMode.TwoWay, null, OnMaxTokenWidthChanged);

        public double MaxTokenWidth
        {
            get { return (double)GetValue(MaxTokenWidthProperty); }
            set { SetValue(MaxTokenWidthProperty, value); }
        }

        public static void OnMaxTokenWidthChanged(BindableObject obj, object oldValue, object newValue)
        {
            var tokenLayout = obj as TokenLayout;
            tokenLayout?.InvalidateMeasure();
        }

        public void ClearAllTokens()
        {
            // ToArray takes a snapshot first because Children is changed inside the loop, and
            // entries and labels are kept.
            foreach (var child in Children.Where(x => x is TokenView).ToArray())
            {
                Children.Remove(child);
            }
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            ComputeLayout(width, height);
            foreach (var row in _rows)
            {
                foreach (var token in row)
                {
                    LayoutChildIntoBoundingRegion(token.Child, token.Bounds.Offset(x, y));
                }
            }
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            ComputeLayout(widthConstraint, heightConstraint);
            if (_rows.Count > 0)
            {
                // With rows 180 and 250 wide and a constraint of 240, the requested width is 240.
                var width = Math.Min(widthConstraint, _rows.Max(row => row.Width));
                var height = _rows.Sum(row => row.Height);
                return new SizeRequest(new Size(width, height + Padding.Top + Padding.Bottom));
            }
            return new SizeRequest(new Size(0, 0));
        }

        void ComputeLayout(double widthConstraint, double heightConstraint)
        {
            _rows.Clear();
            // Only the last visible entry or label is placed, and earlier ones get no bounds from
            // this layout.
            var entry = Children.LastOrDefault(c => (c is TokenEntry || c is Label) && c.IsVisible);
            // MinimumWidthRequest is kept free for the entry when capping tokens, and with no
            // entry nothing is reserved.
            var entryWidth = entry?.MinimumWidthRequest ?? 0;
            double left = 0;
            double top = 0;
            var currentRow = new Row();
            _rows.Add(currentRow);
            // With MaxTokenWidth 100, a width of 320 and an entry width of 80, the cap is min(100,
            // 240) = 100.
            var maxTokenWidth = Math.Min(MaxTokenWidth, widthConstraint - entryWidth);
            foreach (var child in Children.Where(c => c is TokenView))
            {
                // Measuring without limits gives the token's natural size before the width cap is
                // applied.
                var childSize = child.Measure(double.PositiveInfinity, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request;

                var childWidth = Math.Min(childSize.Width, maxTokenWidth);
                // With left at 200, a token width of 100 and a constraint of 280, 300 > 280, so
                // the token starts a new row at left 0 and top moves down by the old row's height.
                if (left + childWidth > widthConstraint)
                {
                    top += currentRow.Height;
                    currentRow = new Row();
                    _rows.Add(currentRow);
                    left = 0;
                }
                // The row grows to its tallest token, but rectangles added earlier keep the height
                // the row had when they were added.
                currentRow.Height = Math.Max(currentRow.Height, childSize.Height);
                currentRow.Add(new ChildLayoutInfo(child, new Rectangle(left, top, childWidth, currentRow.Height)));
                currentRow.Width += childWidth;
                left += childWidth;
            }

            if (entry != null)
            {
                var row = currentRow;
                // The entry moves to a new row when the width left beside the tokens is less than
                // its minimum width.
                if (widthConstraint - row.Width < entryWidth)
                {
                    top += row.Height;
                    row = new Row();
                    _rows.Add(row);
                }
                var entrySize = entry.Measure(widthConstraint, heightConstraint, MeasureFlags.IncludeMargins).Request;
                // Centers the entry vertically on the row: a row 40 high and an entry 30 high give
                // an offset of 5, and on an empty row the offset is 0.
                var topEntry = row.Height > 0 ? row.Height / 2 - entrySize.Height / 2 : 0;
                // With unbounded width the entry keeps its measured width, and otherwise it
                // stretches to the right edge.
                if (double.IsPositiveInfinity(widthConstraint))
                {
                    row.Add(new ChildLayoutInfo(entry, new Rectangle(row.Width, top + topEntry, entrySize.Width, entrySize.Height)));
                    row.Height = Math.Max(entrySize.Height, row.Height);
                    row.Width = row.Sum(token => token.Bounds.Width);
                }
                else
                {
                    row.Add(new ChildLayoutInfo(entry, new Rectangle(row.Width, top + topEntry, widthConstraint - row.Width, entrySize.Height)));
                    row.Height = Math.Max(entrySize.Height, row.Height);
                    row.Width = widthConstraint;
                }
                row.Width = Math.Max(row.Width, entryWidth);
            }
        }

        class ChildLayoutInfo
        {
            public ChildLayoutInfo(View child, Rectangle bounds)
            {
                Child = child;
                Bounds = bounds;
            }

            public View Child { get; }
            public Rectangle Bounds { get; }
        }

        class Row : List<ChildLayoutInfo>
        {
            public double Height { get; set; }
            public double Width { get; set; }
        }
    }
}
