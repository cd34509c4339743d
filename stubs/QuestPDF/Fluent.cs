// Part of the QuestPDF stand-in (see Document.cs): the fluent calls that build the element tree.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public static class ContainerExtensions
    {
        private static Slot Slot(IContainer container) => (Slot)container;

        private static IContainer Wrap(IContainer container, Wrapper wrapper)
        {
            Slot(container).Fill(wrapper);
            wrapper.Inner.Owner = wrapper;
            return wrapper.Inner;
        }

        private static IContainer Pad(IContainer container, double left, double top, double right, double bottom)
            => Wrap(container, new Padding { Left = left, Top = top, Right = right, Bottom = bottom });

        public static IContainer Padding(this IContainer container, float value, Unit unit = Unit.Point)
        {
            var points = Units.ToPoints(value, unit);
            return Pad(container, points, points, points, points);
        }

        public static IContainer PaddingVertical(this IContainer container, float value, Unit unit = Unit.Point)
            => Pad(container, 0, Units.ToPoints(value, unit), 0, Units.ToPoints(value, unit));

        public static IContainer PaddingHorizontal(this IContainer container, float value, Unit unit = Unit.Point)
            => Pad(container, Units.ToPoints(value, unit), 0, Units.ToPoints(value, unit), 0);

        public static IContainer Border(this IContainer container, float value, Unit unit = Unit.Point)
        {
            var points = Units.ToPoints(value, unit);
            return Wrap(container, new Border { Left = points, Top = points, Right = points, Bottom = points });
        }

        public static IContainer BorderTop(this IContainer container, float value, Unit unit = Unit.Point)
            => Wrap(container, new Border { Top = Units.ToPoints(value, unit) });

        /// <summary>
        /// Colours the border that the container was made by.
        /// </summary>
        public static IContainer BorderColor(this IContainer container, string color)
        {
            if (Slot(container).Owner is Border border) border.Color = color;
            return container;
        }

        public static IContainer Background(this IContainer container, string color) => Wrap(container, new Background { Color = color });
        public static IContainer AlignCenter(this IContainer container) => Wrap(container, new Align { Center = true });
        public static IContainer AlignLeft(this IContainer container) => Wrap(container, new Align { Center = false });
        public static IContainer AlignMiddle(this IContainer container) => Wrap(container, new Align { Middle = true });
        public static IContainer ExtendHorizontal(this IContainer container) => Wrap(container, new Align { Extend = true });
        public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);

        public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
        {
            var column = Slot(container).Fill(new Elements.Column());
            handler(new ColumnDescriptor(column));
        }

        public static void Table(this IContainer container, Action<TableDescriptor> handler)
        {
            var table = Slot(container).Fill(new Elements.Table());
            handler(new TableDescriptor(table));
        }

        public static TextBlockDescriptor Text(this IContainer container, string text)
        {
            var block = Slot(container).Fill(new TextBlock());
            block.Spans.Add(new TextSpan { Text = text ?? string.Empty });
            return new TextBlockDescriptor(block);
        }

        public static void Text(this IContainer container, Action<TextDescriptor> handler)
        {
            handler(new TextDescriptor(Slot(container).Fill(new TextBlock())));
        }
    }

    public class ColumnDescriptor
    {
        private readonly Elements.Column column;

        internal ColumnDescriptor(Elements.Column column) => this.column = column;

        public void Spacing(float value, Unit unit = Unit.Point) => column.Spacing = Units.ToPoints(value, unit);

        public IContainer Item()
        {
            var item = new Slot();
            column.Items.Add(item);
            return item;
        }
    }

    public class TableDescriptor
    {
        private readonly Elements.Table table;

        internal TableDescriptor(Elements.Table table) => this.table = table;

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(table));
        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(table.HeaderCells));
        public ITableCellContainer Cell() => new TableCellDescriptor(table.Cells).Cell();
    }

    public class TableColumnsDefinitionDescriptor
    {
        private readonly Elements.Table table;

        internal TableColumnsDefinitionDescriptor(Elements.Table table) => this.table = table;

        public void RelativeColumn(float size = 1) => table.Widths.Add(size);
    }

    public class TableCellDescriptor
    {
        private readonly List<TableCell> cells;

        internal TableCellDescriptor(List<TableCell> cells) => this.cells = cells;

        public ITableCellContainer Cell()
        {
            var cell = new TableCell();
            cells.Add(cell);
            return cell;
        }
    }

    public interface ITableCellContainer : IContainer { }

    public static class TableCellExtensions
    {
        public static ITableCellContainer Row(this ITableCellContainer cell, uint value) { ((TableCell)cell).Row = value; return cell; }
        public static ITableCellContainer Column(this ITableCellContainer cell, uint value) { ((TableCell)cell).Column = value; return cell; }
        public static ITableCellContainer ColumnSpan(this ITableCellContainer cell, uint value) { ((TableCell)cell).Span = value; return cell; }
    }

    public class TextBlockDescriptor
    {
        private readonly TextBlock block;

        internal TextBlockDescriptor(TextBlock block) => this.block = block;

        private TextBlockDescriptor Style(Func<TextStyle, TextStyle> change)
        {
            var previous = block.StyleChange;
            block.StyleChange = s => change(previous(s));
            return this;
        }

        /// <summary>
        /// SemiBold gives the same bold face as Bold here, while QuestPDF asks for font weight 600.
        /// </summary>
        public TextBlockDescriptor SemiBold() => Style(s => s.With(bold: true));
        public TextBlockDescriptor Bold() => Style(s => s.With(bold: true));
        public TextBlockDescriptor Underline() => Style(s => s.With(underline: true));
        public TextBlockDescriptor FontSize(float value) => Style(s => s.With(size: value));
        public TextBlockDescriptor FontColor(string color) => Style(s => s.With(color: color));
    }

    public class TextDescriptor
    {
        private readonly TextBlock block;

        internal TextDescriptor(TextBlock block) => this.block = block;

        /// <summary>
        /// Span and CurrentPageNumber return nothing, so a span cannot be styled apart from its
        /// block. In QuestPDF, a span descriptor allows that.
        /// </summary>
        public void Span(string text) => block.Spans.Add(new TextSpan { Text = text ?? string.Empty });
        public void CurrentPageNumber() => block.Spans.Add(new TextSpan { PageNumber = true });
    }
}
