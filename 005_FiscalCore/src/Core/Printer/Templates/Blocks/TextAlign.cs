namespace FiscalCore.Core.Printer.Templates.Blocks
{
    /// <summary>
    /// Horizontal alignment of a print block, as the block's Align values: 0 left, 1 centre, 2 right.
    /// </summary>
    public static class TextAlign
    {
        public const int LEFT = 0;
        public const int CENTER = 1;
        public const int RIGHT = 2;
    }
}
