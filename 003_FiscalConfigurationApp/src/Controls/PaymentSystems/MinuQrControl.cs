namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of Minu QR payments (type minu_QR). The service has no class for this type; the
/// panel keeps the keys its QR siblings use: apiKey, accountId and the optional apiUrl.
/// </summary>
public class MinuQrControl : ApiAccountControl
{
}
