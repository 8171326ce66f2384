/*
 * Builds an ImageSharp solid pen from a brush and a stroke width for queued DrawLine calls, and
 * Dispose does nothing.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;

namespace Commons.Utils.Graphics
{
    public class PenWrapper : IDisposable
    {
        private readonly SolidPen pen;

        public PenWrapper(BrushWrapper brush, float width)
        {
            this.pen = new SolidPen(brush.Brush, width);
        }

        public SolidPen Pen => pen;

        public void Dispose()
        {
        }
    }
}
