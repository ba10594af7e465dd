// Stand-in for the QuestPDF library: the layout behind the fluent calls. Every element lays
// itself out for a width as a list of slices, each of a height and drawn later at a position;
// a page places the slices of its content one under another and starts a new page where the
// next slice no longer fits. Text yields one slice a line, columns and tables one a child or
// row; other elements keep their content together in one slice.
using System.Text.RegularExpressions;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Drawing
{
    /// <summary>Draws a slice with its top-left corner at (x, y) in a space h high.</summary>
    internal delegate void DrawAction(XGraphics g, double x, double y, double h);

    internal sealed record Slice(double Height, DrawAction Draw)
    {
        internal static readonly List<Slice> None = new();

        /// <summary>Joins slices into one, top to bottom; a single slice is kept as it is.</summary>
        internal static Slice? Merge(List<Slice> slices) => slices.Count switch
        {
            0 => null,
            1 => slices[0],
            _ => new Slice(slices.Sum(s => s.Height), (g, x, y, h) =>
            {
                foreach (var s in slices) { s.Draw(g, x, y, s.Height); y += s.Height; }
            }),
        };
    }

    /// <summary>What layout needs: the page's default text style and a context to measure text in.</summary>
    internal sealed class Ctx
    {
        private static readonly string Family = OperatingSystem.IsWindows() ? "Arial" : "DejaVu Sans";
        private readonly Dictionary<(double, XFontStyle), XFont> _fonts = new();

        internal Ctx(TextStyle defaults, XGraphics measure) { Defaults = defaults; Measure = measure; }
        internal TextStyle Defaults { get; }
        internal XGraphics Measure { get; }

        internal XFont Font(TextStyle style)
        {
            var key = ((double)(style.Size ?? 12),
                (style.IsBold == true ? XFontStyle.Bold : 0) | (style.IsItalic == true ? XFontStyle.Italic : 0));
            if (!_fonts.TryGetValue(key, out var font))
                _fonts[key] = font = new XFont(Family, key.Item1, key.Item2, new XPdfFontOptions(PdfFontEncoding.Unicode));
            return font;
        }

        internal static XColor Color(string? hex)
        {
            var s = (hex ?? "#000000").TrimStart('#');
            var v = Convert.ToUInt32(s, 16);
            return s.Length == 8
                ? XColor.FromArgb((int)(v >> 24), (int)(v >> 16 & 255), (int)(v >> 8 & 255), (int)(v & 255))
                : XColor.FromArgb((int)(v >> 16 & 255), (int)(v >> 8 & 255), (int)(v & 255));
        }
    }

    internal abstract class Element
    {
        internal abstract List<Slice> Layout(Ctx ctx, double width);

        /// <summary>The width the element takes when nothing limits it.</summary>
        internal virtual double NaturalWidth(Ctx ctx) => 0;
    }

    internal sealed class Container : Element, IContainer
    {
        internal Element? Child { get; set; }
        internal Element? Owner { get; init; }
        internal override List<Slice> Layout(Ctx ctx, double width) => Child?.Layout(ctx, width) ?? Slice.None;
        internal override double NaturalWidth(Ctx ctx) => Child?.NaturalWidth(ctx) ?? 0;
    }

    /// <summary>An element that holds one container for the next fluent call to fill.</summary>
    internal abstract class Decorator : Element
    {
        protected Decorator() { Inner = new Container { Owner = this }; }
        internal Container Inner { get; }
        internal override double NaturalWidth(Ctx ctx) => Inner.NaturalWidth(ctx);
    }

    internal sealed class PaddingElement(double left, double top, double right, double bottom) : Decorator
    {
        internal override List<Slice> Layout(Ctx ctx, double width)
        {
            var inner = Inner.Layout(ctx, Math.Max(0, width - left - right));
            if (inner.Count == 0) return new() { new Slice(top + bottom, (g, x, y, h) => { }) };
            // The top padding goes before the first slice and the bottom one after the last, so
            // padded text still flows across pages.
            return inner.Select((s, i) =>
            {
                double t = i == 0 ? top : 0, b = i == inner.Count - 1 ? bottom : 0;
                return new Slice(s.Height + t + b, (g, x, y, h) => s.Draw(g, x + left, y + t, h - t - b));
            }).ToList();
        }

        internal override double NaturalWidth(Ctx ctx) => Inner.NaturalWidth(ctx) + left + right;
    }

    /// <summary>Places its content at a fraction of the free width (0 left … 1 right) and height (0 top … 1 bottom).</summary>
    internal sealed class AlignElement(double? horizontal, double? vertical) : Decorator
    {
        internal override List<Slice> Layout(Ctx ctx, double width)
        {
            var w = horizontal is null ? width : Math.Min(width, Inner.NaturalWidth(ctx));
            var s = Slice.Merge(Inner.Layout(ctx, w));
            if (s == null) return Slice.None;
            return new()
            {
                new Slice(s.Height, (g, x, y, h) =>
                    s.Draw(g, x + (width - w) * (horizontal ?? 0), y + Math.Max(0, h - s.Height) * (vertical ?? 0), s.Height)),
            };
        }
    }

    internal sealed class HeightElement(double height) : Decorator
    {
        internal override List<Slice> Layout(Ctx ctx, double width)
        {
            var s = Slice.Merge(Inner.Layout(ctx, width));
            return new() { new Slice(height, (g, x, y, h) => s?.Draw(g, x, y, height)) };
        }
    }

    internal sealed class BackgroundElement(string color) : Decorator
    {
        internal override List<Slice> Layout(Ctx ctx, double width)
        {
            var s = Slice.Merge(Inner.Layout(ctx, width));
            return new()
            {
                new Slice(s?.Height ?? 0, (g, x, y, h) =>
                {
                    g.DrawRectangle(new XSolidBrush(Ctx.Color(color)), x, y, width, h);
                    s?.Draw(g, x, y, h);
                }),
            };
        }
    }

    /// <summary>A frame of the given thickness on all sides, or on the bottom side alone.</summary>
    internal sealed class BorderElement(double sides, double bottom) : Decorator
    {
        internal string Color { get; set; } = "#000000";

        internal override List<Slice> Layout(Ctx ctx, double width)
        {
            var s = Slice.Merge(Inner.Layout(ctx, width));
            return new()
            {
                new Slice(s?.Height ?? 0, (g, x, y, h) =>
                {
                    s?.Draw(g, x, y, h);
                    if (sides > 0) g.DrawRectangle(new XPen(Ctx.Color(Color), sides), x, y, width, h);
                    else g.DrawLine(new XPen(Ctx.Color(Color), bottom), x, y + h, x + width, y + h);
                }),
            };
        }
    }

    internal sealed class LineElement(double thickness) : Element
    {
        internal string Color { get; set; } = "#000000";

        internal override List<Slice> Layout(Ctx ctx, double width) => new()
        {
            new Slice(thickness, (g, x, y, h) =>
                g.DrawLine(new XPen(Ctx.Color(Color), thickness), x, y + thickness / 2, x + width, y + thickness / 2)),
        };
    }

    /// <summary>An image scaled, in proportion, to fit its width and the height it is given.</summary>
    internal sealed class ImageElement(byte[] data) : Element
    {
        private XImage? _image;
        private XImage Image => _image ??= XImage.FromStream(() => new MemoryStream(data));

        internal override List<Slice> Layout(Ctx ctx, double width)
        {
            double pw = Image.PixelWidth, ph = Image.PixelHeight;
            return new()
            {
                new Slice(width * ph / pw, (g, x, y, h) =>
                {
                    var scale = Math.Min(width / pw, h / ph);
                    g.DrawImage(Image, x + (width - pw * scale) / 2, y + (h - ph * scale) / 2, pw * scale, ph * scale);
                }),
            };
        }
    }

    internal sealed class ColumnElement(List<Container> items) : Element
    {
        internal override List<Slice> Layout(Ctx ctx, double width) => items.SelectMany(i => i.Layout(ctx, width)).ToList();
        internal override double NaturalWidth(Ctx ctx) => items.Select(i => i.NaturalWidth(ctx)).DefaultIfEmpty(0).Max();
    }

    internal enum RowItemKind { Relative, Constant, Auto }

    /// <summary>
    /// Constant items take their size, auto items their natural width, and relative items share
    /// what is left by their weights. All items are drawn as high as the highest.
    /// </summary>
    internal sealed class RowElement(List<(RowItemKind Kind, float Size, Container Slot)> items) : Element
    {
        internal override List<Slice> Layout(Ctx ctx, double width)
        {
            var widths = items.Select(i => i.Kind switch
            {
                RowItemKind.Constant => i.Size,
                RowItemKind.Auto => i.Slot.NaturalWidth(ctx),
                _ => 0d,
            }).ToArray();
            var free = Math.Max(0, width - widths.Sum());
            var weights = items.Where(i => i.Kind == RowItemKind.Relative).Sum(i => i.Size);
            for (int i = 0; i < items.Count; i++)
                if (items[i].Kind == RowItemKind.Relative) widths[i] = free * items[i].Size / weights;

            var slices = items.Select((item, i) => Slice.Merge(item.Slot.Layout(ctx, widths[i]))).ToList();
            var height = slices.Max(s => s?.Height ?? 0);
            return new()
            {
                new Slice(height, (g, x, y, h) =>
                {
                    for (int i = 0; i < slices.Count; i++) { slices[i]?.Draw(g, x, y, h); x += widths[i]; }
                }),
            };
        }

        internal override double NaturalWidth(Ctx ctx) => items.Sum(i => i.Kind == RowItemKind.Constant ? i.Size : i.Slot.NaturalWidth(ctx));
    }

    /// <summary>Relative columns share the width; cells fill the columns left to right, a row at a time.</summary>
    internal sealed class TableElement(List<float> columns, List<Container> header, List<Container> cells) : Element
    {
        internal override List<Slice> Layout(Ctx ctx, double width)
        {
            var total = columns.Sum();
            var widths = columns.Select(c => width * c / total).ToArray();
            return header.Concat(cells).Chunk(columns.Count).Select(row =>
            {
                var slices = row.Select((cell, i) => Slice.Merge(cell.Layout(ctx, widths[i]))).ToList();
                return new Slice(slices.Max(s => s?.Height ?? 0), (g, x, y, h) =>
                {
                    for (int i = 0; i < slices.Count; i++) { slices[i]?.Draw(g, x, y, h); x += widths[i]; }
                });
            }).ToList();
        }
    }

    /// <summary>Spans of styled text, wrapped at spaces (or inside a word too long for a line); one slice a line.</summary>
    internal sealed class TextElement(List<TextSpanDescriptor> spans) : Element
    {
        private sealed record Word(string Text, XFont Font, XColor Color, double Width, double Trimmed);

        private static Word Measure(Ctx ctx, string text, XFont font, XColor color) =>
            new(text, font, color, ctx.Measure.MeasureString(text, font).Width, ctx.Measure.MeasureString(text.TrimEnd(), font).Width);

        private List<Word> Words(Ctx ctx) => spans.SelectMany(span =>
        {
            var style = span.Style.Over(ctx.Defaults);
            var (font, color) = (ctx.Font(style), Ctx.Color(style.Color));
            return Regex.Matches(span.Text, @"\S+\s*|\s+").Select(m => Measure(ctx, m.Value, font, color));
        }).ToList();

        internal override double NaturalWidth(Ctx ctx)
        {
            var words = Words(ctx);
            return words.Count == 0 ? 0 : words.Sum(w => w.Width) - words[^1].Width + words[^1].Trimmed;
        }

        internal override List<Slice> Layout(Ctx ctx, double width)
        {
            var lines = new List<List<(Word Word, double X)>> { new() };
            double x = 0;
            var words = Words(ctx);
            for (int i = 0; i < words.Count; i++)
            {
                var w = words[i];
                if (x > 0 && x + w.Trimmed > width + 0.01) { lines.Add(new()); x = 0; }
                if (x == 0 && w.Trimmed > width + 0.01 && w.Text.Length > 1)
                {
                    // A word wider than the line is cut after the last character that still fits;
                    // the rest goes on the next line.
                    var n = w.Text.Length - 1;
                    while (n > 1 && ctx.Measure.MeasureString(w.Text[..n], w.Font).Width > width) n--;
                    words.Insert(i + 1, Measure(ctx, w.Text[n..], w.Font, w.Color));
                    w = Measure(ctx, w.Text[..n], w.Font, w.Color);
                }
                lines[^1].Add((w, x));
                x += w.Width;
            }

            var emptyHeight = ctx.Font((spans.FirstOrDefault()?.Style ?? new TextStyle()).Over(ctx.Defaults)).GetHeight();
            return lines.Select(line =>
            {
                var height = line.Count == 0 ? emptyHeight : line.Max(p => p.Word.Font.GetHeight());
                return new Slice(height, (g, left, top, h) =>
                {
                    foreach (var (word, at) in line)
                        g.DrawString(word.Text.TrimEnd(), word.Font, new XSolidBrush(word.Color),
                            new XPoint(left + at, top + height - word.Font.GetHeight()), XStringFormats.TopLeft);
                });
            }).ToList();
        }
    }
}
