#if NET
using System.Reflection;
using Commons.Utils.Graphics;
using ZXing;
using ZXing.QrCode;
using ZXing.QrCode.Internal;
using ZXing.Rendering;
using Rectangle = System.Drawing.Rectangle;

namespace Commons.Utils
{
    /// <summary>
    /// QR codes, barcodes and base64 images. BitmapWrapper exists only in the .NET build.
    /// </summary>
    public static partial class Helper
    {
        private const string PNG_MEDIA_TYPE = "data:image/png;base64,";

        /// <summary>
        /// A black-on-white QR code of size × size pixels, or null for empty text. correction is
        /// "L", "M", "Q" or "H" (default M, or H when a logo is given); padding is the quiet zone
        /// in modules. A logo is drawn on a white square in the middle, a quarter of the width.
        /// </summary>
        public static BitmapWrapper CreateQrCode(this string text, int size = 200, string correction = null, int padding = 0, BitmapWrapper logo = null)
        {
            if (string.IsNullOrEmpty(text))
                return null;

            var writer = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new QrCodeEncodingOptions
                {
                    Width = size,
                    Height = size,
                    Margin = padding,
                    CharacterSet = "UTF-8",
                    ErrorCorrection = GetErrorCorrection(correction, logo != null)
                }
            };
            BitmapWrapper bitmap = ToBitmap(writer.Write(text));

            if (logo != null)
            {
                int logoSize = bitmap.Width / 4;
                int border = Math.Max(2, logoSize / 10);
                int x = (bitmap.Width - logoSize) / 2;
                int y = (bitmap.Height - logoSize) / 2;
                using (GraphicsWrapper graphics = bitmap.GetGraphics())
                {
                    graphics.FillRectangle(BrushWrapper.White, new Rectangle(x - border, y - border, logoSize + border * 2, logoSize + border * 2));
                    graphics.DrawImage(logo, x, y, logoSize, logoSize);
                }
            }
            return bitmap;
        }

        private static ErrorCorrectionLevel GetErrorCorrection(string correction, bool hasLogo)
        {
            switch (correction?.Trim().ToUpperInvariant())
            {
                case "L": return ErrorCorrectionLevel.L;
                case "M": return ErrorCorrectionLevel.M;
                case "Q": return ErrorCorrectionLevel.Q;
                case "H": return ErrorCorrectionLevel.H;
                default: return hasLogo ? ErrorCorrectionLevel.H : ErrorCorrectionLevel.M;
            }
        }

        /// <summary>
        /// A CODE 128 barcode size pixels wide and a third of that high, or null for empty text.
        /// </summary>
        public static BitmapWrapper CreateBarCode(this string text, int size = 200)
        {
            if (string.IsNullOrEmpty(text))
                return null;

            var writer = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.CODE_128,
                Options = new ZXing.Common.EncodingOptions
                {
                    Width = size,
                    Height = Math.Max(1, size / 3),
                    Margin = 0,
                    PureBarcode = true
                }
            };
            return ToBitmap(writer.Write(text));
        }

        /// <summary>
        /// ZXing renders only black and white, so each BGRA pixel maps to one of the two colours.
        /// </summary>
        private static BitmapWrapper ToBitmap(PixelData pixelData)
        {
            var pixels = new ColorWrapper[pixelData.Width * pixelData.Height];
            for (int i = 0; i < pixels.Length; i++)
            {
                byte b = pixelData.Pixels[i * 4];
                byte g = pixelData.Pixels[i * 4 + 1];
                byte r = pixelData.Pixels[i * 4 + 2];
                pixels[i] = r + g + b < 384 ? ColorWrapper.Black : ColorWrapper.White;
            }
            var bitmap = new BitmapWrapper(pixelData.Width, pixelData.Height);
            bitmap.SetPixels(pixels, new Rectangle(0, 0, pixelData.Width, pixelData.Height));
            return bitmap;
        }

        /// <summary>
        /// PNG as base64, with a "data:image/png;base64," prefix when withMediaType is set.
        /// </summary>
        public static string bitmapToBase64(this BitmapWrapper bitmap, bool withMediaType = false)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                string base64 = Convert.ToBase64String(stream.ToArray());
                return withMediaType ? PNG_MEDIA_TYPE + base64 : base64;
            }
        }

        /// <summary>
        /// Reads plain base64 or a data URI ("data:image/...;base64,...") of any format ImageSharp
        /// knows.
        /// </summary>
        public static BitmapWrapper base64ToBitmap(this string base64)
        {
            string data = base64;
            if (data.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                data = data.Substring(data.IndexOf(',') + 1);
            }
            return bytesToBitmap(Convert.FromBase64String(data));
        }

        public static BitmapWrapper bytesToBitmap(this byte[] data)
        {
            using (var stream = new MemoryStream(data))
            {
                return new BitmapWrapper(stream);
            }
        }

        /// <summary>
        /// Prefixes plain base64 with the PNG media type; a data URI is returned unchanged.
        /// </summary>
        public static string base64BitmapAddMediaType(string base64)
        {
            if (base64 == null || base64.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                return base64;
            return PNG_MEDIA_TYPE + base64;
        }

        /// <summary>
        /// Loads an embedded image. The name may be given without the assembly's root namespace:
        /// "Resources.Images.mbank.png" finds "FiscalCore.Resources.Images.mbank.png".
        /// </summary>
        public static BitmapWrapper getResourceImage(Assembly assembly, string name)
        {
            string resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n == name || n.EndsWith("." + name, StringComparison.Ordinal));
            if (resourceName == null)
            {
                throw new FileNotFoundException("Ресурс " + name + " не найден в " + assembly.GetName().Name);
            }
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                return new BitmapWrapper(stream);
            }
        }
    }
}
#endif
