/*
 * Lays out text receipts one row at a time. PrintText stores left, center and right fragments in
 * three slots until a call marks the row end. ClearText then merges the slots into one character
 * buffer sized from MaxChars and the mapped font size, wrapping overflow onto extra lines. Each
 * finished line goes to the subclass's PrintLine. The slots and the current font size persist
 * between PrintText calls. PrintSeparator flushes any pending row before printing its full-width
 * rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.Printer
{
    public abstract class BaseTextPrinter : BasePrinter
    {

        public abstract int MaxChars { get; }

        public abstract bool SupportsQROverlay { get; }

        /// <summary>
        /// Set by every PrintText call and used by ClearText for the whole row, so the last
        /// fragment's size applies to all three columns.
        /// </summary>
        private int cFontSize;

        public abstract void PrintLine(int fontSize, string line);

        public abstract void PrintQR(int align, string qr);

        public abstract void PrintBarcode(int align, string data);

        /// <summary>
        /// Slot 0 holds left-aligned text, slot 1 centered and slot 2 right-aligned. Each stays
        /// pending until ClearText resets it to null.
        /// </summary>
        private readonly string[] strings = new string[3];

        protected BaseTextPrinter()
        {
        }

        protected BaseTextPrinter(ILogger logger, ILogoService logoService, JObject config) : base(logger, logoService, config)
        {
        }

        /// <summary>
        /// A second call with the same align before the row ends overwrites the earlier fragment.
        /// An align outside 0–2 stores nothing but still updates the font size and can still end
        /// the row.
        /// </summary>
        public void PrintText(int align, int fontSize, string text, bool rowEnd)
        {
            cFontSize = GetPrinterFontSize(fontSize);
            switch (align)
            {
                case 0:
                    strings[0] = text;
                    break;
                case 1:
                    strings[1] = text;
                    break;
                case 2:
                    strings[2] = text;
                    break;
            }
            if (rowEnd)
            {
                ClearText();
            }
        }

        /// <summary>
        /// Maps font sizes 2, 3 and 4 to double width (2). Size 1, 0 and every other value map to
        /// 1.
        /// </summary>
        protected virtual int GetPrinterFontSize(int fontSize)
        {
            switch (fontSize)
            {
                case 1:
                    return 1;

                case 2:
                case 3:
                case 4:
                    return 2;

                default:
                    return 1;
            }
        }

        protected void ClearText()
        {
            // Zero is raised to one here, so the division below never divides by zero.
            int cols = strings.Count(c=> !string.IsNullOrEmpty(c));
            if (cols == 0) {
                cols = 1;
            }

            // Guards the divisor when ClearText runs before any PrintText has set a size.
            if (cFontSize == 0)
            {
                cFontSize = 1;
            }
            // Chars per line at this font size. With MaxChars 48 and size 2 this gives 24. With
            // MaxChars 33 and size 2 it gives 16, and the remainder of 1 lifts it to 17.
            int lWidth = MaxChars / cFontSize;
            if ((MaxChars % cFontSize) == 1)
            {
                lWidth++;
            }
            int width = (lWidth / cols) - 1;
            List<string> lines = new List<string>();
            StringBuilder buffer = new StringBuilder();
            bool empty = true;
            // Fragments are appended in left, center, right order into one shared buffer, so they
            // sit on the same line unless their combined length wraps.
            for (int i = 0; i < strings.Length; i++)
            {
                string text = strings[i];
                if (text == null)
                {
                    continue;
                }
                switch (i)
                {
                    case 1:
                        text = text.Trim();
                        if (lines.Count == 0)
                        {
                            // Centers only while still on the first line. With lWidth 32 and
                            // "TOTAL", off = 16 - 2 = 14, so the buffer is padded to 14 spaces.
                            // With the extra space below, the text starts at column 15.
                            int off = (lWidth / 2) - (text.Length / 2);
                            for (int j = buffer.Length; j < off; j++)
                            {
                                AppendBuffer(buffer, ' ', lines, lWidth);
                            }
                        }
                        AppendBuffer(buffer, ' ', lines, lWidth);
                        break;
                    case 2:
                        // The leading space separates right text from anything before it. With
                        // lWidth 32 and "100.00", padding reaches 26 so the text ends exactly at
                        // column 31. Right text is not trimmed, and if the buffer is already past
                        // the offset no padding is added.
                        AppendBuffer(buffer, ' ', lines, lWidth);
                        if (lines.Count == 0)
                        {
                            int off = lWidth - text.Length;
                            for (int j = buffer.Length; j < off; j++)
                            {
                                AppendBuffer(buffer, ' ', lines, lWidth);
                            }
                        }
                        break;
                }
                for (int j = 0; j < text.Length; j++)
                {
                    AppendBuffer(buffer, text[j], lines, lWidth);
                }
                empty = false;
            }
            // Flushes the final partial line that never reached lWidth.
            if (buffer.Length > 0)
            {
                lines.Add(buffer.ToString());
            }
            // Covers rows whose fragments were all empty but not null, such as only an empty left
            // fragment, so a blank line is still printed.
            if (lines.Count == 0 && !empty)
            {
                lines.Add(" ");
            }
            if (lines.Count > 0)
            {
                foreach (var line in lines)
                {
                    PrintLine(cFontSize, line);
                }
            }
            // Resets all slots so the next row starts empty.
            strings[0] = strings[1] = strings[2] = null;
        }

        /// <summary>
        /// Emits a line exactly when the buffer reaches lWidth, so no printed line is longer than
        /// lWidth.
        /// </summary>
        private void AppendBuffer(StringBuilder buffer, char c, List<string> lines, int lWidth)
        {
            buffer.Append(c);
            if (buffer.Length == lWidth)
            {
                lines.Add(buffer.ToString());
                buffer.Clear();
            }
        }

        private void AppendChunk(StringBuilder buffer, string text, int length)
        {
            int colPos = 0;
            for (int i = buffer.Length - 1; i > 0; i--)
            {
                if (buffer[i] == '\n')
                {
                    break;
                }
                colPos++;
            }
            int c = 0;
            while (text.Length > 0)
            {
                buffer.Append(text[c]);
                c++;
                if (c == text.Length)
                {
                    break;
                }
                if (c + colPos == length)
                {
                    if (buffer.Length > 0)
                    {
                        buffer.Append("\n");
                    }
                    text = text.Substring(c);
                    c = 0;
                    colPos = 0;
                }
            }
        }

        public void PrintSeparator()
        {
            // Flushes pending fragments first so they are not merged into the rule. Font size 0
            // maps to 1, making lWidth equal MaxChars, so the dashes fill exactly one line.
            ClearText();
            PrintText(0, 0, new string('-', MaxChars), true);
        }
    }
}
