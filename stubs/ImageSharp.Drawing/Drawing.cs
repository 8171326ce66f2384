// Stand-in for SixLabors.ImageSharp.Drawing (the package is not served). Only what
// Commons/Utils/Graphics calls: solid brushes and pens, RichTextOptions, and the DrawText, DrawLine
// and Fill extensions. Everything is drawn aliased (GraphicsWrapper turns antialiasing off): shapes
// become polygons that a non-zero-winding scanline fill paints, sampling at pixel centres.
using System;
using System.Collections.Generic;
using System.Numerics;
using SixLabors.Fonts;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Processing.Processors;

namespace SixLabors.ImageSharp.Drawing.Processing
{
    public abstract class Brush
    {
    }

    public class SolidBrush : Brush
    {
        public SolidBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; }
    }

    public abstract class Pen
    {
        protected Pen(Brush strokeFill, float strokeWidth)
        {
            StrokeFill = strokeFill;
            StrokeWidth = strokeWidth;
        }

        public Brush StrokeFill { get; }

        public float StrokeWidth { get; }
    }

    public class SolidPen : Pen
    {
        public SolidPen(Brush strokeFill, float strokeWidth)
            : base(strokeFill, strokeWidth)
        {
        }
    }

    public class RichTextOptions : TextOptions
    {
        public RichTextOptions(Font font)
            : base(font)
        {
        }
    }

    public static class DrawingExtensions
    {
        public static IImageProcessingContext Fill(this IImageProcessingContext source, Brush brush, RectangleF shape)
        {
            var polygon = new[]
            {
                new Vector2(shape.Left, shape.Top), new Vector2(shape.Right, shape.Top),
                new Vector2(shape.Right, shape.Bottom), new Vector2(shape.Left, shape.Bottom),
            };
            // Every fill in this stub ignores the context's graphics options and paints without
            // antialiasing, even where those options ask for it, unlike ImageSharp.Drawing, which
            // antialiases by default.
            return source.ApplyProcessor(new PolygonFillProcessor(brush, new List<Vector2[]> { polygon }));
        }

        /// <summary>Draws the polyline through the points; each segment becomes a quad of the pen's width.</summary>
        public static IImageProcessingContext DrawLine(this IImageProcessingContext source, Pen pen, params PointF[] points)
        {
            var polygons = new List<Vector2[]>();
            float half = Math.Max(pen.StrokeWidth, 1f) / 2f;
            for (int i = 1; i < points.Length; i++)
            {
                Vector2 a = points[i - 1], b = points[i];
                Vector2 d = b - a;
                if (d == Vector2.Zero)
                {
                    continue;
                }

                Vector2 n = Vector2.Normalize(new Vector2(-d.Y, d.X)) * half;
                // Each segment becomes its own quad with no joint or end cap between segments,
                // unlike ImageSharp.Drawing, which outlines the whole polyline using the pen's
                // joint and cap styles.
                polygons.Add(new[] { a + n, b + n, b - n, a - n });
            }

            return source.ApplyProcessor(new PolygonFillProcessor(pen.StrokeFill, polygons));
        }

        public static IImageProcessingContext DrawText(this IImageProcessingContext source, RichTextOptions textOptions, string text, Brush brush)
        {
            if (string.IsNullOrEmpty(text))
            {
                return source;
            }

            var outlines = new OutlineCollector();
            TextRenderer.RenderTextTo(outlines, text, textOptions);
            return source.ApplyProcessor(new PolygonFillProcessor(brush, outlines.Polygons));
        }
    }

    /// <summary>Collects glyph outlines as closed polygons, flattening the curves.</summary>
    internal sealed class OutlineCollector : IGlyphRenderer
    {
        private readonly List<Vector2> current = new List<Vector2>();

        public List<Vector2[]> Polygons { get; } = new List<Vector2[]>();

        public void BeginText(in FontRectangle bounds)
        {
        }

        public void EndText()
        {
        }

        public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters) => true;

        public void EndGlyph()
        {
        }

        public void BeginFigure() => current.Clear();

        public void EndFigure()
        {
            if (current.Count > 2)
            {
                Polygons.Add(current.ToArray());
            }

            current.Clear();
        }

        public void MoveTo(Vector2 point)
        {
            EndFigure();
            current.Add(point);
        }

        public void LineTo(Vector2 point) => current.Add(point);

        public void QuadraticBezierTo(Vector2 secondControlPoint, Vector2 point)
        {
            Vector2 p0 = Last();
            int steps = Steps(Vector2.Distance(p0, secondControlPoint) + Vector2.Distance(secondControlPoint, point));
            for (int i = 1; i <= steps; i++)
            {
                float t = (float)i / steps, u = 1 - t;
                current.Add((u * u * p0) + (2 * u * t * secondControlPoint) + (t * t * point));
            }
        }

        public void CubicBezierTo(Vector2 secondControlPoint, Vector2 thirdControlPoint, Vector2 point)
        {
            Vector2 p0 = Last();
            int steps = Steps(Vector2.Distance(p0, secondControlPoint) + Vector2.Distance(secondControlPoint, thirdControlPoint)
                + Vector2.Distance(thirdControlPoint, point));
            for (int i = 1; i <= steps; i++)
            {
                float t = (float)i / steps, u = 1 - t;
                current.Add((u * u * u * p0) + (3 * u * u * t * secondControlPoint) + (3 * u * t * t * thirdControlPoint) + (t * t * t * point));
            }
        }

        /// <summary>
        /// Underline, strikeout and other text decorations are never drawn by this stub, unlike
        /// ImageSharp.Drawing, which draws the decorations that the text runs enable.
        /// </summary>
        public TextDecorations EnabledDecorations() => TextDecorations.None;

        public void SetDecoration(TextDecorations textDecorations, Vector2 start, Vector2 end, float thickness)
        {
        }

        private Vector2 Last() => current.Count > 0 ? current[current.Count - 1] : Vector2.Zero;

        // About one segment per two pixels of control-polygon length.
        private static int Steps(float length) => Math.Clamp((int)(length / 2), 2, 64);
    }

    /// <summary>Fills closed polygons with a solid colour (non-zero winding, no antialiasing).</summary>
    internal sealed class PolygonFillProcessor : IImageProcessor
    {
        private readonly Color color;
        private readonly List<Vector2[]> polygons;

        public PolygonFillProcessor(Brush brush, List<Vector2[]> polygons)
        {
            if (!(brush is SolidBrush solid))
            {
                // Only SolidBrush works in this stub; ImageSharp.Drawing also fills with pattern,
                // image and gradient brushes.
                throw new NotSupportedException("Only SolidBrush is supported by this stand-in.");
            }

            this.color = solid.Color;
            this.polygons = polygons;
        }

        public IImageProcessor<TPixel> CreatePixelSpecificProcessor<TPixel>(Configuration configuration, Image<TPixel> source, Rectangle sourceRectangle)
            where TPixel : unmanaged, IPixel<TPixel>
            => new Pixels<TPixel>(this, source, Rectangle.Intersect(sourceRectangle, source.Bounds()));

        private sealed class Pixels<TPixel> : IImageProcessor<TPixel>
            where TPixel : unmanaged, IPixel<TPixel>
        {
            private readonly PolygonFillProcessor owner;
            private readonly Image<TPixel> image;
            private readonly Rectangle clip;

            public Pixels(PolygonFillProcessor owner, Image<TPixel> image, Rectangle clip)
            {
                this.owner = owner;
                this.image = image;
                this.clip = clip;
            }

            public void Execute()
            {
                float minY = float.MaxValue, maxY = float.MinValue;
                foreach (Vector2[] polygon in owner.polygons)
                {
                    foreach (Vector2 p in polygon)
                    {
                        minY = Math.Min(minY, p.Y);
                        maxY = Math.Max(maxY, p.Y);
                    }
                }

                if (minY > maxY)
                {
                    return;
                }

                TPixel pixel = owner.color.ToPixel<TPixel>();
                int top = Math.Max(clip.Top, (int)Math.Floor(minY));
                int bottom = Math.Min(clip.Bottom, (int)Math.Ceiling(maxY) + 1);
                var crossings = new List<(float X, int Winding)>();
                for (int y = top; y < bottom; y++)
                {
                    float sy = y + 0.5f;
                    crossings.Clear();
                    foreach (Vector2[] polygon in owner.polygons)
                    {
                        for (int i = 0; i < polygon.Length; i++)
                        {
                            Vector2 a = polygon[i], b = polygon[(i + 1) % polygon.Length];
                            if ((a.Y <= sy && sy < b.Y) || (b.Y <= sy && sy < a.Y))
                            {
                                float x = a.X + ((sy - a.Y) / (b.Y - a.Y) * (b.X - a.X));
                                crossings.Add((x, a.Y < b.Y ? 1 : -1));
                            }
                        }
                    }

                    crossings.Sort((l, r) => l.X.CompareTo(r.X));
                    int winding = 0;
                    for (int i = 0; i < crossings.Count - 1; i++)
                    {
                        winding += crossings[i].Winding;
                        if (winding == 0)
                        {
                            continue;
                        }

                        // Pixels whose centre lies in [x0, x1).
                        int x0 = Math.Max(clip.Left, (int)Math.Ceiling(crossings[i].X - 0.5f));
                        int x1 = Math.Min(clip.Right, (int)Math.Ceiling(crossings[i + 1].X - 0.5f));
                        for (int x = x0; x < x1; x++)
                        {
                            foreach (ImageFrame<TPixel> frame in image.Frames)
                            {
                                // The colour replaces the pixel outright with no alpha blending,
                                // unlike ImageSharp.Drawing, which composites the brush colour
                                // over the image according to the graphics options.
                                frame[x, y] = pixel;
                            }
                        }
                    }
                }
            }

            public void Dispose()
            {
            }
        }
    }
}
