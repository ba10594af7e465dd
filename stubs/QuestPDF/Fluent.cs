// Stand-in for the QuestPDF library: the fluent surface that CertificateService calls.
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Drawing;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public class Document : IDocumentContainer
    {
        private readonly List<PageDescriptor> _pages = new();

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(document);
            return document;
        }

        void IDocumentContainer.Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            _pages.Add(page);
        }

        /// <summary>Lays out each page description and writes the PDF; long content flows onto further pages.</summary>
        public void GeneratePdf(string path)
        {
            using var pdf = new PdfDocument();
            foreach (var page in _pages) page.Render(pdf);
            pdf.Save(path);
        }
    }

    public class PageDescriptor
    {
        private PageSize _size = PageSizes.A4;
        private float _margin;
        private TextStyle _style = new TextStyle().FontSize(12).FontColor("#000000");
        private readonly Container _header = new(), _content = new(), _footer = new();

        public void Size(PageSize size) => _size = size;
        public void Margin(float value) => _margin = value;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _style = handler(_style);
        public IContainer Header() => _header;
        public IContainer Content() => _content;
        public IContainer Footer() => _footer;

        internal void Render(PdfDocument pdf)
        {
            var ctx = new Ctx(_style, XGraphics.CreateMeasureContext(new XSize(_size.Width, _size.Height), XGraphicsUnit.Point, XPageDirection.Downwards));
            double width = _size.Width - 2 * _margin;
            var header = Slice.Merge(_header.Layout(ctx, width));
            var footer = Slice.Merge(_footer.Layout(ctx, width));
            double headerH = header?.Height ?? 0, footerH = footer?.Height ?? 0;
            double room = _size.Height - 2 * _margin - headerH - footerH;

            // Content slices are placed top to bottom; one that does not fit starts a new page.
            var sheets = new List<List<(Slice Slice, double Y)>> { new() };
            double y = 0;
            foreach (var s in _content.Layout(ctx, width))
            {
                if (y > 0 && y + s.Height > room + 0.01) { sheets.Add(new()); y = 0; }
                sheets[^1].Add((s, y));
                y += s.Height;
            }

            foreach (var sheet in sheets)
            {
                var page = pdf.AddPage();
                page.Width = XUnit.FromPoint(_size.Width);
                page.Height = XUnit.FromPoint(_size.Height);
                using var g = XGraphics.FromPdfPage(page);
                header?.Draw(g, _margin, _margin, headerH);
                foreach (var (s, top) in sheet) s.Draw(g, _margin, _margin + headerH + top, s.Height);
                footer?.Draw(g, _margin, _size.Height - _margin - footerH, footerH);
            }
        }
    }

    public class ColumnDescriptor
    {
        internal readonly List<Container> Items = new();
        public IContainer Item() { var c = new Container(); Items.Add(c); return c; }
    }

    public class RowDescriptor
    {
        internal readonly List<(RowItemKind Kind, float Size, Container Slot)> Items = new();
        public IContainer RelativeItem(float size = 1) => Add(RowItemKind.Relative, size);
        public IContainer ConstantItem(float size) => Add(RowItemKind.Constant, size);
        public IContainer AutoItem() => Add(RowItemKind.Auto, 0);
        private IContainer Add(RowItemKind kind, float size) { var c = new Container(); Items.Add((kind, size, c)); return c; }
    }

    public class TableColumnsDefinitionDescriptor
    {
        internal readonly List<float> Columns = new();
        public void RelativeColumn(float size = 1) => Columns.Add(size);
    }

    public class TableCellDescriptor
    {
        internal readonly List<Container> Cells = new();
        public IContainer Cell() { var c = new Container(); Cells.Add(c); return c; }
    }

    public class TableDescriptor : TableCellDescriptor
    {
        internal readonly TableColumnsDefinitionDescriptor Definition = new();
        internal readonly TableCellDescriptor HeaderCells = new();
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(Definition);
        public void Header(Action<TableCellDescriptor> handler) => handler(HeaderCells);
    }

    public class TextDescriptor
    {
        internal readonly List<TextSpanDescriptor> Spans = new();
        public TextSpanDescriptor Span(string text) { var s = new TextSpanDescriptor(text); Spans.Add(s); return s; }
    }

    public class TextSpanDescriptor
    {
        internal TextSpanDescriptor(string text) { Text = text; }
        internal string Text { get; }
        internal TextStyle Style { get; private set; } = new();

        public TextSpanDescriptor FontSize(float size) { Style = new TextStyle().FontSize(size).Over(Style); return this; }
        public TextSpanDescriptor FontColor(string color) { Style = new TextStyle().FontColor(color).Over(Style); return this; }
        public TextSpanDescriptor Bold() { Style = new TextStyle { IsBold = true }.Over(Style); return this; }
        public TextSpanDescriptor Italic() { Style = new TextStyle { IsItalic = true }.Over(Style); return this; }
    }

    public class ImageDescriptor
    {
        /// <summary>Scales the image, keeping its proportions, to fit the space it is given.</summary>
        public ImageDescriptor FitArea() => this;
    }

    public class LineDescriptor
    {
        private readonly LineElement _line;
        internal LineDescriptor(LineElement line) { _line = line; }
        public LineDescriptor LineColor(string color) { _line.Color = color; return this; }
    }

    public static class ElementExtensions
    {
        /// <summary>
        /// Put replaces whatever child the container already had. QuestPDF throws when a second
        /// child is put into one container.
        /// </summary>
        private static T Put<T>(IContainer container, T element) where T : Element
        {
            ((Container)container).Child = element;
            return element;
        }

        private static IContainer Wrap(IContainer container, Decorator decorator) => Put(container, decorator).Inner;

        public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
        {
            var d = new ColumnDescriptor();
            handler(d);
            Put(container, new ColumnElement(d.Items));
        }

        public static void Row(this IContainer container, Action<RowDescriptor> handler)
        {
            var d = new RowDescriptor();
            handler(d);
            Put(container, new RowElement(d.Items));
        }

        public static void Table(this IContainer container, Action<TableDescriptor> handler)
        {
            var d = new TableDescriptor();
            handler(d);
            Put(container, new TableElement(d.Definition.Columns, d.HeaderCells.Cells, d.Cells));
        }

        public static IContainer Element(this IContainer container, Func<IContainer, IContainer> style) => style(container);

        public static TextSpanDescriptor Text(this IContainer container, string text)
        {
            var d = new TextDescriptor();
            var span = d.Span(text);
            Put(container, new TextElement(d.Spans));
            return span;
        }

        public static void Text(this IContainer container, Action<TextDescriptor> handler)
        {
            var d = new TextDescriptor();
            handler(d);
            Put(container, new TextElement(d.Spans));
        }

        public static IContainer Padding(this IContainer c, float v) => Wrap(c, new PaddingElement(v, v, v, v));
        public static IContainer PaddingVertical(this IContainer c, float v) => Wrap(c, new PaddingElement(0, v, 0, v));
        public static IContainer PaddingHorizontal(this IContainer c, float v) => Wrap(c, new PaddingElement(v, 0, v, 0));
        public static IContainer PaddingTop(this IContainer c, float v) => Wrap(c, new PaddingElement(0, v, 0, 0));
        public static IContainer PaddingBottom(this IContainer c, float v) => Wrap(c, new PaddingElement(0, 0, 0, v));
        public static IContainer PaddingLeft(this IContainer c, float v) => Wrap(c, new PaddingElement(v, 0, 0, 0));
        public static IContainer PaddingRight(this IContainer c, float v) => Wrap(c, new PaddingElement(0, 0, v, 0));

        public static IContainer AlignRight(this IContainer c) => Wrap(c, new AlignElement(1, null));
        public static IContainer AlignCenter(this IContainer c) => Wrap(c, new AlignElement(0.5, null));
        public static IContainer AlignMiddle(this IContainer c) => Wrap(c, new AlignElement(null, 0.5));
        public static IContainer AlignBottom(this IContainer c) => Wrap(c, new AlignElement(null, 1));

        public static IContainer Height(this IContainer c, float value) => Wrap(c, new HeightElement(value));
        public static IContainer Background(this IContainer c, string color) => Wrap(c, new BackgroundElement(color));
        public static IContainer Border(this IContainer c, float value) => Wrap(c, new BorderElement(value, value));
        public static IContainer BorderBottom(this IContainer c, float value) => Wrap(c, new BorderElement(0, value));

        /// <summary>Colours the border that directly encloses this container.</summary>
        public static IContainer BorderColor(this IContainer c, string color)
        {
            // In this stub the colour is applied only when the container sits directly inside a
            // BorderElement. In any other position the call does nothing.
            if (((Container)c).Owner is BorderElement border) border.Color = color;
            return c;
        }

        public static LineDescriptor LineHorizontal(this IContainer c, float thickness) =>
            new(Put(c, new LineElement(thickness)));

        public static ImageDescriptor Image(this IContainer c, byte[] data)
        {
            Put(c, new ImageElement(data));
            return new ImageDescriptor();
        }
    }
}
