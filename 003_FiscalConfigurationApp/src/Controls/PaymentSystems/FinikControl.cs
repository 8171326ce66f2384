namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of Finik QR payments (type finik). The service passes this config unchanged to the
/// external payments service, so the keys are those of the shared FinikApi: apiKey, accountId
/// and the optional apiUrl.
/// </summary>
public class FinikControl : ApiAccountControl
{
}
