// Part of the QuestPDF stand-in (see Document.cs): the elements, measured and drawn in points.
using PdfSharpCore.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
    internal class DrawContext
    {
        public DrawContext(XGraphics graphics, TextStyle style, int pageNumber)
        {
            Graphics = graphics;
            Style = style;
            PageNumber = pageNumber;
        }

        public XGraphics Graphics { get; }
        public TextStyle Style { get; }
        public int PageNumber { get; }

        public XFont Font(TextStyle style) => new XFont("DejaVu Sans", style.Size, style.Bold ? XFontStyle.Bold : XFontStyle.Regular);
    }

    /// <summary>
    /// A place for one child element; every fluent call fills a slot and returns the next one.
    /// </summary>
    internal class Slot : IContainer
    {
        public Element Child { get; set; }
        public Element Owner { get; set; }

        public T Fill<T>(T element) where T : Element
        {
            Child = element;
            return element;
        }
    }

    internal abstract class Element
    {
        public abstract XSize Measure(DrawContext context, double width);
        public abstract void Draw(DrawContext context, double x, double y, double width, double height);

        /// <summary>
        /// The part that fits into the height, and the rest for the next page; atomic by default.
        /// </summary>
        public virtual (Element First, Element Remainder) Split(DrawContext context, double width, double height)
        {
            return Measure(context, width).Height <= height ? (this, null) : (null, this);
        }
    }

    internal class Empty : Element
    {
        public override XSize Measure(DrawContext context, double width) => new XSize(0, 0);
        public override void Draw(DrawContext context, double x, double y, double width, double height) { }
    }

    /// <summary>
    /// An element with one child in a slot; the decorations split along with the child.
    /// </summary>
    internal abstract class Wrapper : Element
    {
        public Slot Inner { get; private set; } = new Slot();
        protected Element Child => Inner.Child ?? new Empty();

        /// <summary>
        /// The same decoration around another child.
        /// </summary>
        private Wrapper CloneWith(Element child)
        {
            var copy = (Wrapper)MemberwiseClone();
            copy.Inner = new Slot { Child = child, Owner = copy };
            return copy;
        }

        public override (Element First, Element Remainder) Split(DrawContext context, double width, double height)
        {
            var own = Measure(context, width).Height - Child.Measure(context, InnerWidth(width)).Height;
            var (first, rest) = Child.Split(context, InnerWidth(width), height - own);
            if (first == null)
            {
                return (null, this);
            }

            return (CloneWith(first), rest == null ? null : CloneWith(rest));
        }

        protected virtual double InnerWidth(double width) => width;
    }

    internal class Padding : Wrapper
    {
        public double Left, Top, Right, Bottom;

        protected override double InnerWidth(double width) => Math.Max(0, width - Left - Right);

        public override XSize Measure(DrawContext context, double width)
        {
            var size = Child.Measure(context, InnerWidth(width));
            return new XSize(size.Width + Left + Right, size.Height + Top + Bottom);
        }

        public override void Draw(DrawContext context, double x, double y, double width, double height)
        {
            Child.Draw(context, x + Left, y + Top, InnerWidth(width), Math.Max(0, height - Top - Bottom));
        }
    }

    internal class Border : Wrapper
    {
        public double Left, Top, Right, Bottom;
        public string Color = "#000000";

        public override XSize Measure(DrawContext context, double width) => Child.Measure(context, width);

        public override void Draw(DrawContext context, double x, double y, double width, double height)
        {
            Child.Draw(context, x, y, width, height);
            var color = Units.Color(Color);
            void Line(double thickness, double x1, double y1, double x2, double y2)
            {
                if (thickness > 0) context.Graphics.DrawLine(new XPen(color, thickness), x1, y1, x2, y2);
            }

            Line(Top, x, y, x + width, y);
            Line(Bottom, x, y + height, x + width, y + height);
            Line(Left, x, y, x, y + height);
            Line(Right, x + width, y, x + width, y + height);
        }
    }

    internal class Background : Wrapper
    {
        public string Color;

        public override XSize Measure(DrawContext context, double width) => Child.Measure(context, width);

        public override void Draw(DrawContext context, double x, double y, double width, double height)
        {
            context.Graphics.DrawRectangle(new XSolidBrush(Units.Color(Color)), x, y, width, height);
            Child.Draw(context, x, y, width, height);
        }
    }

    /// <summary>
    /// Places its child at its own size: horizontally left or centred, vertically top or middle,
    /// or stretched across the width.
    /// </summary>
    internal class Align : Wrapper
    {
        public bool? Center;
        public bool Middle;
        public bool Extend;

        public override XSize Measure(DrawContext context, double width)
        {
            var size = Child.Measure(context, width);
            return Extend ? new XSize(width, size.Height) : size;
        }

        public override void Draw(DrawContext context, double x, double y, double width, double height)
        {
            var size = Child.Measure(context, width);
            var childWidth = Extend ? width : Math.Min(width, size.Width);
            var left = Center == true ? x + (width - childWidth) / 2 : x;
            var top = Middle ? y + Math.Max(0, (height - size.Height) / 2) : y;
            Child.Draw(context, left, top, childWidth, Middle ? size.Height : height);
        }
    }

    internal class Column : Element
    {
        public double Spacing;
        public List<Slot> Items { get; } = new();

        private IEnumerable<Element> Children => Items.Select(i => i.Child ?? new Empty());

        public override XSize Measure(DrawContext context, double width)
        {
            var sizes = Children.Select(c => c.Measure(context, width)).ToList();
            return new XSize(sizes.Count == 0 ? 0 : sizes.Max(s => s.Width), sizes.Sum(s => s.Height) + Spacing * Math.Max(0, sizes.Count - 1));
        }

        public override void Draw(DrawContext context, double x, double y, double width, double height)
        {
            foreach (var child in Children)
            {
                var childHeight = child.Measure(context, width).Height;
                child.Draw(context, x, y, width, childHeight);
                y += childHeight + Spacing;
            }
        }

        public override (Element First, Element Remainder) Split(DrawContext context, double width, double height)
        {
            var children = Children.ToList();
            var used = 0.0;
            for (var i = 0; i < children.Count; i++)
            {
                var gap = i == 0 ? 0 : Spacing;
                var childHeight = children[i].Measure(context, width).Height;
                if (used + gap + childHeight <= height)
                {
                    used += gap + childHeight;
                    continue;
                }

                var (first, rest) = children[i].Split(context, width, height - used - gap);
                var head = children.Take(i).ToList();
                if (first != null) head.Add(first);
                var tail = children.Skip(i + 1).ToList();
                if (first == null) tail.Insert(0, children[i]);
                else if (rest != null) tail.Insert(0, rest);
                return (head.Count == 0 ? null : With(head), With(tail));
            }

            return (this, null);
        }

        private Column With(IEnumerable<Element> children)
        {
            var column = new Column { Spacing = Spacing };
            column.Items.AddRange(children.Select(c => new Slot { Child = c }));
            return column;
        }
    }

    internal class TextSpan
    {
        public string Text;
        public bool PageNumber;
    }

    /// <summary>
    /// A text block keeps the atomic split of Element, so a paragraph that overflows the page moves
    /// whole to the next one. QuestPDF instead breaks text between lines across pages.
    /// </summary>
    internal class TextBlock : Element
    {
        public List<TextSpan> Spans { get; } = new();
        public Func<TextStyle, TextStyle> StyleChange = s => s;

        /// <summary>
        /// The text wrapped into lines of words that fit the width.
        /// </summary>
        private List<(string Text, XFont Font, TextStyle Style, double Width)> Lines(DrawContext context, double width, out double lineHeight)
        {
            var style = StyleChange(context.Style);
            var font = context.Font(style);
            lineHeight = font.GetHeight();
            var text = string.Concat(Spans.Select(s => s.PageNumber ? context.PageNumber.ToString() : s.Text));
            var lines = new List<(string, XFont, TextStyle, double)>();
            foreach (var paragraph in text.Split('\n'))
            {
                var line = string.Empty;
                foreach (var word in paragraph.Split(' '))
                {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && context.Graphics.MeasureString(candidate, font).Width > width)
                    {
                        lines.Add((line, font, style, context.Graphics.MeasureString(line, font).Width));
                        line = word;
                    }
                    else
                    {
                        line = candidate;
                    }
                }

                lines.Add((line, font, style, context.Graphics.MeasureString(line, font).Width));
            }

            return lines;
        }

        public override XSize Measure(DrawContext context, double width)
        {
            var lines = Lines(context, width, out var lineHeight);
            return new XSize(Math.Min(width, lines.Max(l => l.Width)), lines.Count * lineHeight);
        }

        public override void Draw(DrawContext context, double x, double y, double width, double height)
        {
            foreach (var line in Lines(context, width, out var lineHeight))
            {
                var color = Units.Color(line.Style.Color);
                context.Graphics.DrawString(line.Text, line.Font, new XSolidBrush(color), new XRect(x, y, width, lineHeight), XStringFormats.TopLeft);
                if (line.Style.Underlined)
                {
                    var underline = y + lineHeight * 0.9;
                    context.Graphics.DrawLine(new XPen(color, line.Style.Size / 14), x, underline, x + line.Width, underline);
                }

                y += lineHeight;
            }
        }
    }

    internal class TableCell : Slot, QuestPDF.Fluent.ITableCellContainer
    {
        public uint Row, Column, Span = 1;
    }

    internal class Table : Element
    {
        public List<float> Widths { get; } = new();
        public List<TableCell> HeaderCells { get; } = new();
        public List<TableCell> Cells { get; } = new();

        /// <summary>
        /// Header cells without a place go in order across the columns, onto the next row when full.
        /// </summary>
        private static List<List<TableCell>> Rows(List<TableCell> cells, int columns)
        {
            uint row = 1, column = 1;
            foreach (var cell in cells.Where(c => c.Row == 0))
            {
                if (column + cell.Span - 1 > columns && column > 1) { row++; column = 1; }
                cell.Row = row;
                cell.Column = column;
                column += cell.Span;
            }

            return cells.GroupBy(c => c.Row).OrderBy(g => g.Key).Select(g => g.OrderBy(c => c.Column).ToList()).ToList();
        }

        private double[] ColumnWidths(double width)
        {
            var total = Widths.Sum();
            return Widths.Select(w => width * w / total).ToArray();
        }

        private (double X, double Width) Place(double[] widths, TableCell cell)
        {
            var start = (int)Math.Max(1, cell.Column) - 1;
            var end = Math.Min(widths.Length, start + (int)cell.Span);
            return (widths.Take(start).Sum(), widths.Skip(start).Take(end - start).Sum());
        }

        private double RowHeight(DrawContext context, double[] widths, List<TableCell> row)
        {
            return row.Count == 0 ? 0 : row.Max(c => (c.Child ?? new Empty()).Measure(context, Place(widths, c).Width).Height);
        }

        public override XSize Measure(DrawContext context, double width)
        {
            var widths = ColumnWidths(width);
            var rows = Rows(HeaderCells, Widths.Count).Concat(Rows(Cells, Widths.Count));
            return new XSize(width, rows.Sum(r => RowHeight(context, widths, r)));
        }

        public override void Draw(DrawContext context, double x, double y, double width, double height)
        {
            var widths = ColumnWidths(width);
            foreach (var row in Rows(HeaderCells, Widths.Count).Concat(Rows(Cells, Widths.Count)))
            {
                var rowHeight = RowHeight(context, widths, row);
                foreach (var cell in row)
                {
                    var (left, cellWidth) = Place(widths, cell);
                    (cell.Child ?? new Empty()).Draw(context, x + left, y, cellWidth, rowHeight);
                }

                y += rowHeight;
            }
        }

        public override (Element First, Element Remainder) Split(DrawContext context, double width, double height)
        {
            var widths = ColumnWidths(width);
            var used = Rows(HeaderCells, Widths.Count).Sum(r => RowHeight(context, widths, r));
            var rows = Rows(Cells, Widths.Count);
            var fitting = 0;
            while (fitting < rows.Count && used + RowHeight(context, widths, rows[fitting]) <= height)
            {
                used += RowHeight(context, widths, rows[fitting++]);
            }

            if (fitting == rows.Count) return (this, null);
            if (fitting == 0) return (null, this);
            return (With(rows.Take(fitting), 0), With(rows.Skip(fitting), rows[fitting][0].Row - 1));
        }

        /// <summary>
        /// A table with the same columns and header and the given body rows, renumbered.
        /// </summary>
        private Table With(IEnumerable<List<TableCell>> rows, uint offset)
        {
            var table = new Table();
            table.Widths.AddRange(Widths);
            table.HeaderCells.AddRange(HeaderCells);
            table.Cells.AddRange(rows.SelectMany(r => r).Select(c => new TableCell { Child = c.Child, Row = c.Row - offset, Column = c.Column, Span = c.Span }));
            return table;
        }
    }
}
