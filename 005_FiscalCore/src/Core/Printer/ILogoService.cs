/*
 * Supplies the logo bitmap for a printer and says whether a default logo can be printed.
 */
using Commons.Utils.Graphics;

namespace FiscalCore.Core.Printer {
  public interface ILogoService {
    BitmapWrapper GetLogo(BasePrinter printer);
    bool CanPrintDefaultLogo { get; }
  }
}
