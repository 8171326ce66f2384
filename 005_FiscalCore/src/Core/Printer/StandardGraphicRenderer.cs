/*
 * Draws receipt rows of text, logo, bitmap, separator, QR and barcode blocks onto a white page
 * bitmap, then sends each finished strip to the printer. Callers use it in this order:
 * BeginPrinting, then PrintRows any number of times, then EndPrinting. BeginPrinting fixes the
 * page size and DPI and resets the cursor. PrintRows measures each row with GetRowHeight, which
 * also assigns block widths, and starts a new page when the row would not fit. It then draws each
 * block via Print. FlushBitmap crops the page to the used height before handing it to the printer.
 * The cursor (cX, cY) and the clip area (maxClipCx, maxClipCy) are shared by all these steps. The
 * clip area is the space a side-aligned QR or barcode occupies, so the rows that follow flow
 * beside it.
 */
using Commons.Utils;
using Commons.Utils.Graphics;
using FiscalCore.Core.DTO;
using FiscalCore.Core.Printer.Receipts;
using FiscalCore.Core.Printer.Templates.Blocks;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using FontStyle = Commons.Utils.Graphics.FontStyle;
using StringFormat = Commons.Utils.Graphics.StringFormat;

namespace FiscalCore.Core.Printer
{
    /// <summary>
    /// Рендерит блоки в полосы-картинки шириной до MAX_WIDTH
    /// и выводит их на печать принтеру
    /// </summary>
    public class StandardGraphicRenderer : IPrinterRenderer
    {
        /// <summary>
        /// Upper bound for the page width; BeginPrinting clamps the printer or custom width to the
        /// range 200..MAX_WIDTH.
        /// </summary>
        public const int MAX_WIDTH = 1200;


        /// <summary>
        /// Two-pixel pen used for LINE blocks (separators).
        /// </summary>
        public static readonly PenWrapper BlackPen = new PenWrapper(BrushWrapper.Black, 2);
        public static readonly BrushWrapper BlackBrush = BrushWrapper.Black;

        /// <summary>
        /// Passed as the format to MeasureString in GetMaxChars.
        /// </summary>
        private static readonly StringFormat stringFormat = null;

        private readonly ILogger logger;

        private BasePrinter printer = null;

        /// <summary>
        /// The current page and its drawing surface, created lazily by GetGraphics and released by
        /// FlushBitmap; while they exist, drawing accumulates onto the same page.
        /// </summary>
        private BitmapWrapper cBitmap = null;
        private GraphicsWrapper cGraphics = null;
        /// <summary>
        /// Page size in pixels for the current job; set in BeginPrinting (GetMaxChars also
        /// overwrites printWidth, without clamping).
        /// </summary>
        private int printWidth, printHeight;
        /// <summary>
        /// Per-receipt overrides from SetPrintOptions; when null, the printer's size is used.
        /// </summary>
        private int? customWidth;
        private int? customHeight;
        private int dpiX, dpiY;

        private readonly FontWrapper biggestFont = new FontWrapper("Consolas", 24, FontStyle.Bold); 
        private readonly FontWrapper bigFont = new FontWrapper("Consolas", 12, FontStyle.Bold);
        private readonly FontWrapper medFont = new FontWrapper("Consolas", 10, FontStyle.Bold);
        private readonly FontWrapper smallFont = new FontWrapper("Consolas", 5.5f, FontStyle.Bold);
        private readonly FontWrapper normalFont = new FontWrapper("Consolas", 7, FontStyle.Bold);
        private readonly double lineSpacing = 1;                                                     

        /// <summary>
        /// Computed in BeginPrinting as dpiY / 200, so a 200 dpi printer gives 1.0 and 203 dpi
        /// gives 1.015.
        /// </summary>
        private float dpiScale;
        /// <summary>
        /// Drawing cursor in page pixels: cX advances by block width within a row, and cY advances
        /// by row height down the page.
        /// </summary>
        private int cX = 0, cY = 0;
        /// <summary>
        /// Area taken by a left- or right-aligned QR or barcode. maxClipCx is the x where later
        /// rows start, and maxClipCy is the y at which the area ends; both are cleared once cY
        /// passes maxClipCy or the page is flushed.
        /// </summary>
        private int maxClipCx = 0, maxClipCy = 0;

        public StandardGraphicRenderer(ILogger logger, JObject config)
        {
            this.logger = logger;

            // With a null config, or missing keys, the built-in Consolas sizes stay in effect.
            if (config != null)
            {
                // Both keys are required. Each size is scaled from the configured normal size
                // relative to the default 7. For example, size 8 gives biggest 8/7*24 ≈ 27.4, big
                // ≈ 13.7, med ≈ 11.4 and normal 8. smallFont keeps its default either way.
                if (config.ContainsKey("graphicFontFace") &&
                        config.ContainsKey("graphicFontSize"))
                {
                    string face = Helper.getString(config, "graphicFontFace");
                    float size = (float)Helper.getDouble(config, "graphicFontSize");

                    this.biggestFont = new FontWrapper(face, size / 7 * 24, FontStyle.Bold);
                    this.bigFont = new FontWrapper(face, size / 7 * 12, FontStyle.Bold);
                    this.medFont = new FontWrapper(face, size / 7 * 10, FontStyle.Bold);
                    this.normalFont = new FontWrapper(face, size, FontStyle.Bold);
                }

                if (config.ContainsKey("graphicLineSpacing"))
                {
                    // The config value is a percentage. GetRowHeight uses it as (int)(1 *
                    // lineSpacing) extra pixels per row, so 150 gives 1.5 and then 1 pixel, and
                    // any value under 100 gives 0.
                    this.lineSpacing = Helper.getDouble(config, "graphicLineSpacing") / 100;
                }
            }
        }

        public FontWrapper GetFont(int font)
        {
            // Maps the block's FontSize level to a font: 3 biggest, 2 big, 1 medium, 0 normal, -1
            // small. Any other value falls back to normalFont.
            switch (font)
            {
                case 3:
                    return this.biggestFont;
                case 2:
                    return this.bigFont;

                case 1:
                    return this.medFont;

                case 0:
                    return this.normalFont;

                case -1:
                    return this.smallFont;

                default:
                    return this.normalFont;
            }
        }

        private BitmapWrapper GetLogo()
        {
            // A printer-specific logo takes precedence over the printer's default logo; the result
            // may still be null.
            return printer.Logo ?? printer.DefaultLogo;
        }

        /// <summary>
        /// Scales the bitmap's size proportionally so it fits within width × height, first by width
        /// and then by height; it never enlarges. For example, 800×400 into 576×1000 gives k =
        /// 0.72, so 576×288.
        /// </summary>
        private Size FitRect(BitmapWrapper bitmap, int width, int height)
        {
            int h = bitmap.Height;
            int w = bitmap.Width;

            if (w > width)
            {
                double k = ((double)width) / w;
                w = (int)(w * k);
                h = (int)(h * k);
            }

            if (h > height)
            {
                double k = ((double)height) / h;
                h = (int)(h * k);
                w = (int)(w * k);
            }

            return new Size(w, h);
        }

        private int GetPrintWidth()
        {
            // Width priority: custom receipt width, then the printer's width, then 576 when there
            // is no printer yet.
            return this.customWidth ?? this.printer?.PrintWidth ?? 576;
        }

        private int GetPrintHeight()
        {
            return this.customHeight ?? this.printer?.PrintHeight ?? 1000;
        }

        /// <summary>
        /// Estimates how many characters of normalFont fit across the print width. It measures a
        /// long run of the letter w inside a box as wide as the page and 2.5 times the font size
        /// tall. The count of characters MeasureString reports as fitted is returned. Without a
        /// printer it assumes 203 dpi. Because it writes the printWidth field, call BeginPrinting
        /// again before rendering.
        /// </summary>
        public int GetMaxChars(BasePrinter printer)
        {
            printWidth = GetPrintWidth();
            int dpiX = printer?.DpiX ?? 203;
            int dpiY = printer?.DpiY ?? 203;
            using (BitmapWrapper bitmap = new BitmapWrapper(printWidth, (int)(normalFont.Size * 2.5), PixelFormat.Format32bppArgb))
            {
                bitmap.SetResolution(dpiX, dpiY);
                using (GraphicsWrapper gfx = bitmap.GetGraphics())
                {
                    var text = "wwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwww";
                    gfx.MeasureString(text, normalFont, new Size(printWidth, bitmap.Height),
                        stringFormat, out int maxChars, out int lines);
                    return maxChars;
                }
            }
        }

        /// <summary>
        /// Устанавливает пользовательские размер бумаги при печати квитанции
        /// </summary>
        public void SetPrintOptions(PrintOutput output)
        {
            // The overrides are cleared first so a previous receipt's size never carries over; a
            // null output means printer defaults. The values take effect at the next
            // BeginPrinting, or immediately in GetMaxChars.
            this.customWidth = null;
            this.customHeight = null;
            if (output == null)
                return;

            JObject json = output.Config;

            // Assumes output.Config is not null once output is.
            if (json.ContainsKey("width"))
            {
                this.customWidth = Helper.getInt(json, "width");
            }
            if (json.ContainsKey("height"))
            {
                this.customHeight = Helper.getInt(json, "height");
            }
        }

        /// <summary>
        /// Возвращает максимальную высоту полосы для печати на конкретном принтере
        /// </summary>
        public int GetMaxHeight()
        {
            // This is zero until BeginPrinting has run.
            return printHeight;
        }

        /// <summary>
        /// Начинает печать
        /// </summary>
        public void BeginPrinting(BasePrinter printer)
        {
            // Resets the cursor and clip for a new job. The sizes are read after
            // printer.BeginPrint, so printer-side setup happens first.
            this.printer = printer;
            cY = 0;
            maxClipCy = 0;
            maxClipCx = 0;
            printer.BeginPrint();

            printWidth = GetPrintWidth();
            printHeight = GetPrintHeight();

            // Example: a width of 150 becomes 200 and 1500 becomes 1200; the height is not
            // clamped.
            if (printWidth < 200)
                printWidth = 200;
            if(printWidth > MAX_WIDTH)
                printWidth = MAX_WIDTH;

            dpiX = printer.DpiX;
            dpiY = printer.DpiY;
            dpiScale = (float)dpiY / 200;
        }

        /// <summary>
        /// Ренедрит и выводит на печать линии      
        /// </summary>
        public void PrintRows(List<PrintRow> rows, PrintData printData)
        {
            // The finally block disposes printData even when drawing throws, so PrintRows owns
            // printData and the caller must not reuse it afterwards.
            try
            {
                foreach (PrintRow row in rows)
                {
                    // Each row starts to the right of a left-aligned QR or barcode still in
                    // effect, and the width passed to GetRowHeight is reduced by the same amount.
                    cX = maxClipCx;

                    // GetRowHeight must run before drawing: it assigns each block's Width and the
                    // text split data that Print relies on.
                    int rHeight = GetRowHeight(GetGraphics(), row, printData, printWidth - maxClipCx, out int clipCy);

                    // If the row, or the area of a side QR it introduces, would reach the page
                    // bottom, the current page is printed first. The row is then drawn at the top
                    // of a fresh page, because FlushBitmap resets cY and GetGraphics creates a new
                    // page.
                    if (rHeight + cY >= GetMaxHeight() || clipCy + cY >= GetMaxHeight())
                    {
                        // Рендеринг страницы останавливается на том месте, где у бумаги заканчивается кусок
                        // the rendering page stops at the place where the paper ends
                        FlushBitmap();
                    }
                    else if (rHeight == 0)
                        continue; // Пустая линия

                    // Blocks are drawn left to right, each starting where the previous block's
                    // assigned width ends.
                    for (int i = 0; i < row.Children.Count; i++)
                    {
                        PrintBlock block = row.Children[i];

                        

                        Print(GetGraphics(), block, printData);

                        cX += block.Width;
                    }                    
                    cY += rHeight;

                    // Once the cursor has moved past the bottom of a side-aligned QR or barcode,
                    // later rows use the full width again from x = 0.
                    if(cY >= maxClipCy)
                    {
                        maxClipCy = 0;
                        maxClipCx = 0;
                    }
                }
            }
            finally
            {
                printData?.Dispose();
            }
        }

        /// <summary>
        /// Assigns widths to the row's blocks within pW and returns the row height including line
        /// spacing, or 0 for an empty row. Through clipCy it also reports the tallest side-aligned
        /// QR or barcode area in the row. It overwrites row.LineSpacing and the blocks' Width,
        /// CharsFit and Line1Height.
        /// </summary>
        private int GetRowHeight(GraphicsWrapper graphics, PrintRow row, PrintData printData, int pW, out int clipCy)
        {
            int rowHeight = 0;

            if (row.Children.Count == 0)
            { 
                clipCy = 0;
                return 0; // Пустая строка // Empty line
            }

            // Equal share of the width, used for a single block, for rows of three or more with a
            // narrow first block, and as the cap passed for QR and barcode sizing.
            int cWidth = pW / row.Children.Count;

            row.LineSpacing = (int)(1*this.lineSpacing);

            switch (row.Children.Count)
            {
                case 1:
                    row.Children[0].Width = cWidth;
                    break;

                // Two blocks: the wider block gets whatever the narrower one leaves. Each measured
                // width includes a 5 px gap. For example, with pW 576, a left block measuring 300
                // and a right block measuring 100 give w1 305 and w2 105, so the widths are 471
                // and 105.
                case 2:
                    int w1 = GetWidth(graphics, row.Children[0], printData, pW) + 5;
                    int w2 = GetWidth(graphics, row.Children[1], printData, pW) + 5;

                    if (w1 > w2)
                    {
                        // правый блок занимает свою ширину, левый блок умещается на оставшемся месте
                        row.Children[0].Width = pW - w2;
                        row.Children[1].Width = w2;
                    }
                    else
                    {
                        // левый блок занимает свою ширину, правый блок умещается на оставшемся месте
                        row.Children[0].Width = w1;
                        row.Children[1].Width = pW - w1;
                    }
                    break;

                default:
                    // Three or more blocks: if the first block needs more than a third of the
                    // width, left-aligned blocks get half and all others a quarter; with 576 that
                    // is 288 and 144. Otherwise every block gets an equal share, 192 each for
                    // three blocks.
                    int fWidth = GetWidth(graphics, row.Children[0], printData, pW);
                    if (fWidth > pW / 3)
                    {
                        foreach (PrintBlock block in row.Children)
                        {
                            switch (block.Align)
                            {
                                case 0: // Left
                                    block.Width = pW / 2;
                                    break;

                                default:
                                    block.Width = pW / 4;
                                    break;
                            }
                        }
                    }
                    else
                    {
                        foreach (PrintBlock block in row.Children)
                        {
                            switch (block.Align)
                            {
                                default:
                                    block.Width = cWidth;
                                    break;
                            }
                        }
                    }
                    break;
            }            

            {
                // QR and barcode blocks always take their own size from GetWidth, replacing the
                // share assigned above.
                foreach(PrintBlock block in row.Children)
                {
                    switch(block.Type)
                    {
                        case PrintBlockType.QR:
                        case PrintBlockType.BARCODE:
                            block.Width = GetWidth(graphics, block, printData, cWidth);
                            break;
                    }
                }
            }

            clipCy = 0;
            // The row height is the tallest block's height, and clipCy is the largest side-code
            // area among the blocks.
            for (int i = 0; i < row.Children.Count; i++)
            {
                PrintBlock block = row.Children[i];
                int blockWidth = block.Width;

                int height = GetHeight(graphics, block, printData, blockWidth, out int bclipCy);
                if (height > rowHeight)
                    rowHeight = height;

                if (bclipCy > clipCy)
                    clipCy = bclipCy;
            }
            return rowHeight == 0 ? 0 : rowHeight + row.LineSpacing;
        }

        /// <summary>
        /// Returns a block's height when drawn within width dW. Through clipCy, a left- or
        /// right-aligned QR or barcode reports its size while claiming only 1 px of row height, so
        /// following rows are laid out beside it.
        /// </summary>
        private int GetHeight(GraphicsWrapper graphics, PrintBlock block, PrintData printData, int dW, out int clipCy)
        {
            clipCy = 0;
            FontWrapper font = GetFont(block.FontSize);
            switch (block.Type)
            {
                case PrintBlockType.TEXT:
                    string s = block.Text;

                    // Right-aligned text in rows of one or two blocks may be split. The characters
                    // that fit stay in the block, and the rest continues on the next line across
                    // the available width. CharsFit and Line1Height are stored so Print can place
                    // both pieces.
                    if (block.Align == 2 && block.Row.Children.Count < 3)
                    {
                        int textWidth;
                        // determine the amount of characters which fit in
                        graphics.MeasureString(s, font, new Size(dW, printHeight),
                            null, out textWidth, out int lines);
                        block.CharsFit = textWidth;

                        // A split happens only when MeasureString reports that some, but not all,
                        // characters fitted. The returned height is the sum of both pieces plus
                        // line spacing.
                        if (block.CharsFit > 0 && block.CharsFit < s.Length)
                        {
                            var rowSize1 = graphics.MeasureString(s.Substring(0, (int)block.CharsFit), font, new Size(dW, printHeight));
                            block.Line1Height = rowSize1.Height + block.Row.LineSpacing;
                            var rowSize2 = graphics.MeasureString(s.Substring((int)block.CharsFit), font, new Size(printWidth - maxClipCx, printHeight));
                            return (rowSize1 + rowSize2).Height + block.Row.LineSpacing;
                        }
                    }

                    var rowSize = graphics.MeasureString(s, font, new Size(dW, printHeight));
                    // Line1Height is recorded even without a split; the returned height excludes
                    // line spacing, which GetRowHeight adds once per row.
                    block.Line1Height = rowSize.Height + block.Row.LineSpacing;
                    return rowSize.Height;

                case PrintBlockType.LOGO:
                    // The logo for this print job takes priority over the printer's logo. With no
                    // logo at all the block is 0 high and, if alone, the row is skipped.
                    BitmapWrapper logo = printData?.Logo ?? GetLogo();
                    if (logo == null)
                        return 0;

                    var fSize = FitRect(logo, dW, printHeight);
                    return fSize.Height;

                case PrintBlockType.BITMAP:
                    var bitmap = block.Bitmap;
                    var fSize1 = FitRect(bitmap, dW, printHeight);
                    return fSize1.Height;

                case PrintBlockType.LINE:
                    // Matches Print, which draws the 2 px line at cY + 2.
                    return 4;

                case PrintBlockType.QR:
                case PrintBlockType.BARCODE:
                    int width = GetWidth(graphics, block, printData, dW);
                    // Only a centered code takes its full size as row height; side-aligned codes
                    // return 1 and push their size into clipCy.
                    if(block.Align != 1)
                    {
                        clipCy = width;
                        return 1;
                    }
                    return width;
            }
            return 0;
        }

        /// <summary>
        /// Returns the width a block needs within dW, or, for LINE, the whole dW. QR and barcode
        /// sizes ignore dW and depend only on printWidth and block.Size.
        /// </summary>
        private int GetWidth(GraphicsWrapper graphics, PrintBlock block, PrintData printData, int dW)
        {
            FontWrapper font = GetFont(block.FontSize);
            switch (block.Type)
            {
                case PrintBlockType.TEXT:
                    string s = block.Text;
                    var rowSize = graphics.MeasureString(s, font, new Size(dW, printHeight));
                    return rowSize.Width;

                case PrintBlockType.LOGO:
                    BitmapWrapper logo = printData?.Logo ?? GetLogo();
                    if (logo == null)
                        return 0;

                    var fSize = FitRect(logo, dW, printHeight);
                    return fSize.Width;

                case PrintBlockType.BITMAP:
                    var bitmap = block.Bitmap;
                    var fSize1 = FitRect(bitmap, dW, printHeight);
                    return fSize1.Width;

                case PrintBlockType.LINE:
                    return dW;

                case PrintBlockType.QR:
                case PrintBlockType.BARCODE:
                    // Named sizes are fractions of the page width. With printWidth 576: tiny 144,
                    // small 192, large 288, verylarge 384, extralarge 576. A numeric string is
                    // taken as a pixel width; anything else falls through to the default.
                    if (block.Size != null)
                    {
                        switch (block.Size.ToLower())
                        {
                            case "tiny":
                                return printWidth/4;
                            case "small":
                                return printWidth/3;
                            case "large":
                                return printWidth/2;
                            case "verylarge":
                                return (int)((float)printWidth/1.5f);
                            case "extralarge":
                                return printWidth;
                            default:
                                int width;
                                if (int.TryParse(block.Size, out width))
                                    return width;
                                break;
                        }
                    }
                    // The default is 100 × round(2 × printWidth / 426) with a floor of 200. For
                    // 576 that is 2.70, which rounds to 3, giving 300; for 200 it is 0.94, which
                    // rounds to 1, giving 100 and then the floor of 200.
                    return Math.Max(200, (int)(100 * Math.Round(2 * printWidth / 426f)));
            }
            return 0;
        }

        /// <summary>
        /// Рендерит блок
        /// </summary>
        private void Print(GraphicsWrapper graphics, PrintBlock block, PrintData printData)
        {
            int align = block.Align;
            int width = block.Width;
            FontWrapper font = GetFont(block.FontSize);

            switch (block.Type)
            {
                case PrintBlockType.TEXT:
                    string s = block.Text;
                    switch (align)
                    {
                        case 0: // Left
                            graphics.DrawString(s, font, BlackBrush, new Rectangle(cX, cY, block.Width, printHeight), null, SixLabors.Fonts.TextAlignment.Start);
                            break;

                        case 1: // Center
                            graphics.DrawString(s, font, BlackBrush, new Rectangle(cX, cY, block.Width, printHeight), null, SixLabors.Fonts.TextAlignment.Center);
                            break;

                        case 2: // Right
                            // Same split condition as in GetHeight. The first piece is
                            // right-aligned in the block, and the remainder starts at x = 0 one
                            // first-line height lower, across the full page width.
                            if (block.CharsFit > 0 && block.CharsFit < s.Length && block.Row.Children.Count < 3)
                            {
                                string firstPiece = s.Substring(0, (int)block.CharsFit);
                                graphics.DrawString(firstPiece, font, BlackBrush, new Rectangle(cX, cY, block.Width, printHeight), null, SixLabors.Fonts.TextAlignment.End);
                                graphics.DrawString(s.Substring(firstPiece.Length), font, BlackBrush, 
                                    new Rectangle(0, cY + block.Line1Height, printWidth, printHeight), null, SixLabors.Fonts.TextAlignment.Start);
                            }
                            else
                            {
                                graphics.DrawString(s, font, BlackBrush, new Rectangle(cX, cY, block.Width, printHeight), null, SixLabors.Fonts.TextAlignment.End);
                            }
                            break;
                    }
                    break;

                case PrintBlockType.LOGO:
                    BitmapWrapper logo = printData?.Logo ?? GetLogo();
                    if (logo == null)
                        break;

                    // The image resolution is set to the printer's DPI before drawing, here and
                    // for bitmaps and codes below.
                    if (this.dpiX > 0 && this.dpiY > 0)
                    {
                        logo.SetResolution(dpiX, dpiY);
                    }

                    // Logos and bitmaps are positioned against the whole page width, not against
                    // cX, after fitting into the block's width.
                    var fSize = FitRect(logo, width, printHeight);
                    switch (align)
                    {
                        case 0: // Left
                            graphics.DrawImage(logo, 0, cY, fSize.Width, fSize.Height);
                            break;

                        case 1: // Center
                            graphics.DrawImage(logo, printWidth / 2 - fSize.Width/2, cY, fSize.Width, fSize.Height);
                            break;

                        case 2: // Right
                            graphics.DrawImage(logo, printWidth - fSize.Width, cY, fSize.Width, fSize.Height);
                            break;
                    }
                    break;

                case PrintBlockType.BITMAP:
                    var bitmap = block.Bitmap;

                    try
                    {
                        if (this.dpiX > 0 && this.dpiY > 0)
                        {
                            bitmap.SetResolution(dpiX, dpiY);
                        }

                        var fSize1 = FitRect(bitmap, width, printHeight);
                        switch (align)
                        {
                            case 0: // Left
                                graphics.DrawImage(bitmap, 0, cY, fSize1.Width, fSize1.Height);
                                break;

                            case 1: // Center
                                graphics.DrawImage(bitmap, printWidth / 2 - fSize1.Width / 2, cY, fSize1.Width, fSize1.Height);
                                break;

                            case 2: // Right
                                graphics.DrawImage(bitmap, printWidth - fSize1.Width, cY, fSize1.Width, fSize1.Height);
                                break;
                        }
                    }
                    finally
                    {
                        // The block's bitmap is disposed after drawing, so a BITMAP block can only
                        // be rendered once and must be measured before Print.
                        bitmap.Dispose();
                    }

                        break;

                case PrintBlockType.LINE:
                    // The separator spans the block width, starting just right of any left-side
                    // code area.
                    graphics.DrawLine(BlackPen, maxClipCx + 1, cY + 2, maxClipCx + width - 2, cY + 2);
                    break;

                case PrintBlockType.QR:
                    block.Width = GetWidth(graphics, block, printData, width);

                    // For a side-aligned code this becomes maxClipCy, the y at which text rows
                    // stop flowing beside it: 10 px short of cY plus the code width.
                    int x = cY + block.Width - 10;

                    // If no QR image is produced, nothing is drawn and no clip area is set.
                    var qr = Helper.CreateQrCode(block.Qr, block.Width, block.Correction, block.Padding);
                    if (qr == null)
                        break;

                    try
                    {
                        if (this.dpiX > 0 && this.dpiY > 0)
                        {
                            qr.SetResolution(dpiX, dpiY);
                        }

                        switch (block.Align)
                        {
                            case 0: // Left
                                // Codes are drawn unscaled, 5 px above the cursor. A left code
                                // sets maxClipCx so that following rows start to its right.
                                graphics.DrawImageUnscaled(qr, 0, cY - 5);
                                maxClipCx = block.Width;
                                break;

                            case 1: // Center
                                graphics.DrawImageUnscaled(qr, printWidth / 2 - block.Width / 2, cY - 5);
                                break;

                            case 2: // Right
                                graphics.DrawImageUnscaled(qr, printWidth - block.Width, cY - 5);
                                break;
                        }
                    }
                    finally
                    {
                        qr.Dispose();
                    }

                    // Centered codes occupy their own row height, so only side-aligned ones set
                    // the clip bottom.
                    if(align != 1)
                        maxClipCy = x;
                    break;

                case PrintBlockType.BARCODE:
                    block.Width = GetWidth(graphics, block, printData, width);

                    // Same clip-bottom rule as for QR codes.
                    int x1 = cY + block.Width - 10;

                    var barcode = Helper.CreateBarCode(block.Qr, block.Width);
                    if (barcode == null)
                        break;

                    try
                    {
                        if (this.dpiX > 0 && this.dpiY > 0)
                        {
                            barcode.SetResolution(dpiX, dpiY);
                        }

                        switch (block.Align)
                        {
                            case 0: // Left
                                graphics.DrawImageUnscaled(barcode, 0, cY - 5);
                                maxClipCx = block.Width;
                                break;

                            case 1: // Center
                                graphics.DrawImageUnscaled(barcode, printWidth / 2 - block.Width / 2, cY - 5);
                                break;

                            case 2: // Right
                                graphics.DrawImageUnscaled(barcode, printWidth - block.Width, cY - 5);
                                break;
                        }
                    }
                    finally
                    {
                        barcode.Dispose();
                    }

                    if (align != 1)
                        maxClipCy = x1;
                    break;
            }
        }

        /// <summary>
        /// Создает страницу для печати принтера
        /// </summary>
        public GraphicsWrapper GetGraphics()
        {
            // Creates the page lazily at printWidth × printHeight, filled white, and keeps
            // returning it until FlushBitmap releases it.
            if (cGraphics == null)
            {
                cBitmap = new BitmapWrapper(printWidth, printHeight, global::Commons.Utils.Graphics.PixelFormat.Format32bppArgb);
                if (this.dpiX > 0 && this.dpiY > 0)
                {
                    cBitmap.SetResolution(dpiX, dpiY);
                }
                cGraphics = cBitmap.GetGraphics();
                cGraphics.FillRectangle(BrushWrapper.White, new Rectangle(0, 0, printWidth, printHeight));
            }
            return cGraphics;
        }

        /// <summary>
        /// Возвращает напечатанный участок ленты
        /// и начинает печать следующего
        /// </summary>
        public void FlushBitmap()
        {
            // The graphics are flushed and disposed first so all drawing is committed before the
            // page is copied.
            if (cGraphics != null)
            {
                cGraphics.Flush();
                cGraphics.Dispose();
                cGraphics = null;
            }

            if (cBitmap != null)
            {
                // Extends the strip to the bottom of a side-aligned code so it is not cut off
                // below the last text row.
                if (cY < maxClipCy)
                    cY = maxClipCy;

                try
                {
                    // Only the used top cY pixels are copied into a new bitmap of exact height and
                    // sent to the printer; an empty page prints nothing.
                    if (cY > 0)
                    {
                        var cBitmap2 = new BitmapWrapper(cBitmap.Width, cY, global::Commons.Utils.Graphics.PixelFormat.Format32bppArgb);
                        try
                        {
                            if (this.dpiX > 0 && this.dpiY > 0)
                            {
                                cBitmap2.SetResolution(dpiX, dpiY);
                            }

                            using (GraphicsWrapper gfx = cBitmap2.GetGraphics())
                            {
                                gfx.DrawImageUnscaled(cBitmap, 0, 0);
                            }
                        
                            printer.Print(cBitmap2);
                        }
                        finally
                        {
                            try
                            {
                                // Exceptions while disposing the copy are ignored; printers such
                                // as VirtualPrinter dispose the image themselves in Print.
                                cBitmap2.Dispose();
                            }
                            catch { ; }
                        }
                    }
                }
                finally
                {
                    // Always runs, even if printing fails, so the next GetGraphics starts a clean
                    // page with the cursor and clip reset.
                    cBitmap.Dispose();
                    cBitmap = null;
                    cY = 0;
                    maxClipCy = 0;
                    maxClipCx = 0;       
                }
            }
        }

        /// <summary>
        /// Заканчивает печать принтера
        /// </summary>
        public void EndPrinting(bool error)
        {
            // Does nothing if BeginPrinting was never called. Otherwise the last partial page is
            // printed before EndPrint, even when error is true.
            if (printer != null)
            {
                FlushBitmap();
                printer.EndPrint(error);
            }
        }

        /// <summary>
        /// Releases any unflushed page without printing it, and releases the fonts.
        /// </summary>
        public void Dispose()
        {
            if (cGraphics != null)
            {
                cGraphics.Dispose();
                cGraphics = null;
            }

            if (cBitmap != null)
            {
                cBitmap.Dispose();
                cBitmap = null;
            }

            bigFont?.Dispose();
            medFont?.Dispose();
            smallFont?.Dispose();
            normalFont?.Dispose();
        }
    }
}
