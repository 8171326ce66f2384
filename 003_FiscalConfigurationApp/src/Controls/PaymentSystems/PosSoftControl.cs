namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of the PosSoft terminal (type posSoft, Windows), as PosSoftService reads them: the
/// host and port of its WebSocket server.
/// </summary>
public class PosSoftControl : HostPortControl
{
}
