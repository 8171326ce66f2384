// Stand-in for ESC_POS_USB_NET (not served): ESC_POS_USB_NET.Printer.Printer as
// 005_FiscalCore/src/Core/Printer/Hardware/Windows/GenericWindowsPrinter.cs uses it. Commands are
// collected as ESC/POS bytes and PrintDocument sends them as one RAW job to the named Windows
// printer queue through winspool.drv.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;

namespace ESC_POS_USB_NET.Printer
{
    public class Printer
    {
        private const byte ESC = 0x1B;
        private const byte GS = 0x1D;

        private readonly string printerName;
        private readonly Encoding encoding;
        private readonly List<byte> buffer = new List<byte>();

        /// <param name="printerName">Name of the Windows printer queue.</param>
        /// <param name="codepage">Encoding name of the printer's code page, e.g. "IBM860".</param>
        public Printer(string printerName, string codepage)
        {
            this.printerName = printerName;
            encoding = Encoding.GetEncoding(codepage);
        }

        /// <summary>Drops the collected commands.</summary>
        public void Clear()
        {
            buffer.Clear();
        }

        /// <summary>ESC ! 0: normal character width and height.</summary>
        public void NormalWidth()
        {
            buffer.AddRange(new byte[] { ESC, (byte)'!', 0 });
        }

        /// <summary>ESC 2: default line spacing.</summary>
        public void NormalLineHeight()
        {
            buffer.AddRange(new byte[] { ESC, (byte)'2' });
        }

        /// <summary>
        /// GS v 0 raster of the image: a pixel prints when it is opaque and darker than mid-grey.
        /// </summary>
        public void Image(Bitmap image)
        {
            var width = image.Width;
            var height = image.Height;
            var rowBytes = (width + 7) / 8;
            buffer.AddRange(new byte[]
            {
                GS, (byte)'v', (byte)'0', 0,
                (byte)(rowBytes & 0xFF), (byte)(rowBytes >> 8),
                (byte)(height & 0xFF), (byte)(height >> 8),
            });

            var row = new byte[rowBytes];
            for (var y = 0; y < height; y++)
            {
                Array.Clear(row, 0, row.Length);
                for (var x = 0; x < width; x++)
                {
                    var c = image.GetPixel(x, y);
                    var luminance = (c.R * 299 + c.G * 587 + c.B * 114) / 1000;
                    if (c.A >= 128 && luminance < 128)
                        row[x / 8] |= (byte)(0x80 >> (x % 8));
                }
                buffer.AddRange(row);
            }
        }

        /// <summary>GS V 66 n: feeds 3 lines' worth of motion units, then a partial cut.</summary>
        public void PartialPaperCut()
        {
            buffer.AddRange(new byte[] { GS, (byte)'V', 66, 3 });
        }

        /// <summary>Sends the collected commands as one RAW job; the buffer is kept.</summary>
        public void PrintDocument()
        {
            RawPrinter.Send(printerName, buffer.ToArray());
        }

        /// <summary>Collects ESC p 0 t1 t2 (pin 2, 120 ms on, 240 ms off); PrintDocument sends it.</summary>
        public void OpenDrawer()
        {
            buffer.AddRange(new byte[] { ESC, (byte)'p', 0, 60, 120 });
        }
    }

    /// <summary>RAW jobs through the Windows spooler.</summary>
    internal static class RawPrinter
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DOCINFO
        {
            public string pDocName;
            public string pOutputFile;
            public string pDataType;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFO pDocInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        public static void Send(string printerName, byte[] data)
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("Raw printing to a printer queue needs the Windows spooler");

            if (!OpenPrinter(printerName, out var handle, IntPtr.Zero))
                throw new InvalidOperationException($"Cannot open printer '{printerName}' (error {Marshal.GetLastWin32Error()})");
            try
            {
                var doc = new DOCINFO { pDocName = "ESC/POS", pDataType = "RAW" };
                if (StartDocPrinter(handle, 1, doc) == 0)
                    throw new InvalidOperationException($"Cannot start a job on '{printerName}' (error {Marshal.GetLastWin32Error()})");
                try
                {
                    if (!StartPagePrinter(handle))
                        throw new InvalidOperationException($"Cannot start a page on '{printerName}' (error {Marshal.GetLastWin32Error()})");
                    try
                    {
                        if (!WritePrinter(handle, data, data.Length, out var written) || written != data.Length)
                            throw new InvalidOperationException($"Cannot write to '{printerName}' (error {Marshal.GetLastWin32Error()})");
                    }
                    finally
                    {
                        EndPagePrinter(handle);
                    }
                }
                finally
                {
                    EndDocPrinter(handle);
                }
            }
            finally
            {
                ClosePrinter(handle);
            }
        }
    }
}
