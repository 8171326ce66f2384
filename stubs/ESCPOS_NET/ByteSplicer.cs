// Stand-in for ESCPOS_NET (not served): ByteSplicer, used by
// 005_FiscalCore/src/Core/Printer/Hardware/EscPos/EscPosPrinter.cs to join command byte arrays.
using System.Collections.Generic;

namespace ESCPOS_NET.Utilities
{
    public static class ByteSplicer
    {
        /// <summary>Concatenates the arrays in order; null arrays are skipped.</summary>
        public static byte[] Combine(params byte[][] byteArrays)
        {
            var result = new List<byte>();
            foreach (var bytes in byteArrays)
            {
                if (bytes != null)
                    result.AddRange(bytes);
            }
            return result.ToArray();
        }
    }
}
