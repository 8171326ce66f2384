/*
 * Turns a printer document into a standalone HTML page laid out as a three-column table, with one
 * table row per print row. Render walks the rows and picks a column span for each block.
 * PrintSingle writes one cell with an alignment, a pixel font size derived from the block, and the
 * block's content as escaped text, an inline image or a horizontal rule. Logo and complex blocks
 * produce no cell. QR codes, barcodes and over-long right-aligned text are pushed onto a
 * full-width row of their own.
 */
using System.Text;
using FiscalCore.Core.DTO;
using FiscalCore.Core.Printer.Templates.Blocks;
using Commons.Utils;

namespace FiscalCore.Core.Printer {
    public class HtmlRenderer {
        public string Render(PrinterDocumentDTO dto) {
            StringBuilder builder = new StringBuilder();
            builder.Append("<html><head><meta charset=\"UTF-8\"></head>\r\n<body><table width='100%'>\r\n");
            foreach (var row in dto.GetRows()) {
                builder.Append("<tr>");
                for (int i = 0; i < row.Children.Count; i++) {
                    var block = row.Children[i];
                    switch (block.Type) {
                        // Here continue applies to the for loop, so these blocks are dropped, but
                        // they still count in row.Children.Count when the first cell's span is
                        // computed.
                        case PrintBlockType.COMPLEX:
                        case PrintBlockType.LOGO:
                            continue;

                        case PrintBlockType.QR:
                        case PrintBlockType.BARCODE:
                            // The current row is closed first so the code gets a full-width row of
                            // its own, and the outer loop's final </tr> closes it.
                            builder.Append("</tr><tr>");
                            PrintSingle(builder, block, 3);
                            break;

                        default:
                            // Spans fill three columns, with the first block taking the slack: 2
                            // blocks give spans 2 and 1, a single block gets 3, and 3 blocks get 1
                            // each. With 4 or more blocks the first span is 0 or below, and
                            // PrintSingle then writes no colspan.
                            PrintSingle(builder, block, i == 0 ? 3 - (row.Children.Count) + 1 : 1);
                            break;
                    }
                }

                builder.Append("</tr>\r\n");
            }

            builder.Append("\r\n</table></body></html>");
            return builder.ToString();
        }
        
        private void PrintSingle(StringBuilder builder, PrintBlock block, int colSpan) {
            // Pixel size grows by 5 per FontSize step from a 20px base, so FontSize 2 gives 30px.
            var size = (block.FontSize * 5) + 20;
            builder.Append("<td");
            if (colSpan > 1) {
                builder.Append($" colspan=\"{colSpan}\"");
            }

            if (block.Type == PrintBlockType.QR || block.Type == PrintBlockType.BARCODE) {
                builder.Append($" align=\"center\"");
            } else {
                // Align values other than 0, 1 and 2 leave the cell without an align attribute.
                switch (block.Align) {
                    case 0:
                        builder.Append(" align=\"left\"");
                        break;

                    case 1:
                        builder.Append(" align=\"center\"");
                        break;

                    case 2:
                        builder.Append(" align=\"right\"");
                        break;
                }
            }

            builder.Append($" style=\"font-size: {size}px\"");
            builder.Append(">");

            switch (block.Type) {
                case PrintBlockType.TEXT:
                    // In integer arithmetic 20 * size / 20 equals size, so 30px text has a limit
                    // of 30 characters.
                    var maxChars = 20 * size / 20;
                    // Right-aligned text longer than the limit is rendered again as a left-aligned
                    // copy spanning all three columns. The copy has Align 0, so the recursion
                    // stops after one level.
                    if (block.Align == 2 && block.Text.Length > maxChars) {
                        builder.Append("</tr><tr>");
                        var clone = block.Clone(block.Row);
                        clone.Align = 0;
                        clone.Text = block.Text;

                        PrintSingle(builder, clone, 3);
                    } else {
                        builder.Append(block.Text.escapeHtml());
                    }

                    break;

                case PrintBlockType.BITMAP:
                    builder.Append($"<img src=\"{block.Bitmap.bitmapToBase64(true)}\"/>");
                    // The block's bitmap is disposed right after encoding, so rendering consumes
                    // it.
                    block.Bitmap.Dispose();
                    break;

                case PrintBlockType.LINE:
                    builder.Append($"<hr style=\"height:1px;border:none;color:#333;background-color:#333;\"/>");
                    break;
                
                case PrintBlockType.QR:
                    // The QR image is generated at size 200 and released by the using block once
                    // it has been encoded.
                    using (var qr = block.Qr.CreateQrCode(200)) {
                        builder.Append($"<img src=\"{qr.bitmapToBase64(true)}\"/>");
                    }
                    break;
                
                case PrintBlockType.BARCODE:
                    using (var qr = block.Qr.CreateBarCode(200)) {
                        builder.Append($"<img src=\"{qr.bitmapToBase64(true)}\"/>");
                    }
                    break;
            }

            builder.Append("</td>");
        }
    }
}
