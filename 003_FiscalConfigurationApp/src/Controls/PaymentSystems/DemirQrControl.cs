namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of Demir Bank QR payments (type demir_QR). The service passes this config unchanged
/// to the external payments service and reads no key itself; the panel keeps the keys its QR
/// siblings use: apiKey, accountId and the optional apiUrl.
/// </summary>
public class DemirQrControl : ApiAccountControl
{
}
