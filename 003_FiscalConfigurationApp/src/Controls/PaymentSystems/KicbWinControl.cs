namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of KICB payments on Windows (type kicb), as KicbService reads them: the address of
/// the bank's service and whether slips are printed.
/// </summary>
public class KicbWinControl : TerminalServiceControl
{
    public KicbWinControl() : base("serviceAddress", "printSlips", "Печатать слипы", 121)
    {
    }
}
