using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace EsepConnector
{
    /// <summary>
    /// A printed slip on 80 mm paper, one page as long as its rows. A label and its value share a printed
    /// row, the label at the left and the value at the right, at least four characters apart, so a reader
    /// of the text takes them as two lines; when both do not fit, the value moves to the row below.
    /// </summary>
    public class Document
    {
        private const double WIDTH = 226.77;
        private const double MARGIN = 8;
        private const double FONT_SIZE = 8;
        private const double ROW_HEIGHT = 11;
        private const double MIN_FONT_SIZE = 4;

        private readonly List<(string left, string right, bool center, double size)> rows = new();
        private readonly XGraphics measure = XGraphics.CreateMeasureContext(new XSize(WIDTH, 1000), XGraphicsUnit.Point, XPageDirection.Downwards);

        private static double ContentWidth => WIDTH - 2 * MARGIN;

        private static XFont Font(double size)
        {
            return new XFont(FileFontResolver.FAMILY, size, XFontStyle.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));
        }

        private double Width(string text, double size = FONT_SIZE)
        {
            return measure.MeasureString(text, Font(size)).Width;
        }

        /// <summary>One centred printed row; a text too wide is printed smaller rather than wrapped.</summary>
        public Document Center(string text)
        {
            double size = FONT_SIZE;
            while (size > MIN_FONT_SIZE && Width(text, size) > ContentWidth)
            {
                size -= 0.5;
            }
            rows.Add((text, null, true, size));
            return this;
        }

        /// <summary>Left-aligned text wrapped at spaces.</summary>
        public Document Text(string text)
        {
            string line = null;
            foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate = line == null ? word : line + " " + word;
                if (line != null && Width(candidate) > ContentWidth)
                {
                    rows.Add((line, null, false, FONT_SIZE));
                    candidate = word;
                }
                line = candidate;
            }
            rows.Add((line ?? string.Empty, null, false, FONT_SIZE));
            return this;
        }

        public Document Pair(string label, string value)
        {
            double gap = 4 * Width(label) / Math.Max(label.Length, 1);
            if (Width(label) + gap + Width(value) > ContentWidth)
            {
                rows.Add((label, null, false, FONT_SIZE));
                rows.Add((null, value, false, FONT_SIZE));
            }
            else
            {
                rows.Add((label, value, false, FONT_SIZE));
            }
            return this;
        }

        public byte[] ToPdf()
        {
            using var pdf = new PdfDocument();
            PdfPage page = pdf.AddPage();
            page.Width = XUnit.FromPoint(WIDTH);
            page.Height = XUnit.FromPoint(2 * MARGIN + rows.Count * ROW_HEIGHT);
            using (XGraphics gfx = XGraphics.FromPdfPage(page))
            {
                double baseline = MARGIN;
                foreach (var row in rows)
                {
                    baseline += ROW_HEIGHT;
                    XFont font = Font(row.size);
                    if (!string.IsNullOrEmpty(row.left))
                    {
                        double x = row.center ? (WIDTH - gfx.MeasureString(row.left, font).Width) / 2 : MARGIN;
                        gfx.DrawString(row.left, font, XBrushes.Black, x, baseline - 3, XStringFormats.BaseLineLeft);
                    }
                    if (!string.IsNullOrEmpty(row.right))
                    {
                        gfx.DrawString(row.right, font, XBrushes.Black, WIDTH - MARGIN, baseline - 3, XStringFormats.BaseLineRight);
                    }
                }
            }
            using var stream = new MemoryStream();
            pdf.Save(stream, false);
            return stream.ToArray();
        }
    }
}
