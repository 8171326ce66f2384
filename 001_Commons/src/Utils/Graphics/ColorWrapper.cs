/*
 * Holds an ImageSharp Color. The constructor is private, so the static Black and White are the
 * only instances, and BitmapWrapper.SetPixels reads their Color.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;

namespace Commons.Utils.Graphics
{
    public class ColorWrapper
    {
        public static ColorWrapper Black = new ColorWrapper(Color.Black);
        public static ColorWrapper White = new ColorWrapper(Color.White);

        private ColorWrapper(Color color)
        {
            this.Color = color;
        }

        public Color Color { get; }
    }
}
