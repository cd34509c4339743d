// Stand-in for the QuestPDF library, which no package registry here serves. It holds only the
// members that FormsPDFController calls, written from that caller: a tree of elements that is
// measured, split between pages (between column items and table rows, with the table header
// repeated) and drawn through PdfSharpCore with the DejaVu fonts.
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Infrastructure
{
    public enum Unit { Point, Millimetre, Centimetre, Inch }

    public interface IContainer { }

    public interface IDocumentContainer
    {
        void Page(Action<QuestPDF.Fluent.PageDescriptor> handler);
    }

    public class TextStyle
    {
        internal float Size { get; private set; } = 12;
        internal bool Bold { get; private set; }
        internal bool Underlined { get; private set; }
        internal string Color { get; private set; } = "#000000";

        internal TextStyle With(float? size = null, bool? bold = null, bool? underline = null, string color = null)
        {
            return new TextStyle { Size = size ?? Size, Bold = bold ?? Bold, Underlined = underline ?? Underlined, Color = color ?? Color };
        }

        public TextStyle FontSize(float value) => With(size: value);
    }

    internal static class Units
    {
        public static double ToPoints(float value, Unit unit) => unit switch
        {
            Unit.Millimetre => value * 72 / 25.4,
            Unit.Centimetre => value * 72 / 2.54,
            Unit.Inch => value * 72,
            _ => value
        };

        public static XColor Color(string hex)
        {
            var value = Convert.ToInt32(hex.TrimStart('#'), 16);
            return XColor.FromArgb((value >> 16) & 0xFF, (value >> 8) & 0xFF, value & 0xFF);
        }
    }
}

namespace QuestPDF.Helpers
{
    public class PageSize
    {
        public PageSize(float width, float height) { Width = width; Height = height; }
        public float Width { get; }
        public float Height { get; }
    }

    public static class PageSizes
    {
        public static PageSize A4 => new PageSize(595.4f, 842f);
    }
}

namespace QuestPDF.Fluent
{
    public class Document : IDocumentContainer
    {
        internal List<PageDescriptor> Pages { get; } = new();

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(document);
            return document;
        }

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            Pages.Add(page);
        }
    }

    public class PageDescriptor
    {
        internal PageSize PageSize { get; private set; } = PageSizes.A4;
        internal double MarginPoints { get; private set; }
        internal string Color { get; private set; } = "#ffffff";
        internal TextStyle Style { get; private set; } = new TextStyle();
        internal Slot HeaderSlot { get; } = new Slot();
        internal Slot ContentSlot { get; } = new Slot();
        internal Slot FooterSlot { get; } = new Slot();

        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value, Unit unit = Unit.Point) => MarginPoints = Units.ToPoints(value, unit);
        public void PageColor(string color) => Color = color;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(Style);
        public IContainer Header() => HeaderSlot;
        public IContainer Content() => ContentSlot;
        public IContainer Footer() => FooterSlot;
    }

    public static class GenerateExtensions
    {
        public static void GeneratePdf(this Document document, Stream stream)
        {
            GlobalFontSettings.FontResolver ??= new DejaVuFontResolver();
            var pdf = new PdfDocument();
            var pageNumber = 0;
            foreach (var descriptor in document.Pages)
            {
                var width = descriptor.PageSize.Width - 2 * descriptor.MarginPoints;
                var header = descriptor.HeaderSlot.Child;
                var footer = descriptor.FooterSlot.Child;
                Element rest = descriptor.ContentSlot.Child ?? new Empty();
                while (rest != null)
                {
                    pageNumber++;
                    var page = pdf.AddPage();
                    page.Width = descriptor.PageSize.Width;
                    page.Height = descriptor.PageSize.Height;
                    using var graphics = XGraphics.FromPdfPage(page);
                    var context = new DrawContext(graphics, descriptor.Style, pageNumber);
                    graphics.DrawRectangle(new XSolidBrush(Units.Color(descriptor.Color)), 0, 0, page.Width, page.Height);

                    var top = descriptor.MarginPoints;
                    var bottom = descriptor.PageSize.Height - descriptor.MarginPoints;
                    var headerHeight = header?.Measure(context, width).Height ?? 0;
                    var footerHeight = footer?.Measure(context, width).Height ?? 0;
                    header?.Draw(context, descriptor.MarginPoints, top, width, headerHeight);
                    footer?.Draw(context, descriptor.MarginPoints, bottom - footerHeight, width, footerHeight);

                    var available = bottom - footerHeight - top - headerHeight;
                    var (first, next) = rest.Split(context, width, available);
                    // QuestPDF stops with a layout exception when content cannot fit even on an
                    // empty page. This stub goes on instead, so such a document still renders.
                    if (first == null)
                    {
                        // Nothing fits on an empty page: the piece is drawn clipped rather than lost.
                        (first, next) = (rest, null);
                    }

                    first.Draw(context, descriptor.MarginPoints, top + headerHeight, width, Math.Min(available, first.Measure(context, width).Height));
                    rest = next;
                }
            }

            pdf.Save(stream, false);
        }
    }

    internal class DejaVuFontResolver : IFontResolver
    {
        private const string Folder = "/usr/share/fonts/truetype/dejavu";

        public string DefaultFontName => "DejaVu Sans";

        /// <summary>
        /// Every face is DejaVu Sans, read from a fixed folder, whatever family QuestPDF itself
        /// would use. Italic is ignored, and a missing font file makes File.ReadAllBytes throw when
        /// text is first measured.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            return new FontResolverInfo(isBold ? "DejaVuSans-Bold" : "DejaVuSans");
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(Path.Combine(Folder, faceName + ".ttf"));
        }
    }
}
