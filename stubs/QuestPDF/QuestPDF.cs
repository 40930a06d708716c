// Replacement for QuestPDF, which no registry serves: only the members dxforward (038) calls. A document holds pages;
// a page holds a margin, a default text style and one content container (a column of items, each a text). GeneratePdf
// lays the texts out top-down, wrapping words at the page width and starting a new page when one is full, and writes
// the file through PdfSharpCore (TrueType fonts from the system's font folders).
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace QuestPDF
{
    public static class Settings
    {
        public static Infrastructure.LicenseType License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }
}

namespace QuestPDF.Helpers
{
    public static class PageSizes
    {
        public const PdfSharpCore.PageSize A4 = PdfSharpCore.PageSize.A4;
    }
}

namespace QuestPDF.Fluent
{
    public class Document
    {
        private readonly List<PageDescriptor> pages = new();

        public static Document Create(Action<Document> handler)
        {
            var document = new Document();
            handler(document);
            return document;
        }

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            pages.Add(page);
        }

        public void GeneratePdf(string filePath)
        {
            using var pdf = new PdfDocument();
            pages.ForEach(p => p.Draw(pdf));
            pdf.Save(filePath);
        }
    }

    public class TextStyle
    {
        internal float size = 12;
        public TextStyle FontSize(float value) => new TextStyle { size = value };
    }

    public class Container
    {
        private string text;
        private ColumnDescriptor column;

        public void Text(string value) => text = value;
        public void Column(Action<ColumnDescriptor> handler) => handler(column = new ColumnDescriptor());
        internal IEnumerable<string> Texts() => text != null ? new[] { text } : column?.items.SelectMany(i => i.Texts()) ?? Enumerable.Empty<string>();
    }

    public class ColumnDescriptor
    {
        internal readonly List<Container> items = new();

        public Container Item()
        {
            var item = new Container();
            items.Add(item);
            return item;
        }
    }

    public class PageDescriptor
    {
        private float margin;
        private TextStyle style = new();
        private readonly Container content = new();

        public void Margin(float value) => margin = value;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => style = handler(style);
        public Container Content() => content;

        internal void Draw(PdfDocument pdf)
        {
            var font = new XFont("DejaVu Sans", style.size);
            PdfPage page = null;
            XGraphics gfx = null;
            double y = 0;
            void NewPage()
            {
                gfx?.Dispose();
                page = pdf.AddPage();
                page.Size = Helpers.PageSizes.A4;
                gfx = XGraphics.FromPdfPage(page);
                y = margin;
            }
            NewPage();
            double width = page.Width.Point - 2 * margin, height = font.GetHeight();
            foreach (var text in content.Texts())
                foreach (var line in Wrap(text, s => gfx.MeasureString(s, font).Width > width))
                {
                    if (y + height > page.Height.Point - margin)
                        NewPage();
                    gfx.DrawString(line, font, XBrushes.Black, margin, y, XStringFormats.TopLeft);
                    y += height;
                }
            gfx.Dispose();
        }

        private static IEnumerable<string> Wrap(string text, Func<string, bool> tooWide)
        {
            var line = "";
            foreach (var word in text.Split(' '))
            {
                var next = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && tooWide(next))
                {
                    yield return line;
                    line = word;
                }
                else
                    line = next;
            }
            yield return line;
        }
    }
}
