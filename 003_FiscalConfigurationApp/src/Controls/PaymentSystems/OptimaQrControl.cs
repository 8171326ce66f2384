namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of Optima QR payments (type optima_QR). The service passes this config unchanged to
/// the external payments service, so the keys are those of the shared OptimaApi: apiKey,
/// accountId and the optional apiUrl.
/// </summary>
public class OptimaQrControl : ApiAccountControl
{
}
