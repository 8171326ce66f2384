/*
 * Packs a list of base64 images into a PDF with one page per image, each page sized exactly to its
 * image, with the image drawn at the top-left origin. Data URIs are accepted by dropping
 * everything up to the first comma before decoding. The finished document is returned as a byte
 * array.
 */
using System;
using System.IO;
using Commons.Utils;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace FiscalCore.Core.Printer {
    public class PdfRenderer {
        public byte[] Render(string[] images) {
            byte[] result;
            using (var pdf = new PdfDocument()) {
                foreach (var image in images) {
                    var imageData = image;
                    // Only strings starting with data:image are trimmed, so
                    // data:image/png;base64,<payload> becomes <payload>, and plain base64 passes
                    // through unchanged.
                    if (!string.IsNullOrEmpty(imageData) && imageData.StartsWith("data:image")) {
                        imageData = imageData.Substring(image.IndexOf(",", StringComparison.Ordinal)+1);
                    }
                    
                    using (var xImage = XImage.FromStream(() => new MemoryStream(imageData.base64ToBytes()))) {
                        var page = pdf.AddPage();
                        page.Height = new XUnit(xImage.PointHeight);
                        page.Width = new XUnit(xImage.PointWidth);
                        
                        using (var xGraphics = XGraphics.FromPdfPage(page)) {
                            xGraphics.DrawImage(xImage, new XPoint());
                        }
                    }
                }

                using (var memoryStream = new MemoryStream()) {
                    pdf.Save(memoryStream);
                    result = memoryStream.ToArray();
                }
            }

            return result;
        }
    }
}
