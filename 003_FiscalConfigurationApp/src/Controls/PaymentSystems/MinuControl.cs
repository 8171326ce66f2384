namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of the Minu card terminal (type minu). The service has no class for this type; the
/// panel keeps what its terminal siblings keep: the address of the terminal service and
/// whether the terminal prints its own receipts.
/// </summary>
public class MinuControl : TerminalServiceControl
{
}
