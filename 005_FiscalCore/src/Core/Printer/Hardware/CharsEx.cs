namespace FiscalCore.Core.Printer.Hardware
{
    /// <summary>
    /// ASCII control bytes of serial printer protocols (frame start, enquiry and acknowledgements).
    /// </summary>
    public static class CharsEx
    {
        public const byte STX = 0x02;
        public const byte ENQ = 0x05;
        public const byte ACK = 0x06;
        public const byte NAK = 0x15;
    }
}
