namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of a unified POS terminal (type unifiedPos). The service has no class for this type;
/// the panel keeps the host and port of the terminal, the way its PosSoft sibling does.
/// </summary>
public class UnifiedPosControl : HostPortControl
{
}
