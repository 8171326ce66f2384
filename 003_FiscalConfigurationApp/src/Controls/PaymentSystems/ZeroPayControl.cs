namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of ZeroPay QR payments (type zeroPay), as ZeroPayService reads them: the account
/// credentials, the partner, terminal and catalog ids, and the optional serviceUrl.
/// </summary>
public class ZeroPayControl : ServiceFieldsControl
{
    public ZeroPayControl() : base(
        ("username", "Логин", 38, false),
        ("password", "Пароль", 45, true),
        ("partnerId", "ID партнёра", 80, false),
        ("partnerTermId", "ID терминала партнёра", 150, false),
        ("catalogPartnerId", "ID партнёра в каталоге", 157, false))
    {
    }
}
