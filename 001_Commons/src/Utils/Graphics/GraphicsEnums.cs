/*
 * Pixel format, image format and font style enums; each second name in the first two is an alias.
 */
namespace Commons.Utils.Graphics
{
    public enum PixelFormat
    {
        RGBA32,
        Format32bppArgb = RGBA32
    }

    public enum ImageFormat
    {
        Png,
        PNG = Png
    }

    /// <summary>
    /// Styles combine as bits: Bold | Italic is 3, and Regular (0) means no style is set.
    /// </summary>
    [Flags]
    public enum FontStyle
    {
        Regular = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4
    }
}
