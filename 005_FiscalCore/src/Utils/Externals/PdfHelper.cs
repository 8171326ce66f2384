using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace FiscalCore.Utils.Externals
{
    /// <summary>
    /// A PDF reply read into memory. ToText lays its words out as text lines for label/value
    /// parsing: a label and its value printed far apart on one printed line come out as two lines.
    /// </summary>
    public class PdfHelper : IDisposable
    {
        private readonly PdfDocument document;

        /// <summary>
        /// The stream is read to its end here, so it may be closed afterwards.
        /// </summary>
        public PdfHelper(Stream stream)
        {
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            document = PdfDocument.Open(memory.ToArray());
        }

        /// <summary>
        /// Pages in order, printed lines top to bottom. Within a printed line, words closer than
        /// about two characters are joined with a space; a wider gap starts a new text line.
        /// </summary>
        public string ToText()
        {
            var lines = new List<string>();
            foreach (Page page in document.GetPages())
            {
                var words = page.GetWords().Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderByDescending(w => w.BoundingBox.Bottom).ToList();
                var printedLines = new List<List<Word>>();
                foreach (Word word in words)
                {
                    var line = printedLines.LastOrDefault();
                    if (line != null && Math.Abs(line[0].BoundingBox.Bottom - word.BoundingBox.Bottom) < Math.Max(line[0].BoundingBox.Height, word.BoundingBox.Height) / 2)
                    {
                        line.Add(word);
                    }
                    else
                    {
                        printedLines.Add(new List<Word> { word });
                    }
                }

                foreach (var line in printedLines)
                {
                    var sorted = line.OrderBy(w => w.BoundingBox.Left).ToList();
                    var text = new StringBuilder(sorted[0].Text);
                    for (int i = 1; i < sorted.Count; i++)
                    {
                        Word prev = sorted[i - 1];
                        double charWidth = prev.BoundingBox.Width / Math.Max(prev.Text.Length, 1);
                        if (sorted[i].BoundingBox.Left - prev.BoundingBox.Right > charWidth * 2)
                        {
                            lines.Add(text.ToString());
                            text.Clear();
                        }
                        else
                        {
                            text.Append(' ');
                        }
                        text.Append(sorted[i].Text);
                    }
                    lines.Add(text.ToString());
                }
            }

            return string.Join("\n", lines);
        }

        public void Dispose()
        {
            document.Dispose();
        }
    }
}
