// Stand-in for ESCPOS_NET (not served): the EPSON command emitter as
// 005_FiscalCore/src/Core/Printer/Hardware/EscPos/EscPosPrinter.cs uses it. Every method returns
// the bytes of the ESC/POS command (written from the ESC/POS command set); sending them and
// reading the status reply is the caller's job.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace ESCPOS_NET.Emitters
{
    public class EPSON
    {
        private const byte ESC = 0x1B;
        private const byte GS = 0x1D;
        private const byte DLE = 0x10;
        private const byte EOT = 0x04;
        private const byte LF = 0x0A;

        /// <summary>Tallest raster band one GS v 0 command takes.</summary>
        private const int MaxRasterRows = 2303;

        /// <summary>Encoding of printed text, QR and barcode data.</summary>
        public Encoding Encoding { get; set; } = Encoding.ASCII;

        /// <summary>ESC @: clears the buffer and resets the modes.</summary>
        public byte[] Initialize() => new byte[] { ESC, (byte)'@' };

        /// <summary>
        /// DLE EOT 2: real-time request of the offline status. The printer answers one byte:
        /// bit 2 cover open, bit 3 paper fed by the button, bit 5 stopped at paper end, bit 6 error.
        /// </summary>
        public byte[] RequestOfflineStatus() => new byte[] { DLE, EOT, 2 };

        /// <summary>ESC a 0.</summary>
        public byte[] LeftAlign() => new byte[] { ESC, (byte)'a', 0 };

        /// <summary>ESC a 1.</summary>
        public byte[] CenterAlign() => new byte[] { ESC, (byte)'a', 1 };

        /// <summary>ESC a 2.</summary>
        public byte[] RightAlign() => new byte[] { ESC, (byte)'a', 2 };

        /// <summary>ESC ! n: selects the print modes; bits not in the style are cleared.</summary>
        public byte[] SetStyles(PrintStyle style) => new byte[] { ESC, (byte)'!', (byte)style };

        /// <summary>The text in the emitter's encoding followed by LF.</summary>
        public byte[] PrintLine(string line)
        {
            var text = Encoding.GetBytes(line ?? string.Empty);
            var result = new byte[text.Length + 1];
            text.CopyTo(result, 0);
            result[text.Length] = LF;
            return result;
        }

        /// <summary>ESC d n: prints the buffer and feeds n lines.</summary>
        public byte[] FeedLines(int lineCount) => new byte[] { ESC, (byte)'d', ClampByte(lineCount) };

        /// <summary>GS V 65 n: feeds n motion units, then cuts fully.</summary>
        public byte[] FullCutAfterFeed(int lineCount) => new byte[] { GS, (byte)'V', 65, ClampByte(lineCount) };

        /// <summary>GS V 66 n: feeds n motion units, then cuts leaving one point uncut.</summary>
        public byte[] PartialCutAfterFeed(int lineCount) => new byte[] { GS, (byte)'V', 66, ClampByte(lineCount) };

        /// <summary>ESC p 0 t1 t2: a pulse on drawer kick-out connector pin 2, 120 ms on and 240 ms off.</summary>
        public byte[] CashDrawerOpenPin2() => new byte[] { ESC, (byte)'p', 0, 60, 120 };

        /// <summary>
        /// QR symbol through GS ( k (cn 49): select model (fn 165), module size (167), error
        /// correction (169), store the data (180), then print it (181).
        /// </summary>
        public byte[] PrintQRCode(string data, TwoDimensionCodeType type, Size2DCode size, CorrectionLevel2DCode correction)
        {
            var payload = Encoding.GetBytes(data ?? string.Empty);
            var storeLength = payload.Length + 3;
            var result = new List<byte>
            {
                GS, (byte)'(', (byte)'k', 4, 0, 49, 65, (byte)type, 0,
                GS, (byte)'(', (byte)'k', 3, 0, 49, 67, (byte)size,
                GS, (byte)'(', (byte)'k', 3, 0, 49, 69, (byte)correction,
                GS, (byte)'(', (byte)'k', (byte)(storeLength & 0xFF), (byte)(storeLength >> 8), 49, 80, 48,
            };
            result.AddRange(payload);
            result.AddRange(new byte[] { GS, (byte)'(', (byte)'k', 3, 0, 49, 81, 48 });
            return result.ToArray();
        }

        /// <summary>
        /// GS H 2 (readable text below), GS h 80 (80 dots high), GS w 2 (2-dot modules), then
        /// GS k m n with the code set prefix; '{' in CODE128 data is sent as "{{".
        /// </summary>
        public byte[] PrintBarcode(BarcodeType type, string data, BarcodeCode code)
        {
            var text = data ?? string.Empty;
            if (type == BarcodeType.CODE128)
                text = "{" + (char)code + text.Replace("{", "{{");

            var payload = Encoding.GetBytes(text);
            if (payload.Length > 255)
                throw new ArgumentException("Barcode data is longer than 255 bytes", nameof(data));

            var result = new List<byte>
            {
                GS, (byte)'H', 2,
                GS, (byte)'h', 80,
                GS, (byte)'w', 2,
                GS, (byte)'k', (byte)type, (byte)payload.Length,
            };
            result.AddRange(payload);
            return result.ToArray();
        }

        /// <summary>
        /// Prints an image file (PNG, BMP, ...) as 1-bit raster: a pixel prints when it is opaque
        /// and darker than mid-grey. With isLegacy the raster goes out as GS v 0 bands, otherwise
        /// it is stored with GS 8 L (function 112) and printed with GS ( L (function 50). A
        /// non-HiDPI image is printed with each pixel as 2 x 2 dots.
        /// </summary>
        public byte[] PrintImage(Stream image, bool isHiDPI, bool isLegacy)
        {
            using var img = Image.Load<Rgba32>(image);
            var width = img.Width;
            var height = img.Height;
            var rowBytes = (width + 7) / 8;
            var bits = new byte[rowBytes * height];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var p = img[x, y];
                    var luminance = (p.R * 299 + p.G * 587 + p.B * 114) / 1000;
                    if (p.A >= 128 && luminance < 128)
                        bits[y * rowBytes + x / 8] |= (byte)(0x80 >> (x % 8));
                }
            }

            var result = new List<byte>();
            if (isLegacy)
            {
                // GS v 0 m xL xH yL yH d1...dk; m 0 is normal density, 3 doubles both ways.
                var m = (byte)(isHiDPI ? 0 : 3);
                for (var top = 0; top < height; top += MaxRasterRows)
                {
                    var rows = Math.Min(MaxRasterRows, height - top);
                    result.AddRange(new byte[]
                    {
                        GS, (byte)'v', (byte)'0', m,
                        (byte)(rowBytes & 0xFF), (byte)(rowBytes >> 8),
                        (byte)(rows & 0xFF), (byte)(rows >> 8),
                    });
                    result.AddRange(new ArraySegment<byte>(bits, top * rowBytes, rows * rowBytes));
                }
            }
            else
            {
                // GS 8 L p1 p2 p3 p4 m fn a bx by c xL xH yL yH d1...dk, with p = 10 + k.
                var scale = (byte)(isHiDPI ? 1 : 2);
                var p = 10L + bits.Length;
                result.AddRange(new byte[]
                {
                    GS, (byte)'8', (byte)'L',
                    (byte)(p & 0xFF), (byte)((p >> 8) & 0xFF), (byte)((p >> 16) & 0xFF), (byte)((p >> 24) & 0xFF),
                    48, 112, 48, scale, scale, 49,
                    (byte)(width & 0xFF), (byte)(width >> 8),
                    (byte)(height & 0xFF), (byte)(height >> 8),
                });
                result.AddRange(bits);
                result.AddRange(new byte[] { GS, (byte)'(', (byte)'L', 2, 0, 48, 50 });
            }
            return result.ToArray();
        }

        private static byte ClampByte(int value) => (byte)Math.Max(0, Math.Min(255, value));
    }
}
