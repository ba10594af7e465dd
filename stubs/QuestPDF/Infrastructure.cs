// Stand-in for the QuestPDF library (not served by any registry here). It holds only the
// members CertificateService calls, written from those calls, and lays the document out for
// real, drawing through PdfSharpCore. See README.md, "Stand-ins".
using QuestPDF.Fluent;

namespace QuestPDF
{
    public static class Settings
    {
        public static Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Helpers
{
    /// <summary>A page size in points (1/72 inch).</summary>
    public class PageSize
    {
        public PageSize(float width, float height) { Width = width; Height = height; }
        public float Width { get; }
        public float Height { get; }
    }

    public static class PageSizes
    {
        public static PageSize A4 => new(595.28f, 841.89f);
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    /// <summary>A slot that takes exactly one element; the fluent extensions fill it.</summary>
    public interface IContainer { }

    public interface IDocumentContainer
    {
        void Page(Action<PageDescriptor> handler);
    }

    /// <summary>Text settings; unset values come from the enclosing default style.</summary>
    public class TextStyle
    {
        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal bool? IsBold { get; init; }
        internal bool? IsItalic { get; init; }

        public TextStyle FontSize(float size) => new() { Size = size, Color = Color, IsBold = IsBold, IsItalic = IsItalic };
        public TextStyle FontColor(string color) => new() { Size = Size, Color = color, IsBold = IsBold, IsItalic = IsItalic };

        internal TextStyle Over(TextStyle parent) => new()
        {
            Size = Size ?? parent.Size,
            Color = Color ?? parent.Color,
            IsBold = IsBold ?? parent.IsBold,
            IsItalic = IsItalic ?? parent.IsItalic,
        };
    }
}
