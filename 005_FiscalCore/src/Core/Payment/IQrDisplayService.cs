/*
 * Shows a titled QR code or a fiscal QR, and hides it again.
 */
namespace FiscalCore.Core.Payment {
  public interface IQrDisplayService {
    void ShowQr(string title, string qr, string bitmapQr);
    void HideQr();
    void ShowFiscalQr(string qr);
  }
}
