/*
 * Resolves font names against a font collection built once per process and turns a face, size and
 * style into an ImageSharp Font. The static constructor first asks the system for its fonts, and
 * if that throws, it loads font files from the Windows font folders instead. Either way it picks a
 * default family for names that are not found. Instances keep the requested face and style and
 * report a Size 1.5 times the font's size, which GraphicsWrapper uses as the line height.
 */
using SixLabors.Fonts;
using System.Drawing;

namespace Commons.Utils.Graphics
{
    public class FontWrapper : IDisposable
    {
        private static readonly string[] fontFamilies;
        private static readonly IReadOnlyFontCollection fontCollection;
        private static readonly FontFamily defaultFont;
        private readonly Font font;

        static FontWrapper()
        {
            try
            {
                fontFamilies = SixLabors.Fonts.SystemFonts.Families.Select(t => t.Name).ToArray();
                fontCollection = SixLabors.Fonts.SystemFonts.Collection;

                Console.WriteLine("Found fonts: " + string.Join(", ", fontCollection.Families.Select(t => t.Name)));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                //maybe it was a first run and it did not find any fonts so use alternative option
                FontCollection fc = new FontCollection();

                // Each listed folder that exists is scanned, plus its direct subfolders, and files
                // ending in .ttf, .ttc or .otf in any letter case are collected.
                string[] extensions = new[]
                {
                    Environment.ExpandEnvironmentVariables("%SYSTEMROOT%\\Fonts"),
                    Environment.ExpandEnvironmentVariables("%APPDATA%\\Microsoft\\Windows\\Fonts"),
                    Environment.ExpandEnvironmentVariables("%LOCALAPPDATA%\\Microsoft\\Windows\\Fonts"),
                }.Where(d => Directory.Exists(d)).ToArray();

                List<string> roots = extensions.SelectMany(x => Directory.EnumerateDirectories(x, "*", SearchOption.TopDirectoryOnly)).ToList();
                //add the extension roots
                roots.AddRange(extensions);

                List<string> fontFiles = new List<string>();

                foreach (string root in roots)
                {
                    // A folder that cannot be enumerated is skipped instead of stopping the scan.
                    try
                    {
                        fontFiles.AddRange(Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories)
                                                        .Where(x => Path.GetExtension(x).Equals(".ttf",
                                                                        StringComparison.OrdinalIgnoreCase)
                                                                        || Path.GetExtension(x).Equals(".ttc",
                                                                        StringComparison.OrdinalIgnoreCase)
                                                                        || Path.GetExtension(x).Equals(".otf",
                                                                        StringComparison.OrdinalIgnoreCase)));
                    }
                    catch
                    {
                    }
                }

                foreach (string fontFile in fontFiles)
                {
                    // A file that fails to load is skipped, so the collection holds only the fonts
                    // that parsed.
                    try
                    {
                        fc.Add(fontFile);
                    }
                    catch
                    {
                    }
                }

                fontCollection = fc;

                fontFamilies = fc.Families.Select(t => t.Name).ToArray();
            }

            // The constructor uses this default whenever the requested face is missing.
            if (!fontCollection.TryGet("Consolas", out defaultFont)) //windows default
            {
                if (!fontCollection.TryGet("Noto Mono", out defaultFont)) //linux
                {
                    defaultFont = fontCollection.Families.FirstOrDefault();
                }
            }
        }

        public FontWrapper(string face, float size, FontStyle style)
        {
            this.Face = face;
            this.Style = style;

            // Only Bold and Italic map across, and any other style flags have no effect on the
            // ImageSharp font.
            SixLabors.Fonts.FontStyle styles = 0;
            if (style.HasFlag(FontStyle.Bold)) //boldness conversion
            {
                styles |= SixLabors.Fonts.FontStyle.Bold;
            }
            if (style.HasFlag(FontStyle.Italic))
            {
                styles |= SixLabors.Fonts.FontStyle.Italic;
            }

            // An unknown face falls back silently to the default family, while Face still returns
            // the name that was asked for.
            if (!fontCollection.TryGet(face, out FontFamily family))
            {
                family = defaultFont;
            }

            this.font = new Font(family, size, styles);

            // Example: a 10-point font gives Size 15, which MeasureString divides into a height to
            // count lines.
            this.Size = font.Size * 1.5f;
        }

        public static string[] FontFamilies => fontFamilies;

        public Font Font => font;

        public string Face { get; }

        public float Size { get; }

        public FontStyle Style { get; }

        public void Dispose()
        {
        }
    }
}
