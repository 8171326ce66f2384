/*
 * Draws onto a BitmapWrapper's image. Text, lines and TranslateTransform are queued and run only
 * when Flush or Dispose applies them in one Mutate. Image draws and FillRectangle change the image
 * at once, so queued work lands on top of them. Queued text reads the translation offset as it
 * runs, after earlier queued translations, and measurement uses the bitmap's horizontal DPI.
 */
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System.Drawing;
using Point = SixLabors.ImageSharp.Point;
using PointF = SixLabors.ImageSharp.PointF;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace Commons.Utils.Graphics
{
    public class GraphicsWrapper : IDisposable
    {
        private readonly BitmapWrapper bitmap;
        /// <summary>
        /// Pending drawing actions, run in insertion order by Flush and then cleared.
        /// </summary>
        private readonly IList<Action<IImageProcessingContext>> ops = new List<Action<IImageProcessingContext>>();
        /// <summary>
        /// Running total of queued translations. It changes only while Flush runs the queued
        /// TranslateTransform actions and is never reset.
        /// </summary>
        private Point offset = Point.Empty;
        private Rectangle clipRect;

        public GraphicsWrapper(BitmapWrapper bitmap)
        {
            this.bitmap = bitmap;
        }

        public Size MeasureString(string input, FontWrapper font, Size size, StringFormat stringFormat = null)
        {
            var options = new TextOptions(font.Font)
            {
                Dpi = bitmap.HorizontalResolution,
                WrappingLength = size.Width
            };

            // Empty or null input measures as zero width and one line of height font.Size, so a
            // 12-point font gives (0, 18).
            if (string.IsNullOrEmpty(input))
            {
                return new Size(0, (int)font.Size);
            }

            var rect = TextMeasurer.MeasureAdvance(input, options);

            return new Size((int)rect.Width, (int)rect.Height);
        }

        /// <summary>
        /// Measures 10-character chunks, adding each fitted chunk's width, until one overflows
        /// size.Width, then steps back a character at a time to the longest prefix that fits.
        /// Without overflow linesFit is 1, and with one it is size.Height divided by font.Size.
        /// </summary>
        public void MeasureString(string input, FontWrapper font, Size size, StringFormat stringFormat, out int lengthFit, out int linesFit)
        {
            if (string.IsNullOrEmpty(input))
            {
                lengthFit = 0;
                linesFit = 1;
                return;
            }

            var options = new TextOptions(font.Font)
            {
                Dpi = bitmap.HorizontalResolution
            };

            int previousLength = 0;
            int lineWidth = 0;
            int currentLength = 0;
            while (true)
            {
                //go 10 at a time until it no longer fits then back up until it fits.
                currentLength = Math.Min(currentLength + 10, input.Length);
                string text = input.Substring(previousLength, currentLength - previousLength);
                if (text.Length == 0)
                {
                    break;
                }

                var rect = TextMeasurer.MeasureAdvance(text, options);
                if ((rect.Right + lineWidth) > size.Width)
                {
                    //back up until it fits.
                    for (int i = currentLength; i >= previousLength; i--)
                    {
                        text = input.Substring(previousLength, i - previousLength);
                        rect = TextMeasurer.MeasureAdvance(text, options);

                        // Example: with 25 characters, if characters 10 to 19 overflow and the
                        // prefix ending at 14 fits, lengthFit is 14, and height 30 with Size 15
                        // gives linesFit 2.
                        if ((rect.Right + lineWidth) <= size.Width)
                        {
                            lengthFit = i;
                            linesFit = (int)(size.Height / font.Size);
                            return;
                        }
                    }

                    lengthFit = currentLength;
                    linesFit = (int)(size.Height / font.Size);
                }
                previousLength = currentLength;
                lineWidth += (int)rect.Right;
            }

            lengthFit = input.Length;
            linesFit = 1;
        }

        public void DrawImageUnscaled(BitmapWrapper image, int x, int y)
        {
            Point position = new Point(x, y);
            // Reads the offset now, so only translations already applied by an earlier Flush move
            // the image.
            position.Offset(offset);

            bitmap.InternalImage.Mutate(o =>
            {
                o.DrawImage(image.InternalImage, position, 1f);
            });
        }

        public void DrawImage(BitmapWrapper image, int x, int y, int width, int height)
        {
            if (width == image.Width && height == image.Height)
            {
                DrawImageUnscaled(image, x, y);
                return;
            }

            Point position = new Point(x, y);
            position.Offset(offset);

            // The resize runs on a clone so the source image keeps its size, and the clone is
            // disposed after drawing.
            using (BitmapWrapper clone = image.Clone())
            {
                clone.InternalImage.Mutate(o =>
                {
                    o.Resize(width, height);
                });
                bitmap.InternalImage.Mutate(o =>
                {
                    o.DrawImage(clone.InternalImage, position, 1f);
                });
            }
        }

        public void FillRectangle(BrushWrapper brush, Rectangle rect)
        {
            bitmap.InternalImage.Mutate(o =>
            {
                o.Fill(brush.Brush, new SixLabors.ImageSharp.Rectangle(rect.X, rect.Y, rect.Width, rect.Height));
            });
        }

        public void DrawString(string text, FontWrapper font, BrushWrapper black, float x, int y, StringFormat stringFormat)
        {
            ops.Add(o =>
            {
                // The origin adds the offset when the action runs, and text wraps only when a line
                // exceeds the bitmap width plus 50 pixels.
                RichTextOptions options = new RichTextOptions(font.Font)
                {
                    Origin = new PointF(x + offset.X, y + offset.Y),
                    Dpi = bitmap.HorizontalResolution,
                    WrappingLength = bitmap.Width + 50
                };
                o.DrawText(options, text, black.Brush);
            });
        }

        public void DrawString(string text, FontWrapper font, BrushWrapper black, Rectangle rect, StringFormat stringFormat, TextAlignment alignment)
        {
            ops.Add(o =>
            {
                // The origin adds the offset when the action runs, and lines wrap at the rectangle
                // width and are aligned within it.
                RichTextOptions options = new RichTextOptions(font.Font)
                {
                    Origin = new PointF(rect.X + offset.X, rect.Y + offset.Y),
                    Dpi = bitmap.HorizontalResolution,
                    WrappingLength = rect.Width,
                    TextAlignment = alignment
                };
                o.DrawText(options, text, black.Brush);
            });
        }

        public void DrawLine(PenWrapper pen, int x1, int y1, int x2, int y2)
        {
            ops.Add(o =>
            {
                o.DrawLine(pen.Pen,
                    new SixLabors.ImageSharp.PointF(x1, y1),
                    new SixLabors.ImageSharp.PointF(x2, y2));
            });
        }

        public void TranslateTransform(int x, int y)
        {
            ops.Add(o =>
            {
                // Changes the offset only when Flush reaches this action, so it affects queued
                // text after it and later direct image draws.
                offset.Offset(x, y);
            });
        }

        public void SetClip(Rectangle rectangle)
        {
            clipRect = rectangle;
        }

        public void Flush()
        {
            bitmap.InternalImage.Mutate(o =>
            {
                // Applies to every queued action in this pass, so text and lines are drawn without
                // antialiasing.
                o.SetGraphicsOptions(new GraphicsOptions()
                {
                    Antialias = false,
                });
                foreach (var op in ops)
                    op.Invoke(o);
                ops.Clear();
            });
        }



        public void Dispose()
        {
            // Flushing here makes a using block draw its queued work on exit, and the bitmap
            // belongs to the caller and is not disposed.
            Flush();
        }
    }
}
