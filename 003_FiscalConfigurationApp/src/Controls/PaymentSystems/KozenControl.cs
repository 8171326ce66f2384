namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of the Kozen terminal (type kozen), as KozenPaymentService reads them: the
/// terminal service address and whether the terminal prints its own receipts.
/// </summary>
public class KozenControl : TerminalServiceControl
{
}
