// Stand-in for ESCPOS_NET (not served): the option enums that
// 005_FiscalCore/src/Core/Printer/Hardware/EscPos/EscPosPrinter.cs passes to the EPSON emitter.
// Each value is the parameter byte of the ESC/POS command it selects.
using System;

namespace ESCPOS_NET
{
    /// <summary>Print mode bits of ESC ! n.</summary>
    [Flags]
    public enum PrintStyle
    {
        None = 0,
        DoubleHeight = 0x10,
        DoubleWidth = 0x20,
    }

    /// <summary>Symbology m of GS k m n (function B).</summary>
    public enum BarcodeType
    {
        CODE128 = 73,
    }

    /// <summary>CODE128 code set, sent as the "{A"/"{B"/"{C" prefix of the data.</summary>
    public enum BarcodeCode
    {
        CODE_B = 'B',
    }

    /// <summary>QR model n1 of GS ( k, function 165.</summary>
    public enum TwoDimensionCodeType
    {
        QRCODE_MODEL2 = 50,
    }

    /// <summary>Module size in dots, GS ( k function 167.</summary>
    public enum Size2DCode
    {
        LARGE = 6,
    }

    /// <summary>Error correction level, GS ( k function 169.</summary>
    public enum CorrectionLevel2DCode
    {
        PERCENT_7 = 48,
    }
}
