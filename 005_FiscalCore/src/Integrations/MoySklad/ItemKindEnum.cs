namespace FiscalCore.Integrations.MoySklad
{
    /// <summary>
    /// Kind of a sold position, passed to Bill.AddItem as its calculation type (the "calculation
    /// item attribute" code). The codes follow the FFD attribute 1212 (1 goods, 4 service); the
    /// tax portal's calc-item-attributes list is the authority for a registered module.
    /// </summary>
    public enum ItemKindEnum : byte
    {
        COMMODITY = 1,
        SERVICE = 4,
    }
}
