/*
 * Holds an ImageSharp brush for fills, text and pens. Dispose does nothing, so disposing the
 * shared static Black and White instances leaves them usable.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;

namespace Commons.Utils.Graphics
{
    public class BrushWrapper : IDisposable
    {
        public static BrushWrapper Black = new BrushWrapper(new SolidBrush(Color.Black));
        public static BrushWrapper White = new BrushWrapper(new SolidBrush(Color.White));

        public BrushWrapper(Brush brush)
        {
            this.Brush = brush;
        }

        public Brush Brush { get; }

        public void Dispose()
        {
        }
    }
}
