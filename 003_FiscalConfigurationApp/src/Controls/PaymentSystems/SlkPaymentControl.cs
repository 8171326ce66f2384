namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of bank QR payments through SLK (type slk), as SlkPaymentService reads them: the
/// account id, the bank (also the default title) and the optional serviceUrl.
/// </summary>
public class SlkPaymentControl : ServiceFieldsControl
{
    public SlkPaymentControl() : base(
        ("accountId", "ID счёта", 59, false),
        ("bank", "Банк", 31, false))
    {
    }
}
