/*
 * Read-only snapshot of one Rgba32 pixel, exposing its alpha, red, green and blue bytes.
 */
using SixLabors.ImageSharp.PixelFormats;

namespace Commons.Utils.Graphics
{
    public class Pixel
    {
        private readonly Rgba32 p;

        public Pixel(Rgba32 p)
        {
            this.p = p;
        }

        public byte A => p.A;
        public byte R => p.R;
        public byte G => p.G;
        public byte B => p.B;
    }
}
