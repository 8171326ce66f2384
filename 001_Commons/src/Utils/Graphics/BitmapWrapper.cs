/*
 * Wraps an ImageSharp Rgba32 image together with a horizontal and vertical DPI that default to 96
 * and are kept apart from the pixel data. GraphicsWrapper mutates the image through InternalImage
 * and reads the DPI for text layout. Images come from a size, a stream or another wrapper, and
 * copies carry both pixels and DPI. The wrapper owns the image and disposes it.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System.Drawing;
using Rectangle = System.Drawing.Rectangle;

namespace Commons.Utils.Graphics
{
    public class BitmapWrapper : IDisposable
    {
        private static readonly PngEncoder pngEncoder = new PngEncoder();
        private static readonly JpegEncoder jpgEncoder = new JpegEncoder()
        {
            Quality = 100
        };
        private readonly Image<Rgba32> bitmap;
        private int dpiX = 96;
        private int dpiY = 96;
        private PixelFormat pixelFormat;

        public BitmapWrapper(int width, int height, PixelFormat pixelFormat = PixelFormat.RGBA32)
        {
            switch (pixelFormat)
            {
                case PixelFormat.RGBA32:
                    bitmap = new Image<Rgba32>(width, height);
                    break;
            }

            UpdateData();
        }

        public BitmapWrapper(Stream stream)
        {
            // Decodes with the format ImageSharp detects and converts to Rgba32, and the DPI stays
            // at the 96 default instead of coming from the file.
            bitmap = Image.Load<Rgba32>(stream);

            UpdateData();
        }

        public BitmapWrapper(BitmapWrapper source)
        {
            // CloneAs gives an independent pixel copy, so drawing on the clone leaves the source
            // unchanged.
            bitmap = source.bitmap.CloneAs<Rgba32>();
            this.dpiX = source.HorizontalResolution;
            this.dpiY = source.VerticalResolution;

            UpdateData();
        }

        private void UpdateData()
        {
            pixelFormat = PixelFormat.RGBA32;
        }

        public PixelFormat PixelFormat => pixelFormat;

        public Image<Rgba32> InternalImage => bitmap;

        public int Width => bitmap.Width;
        public int Height => bitmap.Height;

        public int HorizontalResolution => dpiX;

        public int VerticalResolution => dpiY;

        public void SetResolution(int dpiX, int dpiY)
        {
            this.dpiX = dpiX;
            this.dpiY = dpiY;
        }

        public GraphicsWrapper GetGraphics()
        {
            return new GraphicsWrapper(this);
        }

        public Pixel GetPixel(int x, int y)
        {
            // Rgba32 is a struct, so the Pixel holds a snapshot that later drawing does not
            // change.
            return new Pixel(bitmap[x, y]);
        }
        /// <summary>
        /// Pixels are read row-major with rectangle.Width per row, and each row is written starting
        /// at column rectangle.X.
        /// </summary>
        public void SetPixels(ColorWrapper[] pixels, Rectangle rectangle)
        {
            // Example: rectangle X=2, Y=5, Width=3, Height=2 writes pixels[0..2] to row 5, columns
            // 2 to 4, and pixels[3..5] to row 6, columns 2 to 4.
            bitmap.ProcessPixelRows(accessor =>
            {
                for (int y = rectangle.Top + rectangle.Height, yy = rectangle.Top; yy < y; yy++)
                {
                    Span<Rgba32> pixelSpan = accessor.GetRowSpan(yy);
                    for (int x = 0; x < rectangle.Width; x++)
                    {
                        // The index uses the row relative to Top, so the array holds Width times
                        // Height pixels.
                        pixelSpan[rectangle.X + x] = (Rgba32)pixels[x + ((yy - rectangle.Top) * rectangle.Width)].Color;
                    }
                }
            });
        }

        public void Save(string path)
        {
            // Only an exact lowercase .jpg extension gets the quality-100 JPEG encoder, and other
            // paths, including .jpeg or .JPG, use the encoder ImageSharp picks from the extension.
            if (Path.GetExtension(path) == ".jpg")
                bitmap.Save(path, jpgEncoder);
            else
                bitmap.Save(path);
        }

        public void Save(MemoryStream stream, ImageFormat png)
        {
            // Always writes PNG using the shared static encoder.
            bitmap.Save(stream, pngEncoder);
        }

        public BitmapWrapper Clone()
        {
            return new BitmapWrapper(this);
        }

        public void Dispose()
        {
            bitmap.Dispose();
        }
    }
}
