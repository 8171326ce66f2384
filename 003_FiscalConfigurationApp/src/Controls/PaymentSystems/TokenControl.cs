namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of the token card terminal (types token and demir). The service has no class for
/// these types; the panel keeps what its terminal siblings keep: the address of the terminal
/// service and whether the terminal prints its own slips.
/// </summary>
public class TokenControl : TerminalServiceControl
{
}
