namespace FiscalCore.Core.Printer
{
    /// <summary>
    /// Marks renderers that send text commands to the printer instead of drawn images; the
    /// printer helper reads it as "the printer is in text mode".
    /// </summary>
    public interface ITextRenderer : IPrinterRenderer
    {
    }
}
