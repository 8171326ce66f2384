// Stand-in for an ESC/POS receipt printer (not the product): one host connection (a TCP client or
// the serial line). It parses the ESC/POS commands that 005 EscPosPrinter sends (through the
// ESCPOS_NET stand-in's EPSON emitter), answers the real-time status request DLE EOT n, and puts
// each printed thing in the journal. Written from the ESC/POS command set.
using System.Text;

namespace EscPosPrinterHost
{
    public sealed class EscPosSession
    {
        private const byte ESC = 0x1B;
        private const byte GS = 0x1D;
        private const byte DLE = 0x10;
        private const byte EOT = 0x04;
        private const byte LF = 0x0A;
        private const byte CR = 0x0D;

        /// <summary>Longest wait for the rest of a command that has begun.</summary>
        private const int CommandTimeoutMs = 5000;

        /// <summary>On a serial line a job that has printed something ends after this much silence.</summary>
        private const int IdleMs = 1000;

        private readonly string via;
        private readonly ByteSource input;
        private readonly Stream output;
        private readonly Encoding encoding;
        private readonly Journal journal;
        private readonly bool endJobWhenIdle;

        private readonly List<byte> line = new List<byte>();
        private int align;
        private byte printMode;
        private byte hriPosition;
        private byte barcodeHeight;
        private byte barcodeModuleWidth;
        private int qrModel;
        private int qrModuleSize;
        private int qrCorrection;
        private byte[] qrData;
        private byte[] graphics;
        private int graphicsWidth;
        private int graphicsHeight;
        private int graphicsScaleX;
        private int graphicsScaleY;
        private Job job;

        public EscPosSession(string via, ByteSource input, Stream output, Encoding encoding, Journal journal, bool endJobWhenIdle)
        {
            this.via = via;
            this.input = input;
            this.output = output;
            this.encoding = encoding;
            this.journal = journal;
            this.endJobWhenIdle = endJobWhenIdle;
            Reset();
        }

        public void Run()
        {
            while (true)
            {
                int b = input.Read(endJobWhenIdle ? IdleMs : Timeout.Infinite);
                if (b == ByteSource.TimedOut)
                {
                    EndJob("idle");
                    continue;
                }
                if (b == ByteSource.Ended)
                {
                    EndJob("closed");
                    return;
                }
                try
                {
                    Handle((byte)b);
                }
                catch (IncompleteCommandException ex)
                {
                    Console.Error.WriteLine($"{via}: {ex.Message}");
                    if (ex.Ended)
                    {
                        EndJob("closed");
                        return;
                    }
                }
            }
        }

        private void Handle(byte b)
        {
            switch (b)
            {
                case LF:
                    PrintLineBuffer();
                    break;
                // CR is always dropped here, while a printer with automatic line feed enabled
                // handles it like LF.
                case CR:
                    break;
                case ESC:
                    HandleEsc(Next("ESC"));
                    break;
                case GS:
                    HandleGs(Next("GS"));
                    break;
                case DLE:
                    HandleDle(Next("DLE"));
                    break;
                default:
                    if (b >= 0x20)
                    {
                        // The line buffer only grows until LF, ESC d or GS V comes. A printer
                        // prints the line by itself once it fills the printable width, which this
                        // session never does.
                        line.Add(b);
                    }
                    else
                    {
                        // HT (0x09) also ends up here and is dropped, unlike a printer, which
                        // moves to the next horizontal tab position.
                        Console.Error.WriteLine($"{via}: control byte 0x{b:X2} ignored");
                    }
                    break;
            }
        }

        private void HandleEsc(byte c)
        {
            switch ((char)c)
            {
                case '@':
                    // ESC @ clears the line buffer and sets the modes back to their defaults.
                    Reset();
                    break;
                case 'a':
                    {
                        int n = Next("ESC a");
                        align = n >= 48 ? n - 48 : n;
                        break;
                    }
                case '!':
                    printMode = Next("ESC !");
                    break;
                case 'd':
                    {
                        int n = Next("ESC d");
                        if (line.Count > 0)
                        {
                            PrintLineBuffer();
                        }
                        Record("feed", new Dictionary<string, object> { ["lines"] = n });
                        CurrentJob().Feed += n;
                        break;
                    }
                case 'p':
                    {
                        int m = Next("ESC p");
                        int t1 = Next("ESC p");
                        int t2 = Next("ESC p");
                        // m 0/48 pulses connector pin 2, m 1/49 pin 5; t1 and t2 count 2 ms each.
                        int pin = (m == 0 || m == 48) ? 2 : 5;
                        Record("drawer", new Dictionary<string, object> { ["pin"] = pin, ["onMs"] = t1 * 2, ["offMs"] = t2 * 2 });
                        CurrentJob().Drawer = $"drawer pulse pin {pin}";
                        EndJob("drawer");
                        break;
                    }
                default:
                    // Only the command byte is consumed. The parameter bytes of a command not
                    // handled here, such as ESC E n, then come back through Handle as text or
                    // control bytes, whereas a printer consumes them as part of the command.
                    Console.Error.WriteLine($"{via}: unknown command ESC 0x{c:X2}");
                    break;
            }
        }

        private void HandleGs(byte c)
        {
            switch ((char)c)
            {
                case 'v':
                    {
                        byte zero = Next("GS v");
                        if (zero != '0')
                        {
                            Console.Error.WriteLine($"{via}: unknown command GS v 0x{zero:X2}");
                            break;
                        }
                        // GS v 0 m xL xH yL yH d1...dk: x bytes a row, y rows; m 1 doubles the
                        // width, 2 the height, 3 both.
                        int m = Next("GS v 0");
                        int x = Next("GS v 0") | (Next("GS v 0") << 8);
                        int y = Next("GS v 0") | (Next("GS v 0") << 8);
                        byte[] raster = ReadBytes(x * y, "GS v 0");
                        RecordImage(x * 8, y, (m & 1) != 0 ? 2 : 1, (m & 2) != 0 ? 2 : 1, raster);
                        break;
                    }
                case '8':
                    {
                        byte l = Next("GS 8");
                        if (l != 'L')
                        {
                            Console.Error.WriteLine($"{via}: unknown command GS 8 0x{l:X2}");
                            break;
                        }
                        // GS 8 L p1 p2 p3 p4 m fn ...: p counts the bytes from m on.
                        long p = Next("GS 8 L") | ((long)Next("GS 8 L") << 8) | ((long)Next("GS 8 L") << 16) | ((long)Next("GS 8 L") << 24);
                        Next("GS 8 L");
                        int fn = Next("GS 8 L");
                        HandleGraphics(fn, p - 2);
                        break;
                    }
                case '(':
                    {
                        byte function = Next("GS (");
                        int p = Next("GS (") | (Next("GS (") << 8);
                        switch ((char)function)
                        {
                            case 'L':
                                {
                                    Next("GS ( L");
                                    int fn = Next("GS ( L");
                                    HandleGraphics(fn, p - 2);
                                    break;
                                }
                            case 'k':
                                {
                                    int cn = Next("GS ( k");
                                    int fn = Next("GS ( k");
                                    HandleSymbol(cn, fn, p - 2);
                                    break;
                                }
                            default:
                                Console.Error.WriteLine($"{via}: GS ( 0x{function:X2} skipped");
                                ReadBytes(p, "GS (");
                                break;
                        }
                        break;
                    }
                case 'H':
                    hriPosition = Next("GS H");
                    break;
                case 'h':
                    barcodeHeight = Next("GS h");
                    break;
                case 'w':
                    barcodeModuleWidth = Next("GS w");
                    break;
                case 'k':
                    {
                        int m = Next("GS k");
                        byte[] data;
                        if (m <= 6)
                        {
                            // Function A: the data ends with NUL.
                            var bytes = new List<byte>();
                            byte b;
                            while ((b = Next("GS k")) != 0)
                            {
                                bytes.Add(b);
                            }
                            data = bytes.ToArray();
                        }
                        else
                        {
                            data = ReadBytes(Next("GS k"), "GS k");
                        }
                        RecordBarcode(m, data);
                        break;
                    }
                case 'V':
                    {
                        int m = Next("GS V");
                        int feed = 0;
                        if (m == 65 || m == 66)
                        {
                            feed = Next("GS V");
                        }
                        // 0, 48 and 65 cut fully; 1, 49 and 66 leave one point uncut.
                        string mode = (m == 0 || m == 48 || m == 65) ? "full" : "partial";
                        if (line.Count > 0)
                        {
                            PrintLineBuffer();
                        }
                        Record("cut", new Dictionary<string, object> { ["mode"] = mode, ["feed"] = feed });
                        CurrentJob().Cut = feed > 0 ? $"{mode} cut after feed {feed}" : $"{mode} cut";
                        EndJob("cut");
                        break;
                    }
                default:
                    // As with ESC, the parameters of an unknown GS command are not consumed and
                    // are read as ordinary input.
                    Console.Error.WriteLine($"{via}: unknown command GS 0x{c:X2}");
                    break;
            }
        }

        private void HandleDle(byte c)
        {
            if (c != EOT)
            {
                Console.Error.WriteLine($"{via}: unknown command DLE 0x{c:X2}");
                return;
            }
            int n = Next("DLE EOT");
            if (n < 1 || n > 4)
            {
                // Other values are not a status request; a printer sends nothing back.
                return;
            }
            // DLE EOT n: 1 printer status, 2 offline cause (cover, feed button, paper end, error),
            // 3 error cause, 4 paper roll sensor. Bits 1 and 4 are fixed to 1 in each of them; this
            // printer is online with its cover closed, no error and paper loaded, so every other bit
            // is 0.
            byte status = 0x12;
            output.Write(new[] { status }, 0, 1);
            output.Flush();
        }

        /// <summary>fn 112 stores a raster image in the print buffer, fn 50 prints the stored one.</summary>
        private void HandleGraphics(int fn, long rest)
        {
            switch (fn)
            {
                case 112:
                    {
                        // a bx by c xL xH yL yH d1...dk: x dots by y dots, scaled bx by by.
                        Next("GS ( L");
                        graphicsScaleX = Next("GS ( L");
                        graphicsScaleY = Next("GS ( L");
                        Next("GS ( L");
                        graphicsWidth = Next("GS ( L") | (Next("GS ( L") << 8);
                        graphicsHeight = Next("GS ( L") | (Next("GS ( L") << 8);
                        graphics = ReadBytes(rest - 8, "GS ( L");
                        break;
                    }
                case 50:
                case 2:
                    ReadBytes(rest, "GS ( L");
                    if (graphics == null)
                    {
                        Console.Error.WriteLine($"{via}: print of graphics with none stored");
                        break;
                    }
                    RecordImage(graphicsWidth, graphicsHeight, graphicsScaleX, graphicsScaleY, graphics);
                    break;
                default:
                    Console.Error.WriteLine($"{via}: graphics function {fn} skipped");
                    ReadBytes(rest, "GS ( L");
                    break;
            }
        }

        /// <summary>GS ( k with cn 49 is the QR code: model, module size, error correction, store, print.</summary>
        private void HandleSymbol(int cn, int fn, long rest)
        {
            if (cn != 49)
            {
                Console.Error.WriteLine($"{via}: GS ( k symbol {cn} skipped");
                ReadBytes(rest, "GS ( k");
                return;
            }
            byte[] parameters = ReadBytes(rest, "GS ( k");
            switch (fn)
            {
                case 65:
                    qrModel = parameters.Length > 0 ? parameters[0] : qrModel;
                    break;
                case 67:
                    qrModuleSize = parameters.Length > 0 ? parameters[0] : qrModuleSize;
                    break;
                case 69:
                    qrCorrection = parameters.Length > 0 ? parameters[0] : qrCorrection;
                    break;
                case 80:
                    // m (48) and then the data.
                    qrData = parameters.Length > 0 ? parameters[1..] : Array.Empty<byte>();
                    break;
                case 81:
                    if (qrData == null)
                    {
                        Console.Error.WriteLine($"{via}: QR print with no data stored");
                        break;
                    }
                    Record("qr", new Dictionary<string, object>
                    {
                        ["data"] = encoding.GetString(qrData),
                        ["align"] = AlignName(),
                        ["model"] = qrModel - 48,
                        ["moduleSize"] = qrModuleSize,
                        ["correction"] = qrCorrection switch { 48 => "L", 49 => "M", 50 => "Q", 51 => "H", _ => qrCorrection.ToString() },
                    });
                    CurrentJob().Qr++;
                    break;
                default:
                    // Function 82 also ends up here. It asks a printer to send back the size of
                    // the stored symbol, but this session sends no reply.
                    Console.Error.WriteLine($"{via}: QR function {fn} skipped");
                    break;
            }
        }

        private void PrintLineBuffer()
        {
            string text = encoding.GetString(line.ToArray());
            line.Clear();
            Record("text", new Dictionary<string, object>
            {
                ["text"] = text,
                ["align"] = AlignName(),
                ["bold"] = (printMode & 0x08) != 0,
                ["doubleHeight"] = (printMode & 0x10) != 0,
                ["doubleWidth"] = (printMode & 0x20) != 0,
                ["underline"] = (printMode & 0x80) != 0,
            });
            CurrentJob().Text++;
        }

        private void RecordImage(int width, int height, int scaleX, int scaleY, byte[] raster)
        {
            int black = 0;
            foreach (byte b in raster)
            {
                black += System.Numerics.BitOperations.PopCount(b);
            }
            Record("image", new Dictionary<string, object>
            {
                ["width"] = width,
                ["height"] = height,
                ["scaleX"] = scaleX,
                ["scaleY"] = scaleY,
                ["black"] = black,
                ["align"] = AlignName(),
            });
            var current = CurrentJob();
            current.Images.Add($"{width}x{height}");
        }

        private void RecordBarcode(int m, byte[] data)
        {
            string symbology = m switch
            {
                0 or 65 => "UPC-A",
                1 or 66 => "UPC-E",
                2 or 67 => "EAN13",
                3 or 68 => "EAN8",
                4 or 69 => "CODE39",
                5 or 70 => "ITF",
                6 or 71 => "CODABAR",
                72 => "CODE93",
                73 => "CODE128",
                _ => m.ToString(),
            };
            string text = m == 73 ? DecodeCode128(data) : encoding.GetString(data);
            Record("barcode", new Dictionary<string, object>
            {
                ["symbology"] = symbology,
                ["data"] = text,
                ["align"] = AlignName(),
                ["height"] = barcodeHeight,
                ["moduleWidth"] = barcodeModuleWidth,
                ["hri"] = hriPosition switch { 0 or 48 => "none", 1 or 49 => "above", 2 or 50 => "below", 3 or 51 => "both", _ => hriPosition.ToString() },
            });
            CurrentJob().Barcodes++;
        }

        /// <summary>
        /// CODE128 data of GS k 73: "{A", "{B" and "{C" pick the code set, "{{" is a '{', in code
        /// set C each byte is two digits, other "{x" pairs are function characters.
        /// </summary>
        private string DecodeCode128(byte[] data)
        {
            var text = new StringBuilder();
            // The decoding starts in code set B when the data does not begin with a code set
            // selection. A printer requires the data to open with {A, {B or {C.
            char codeSet = 'B';
            for (int i = 0; i < data.Length; i++)
            {
                byte b = data[i];
                if (b == '{' && i + 1 < data.Length)
                {
                    byte next = data[++i];
                    if (next == '{')
                    {
                        text.Append('{');
                    }
                    else if (next == 'A' || next == 'B' || next == 'C')
                    {
                        codeSet = (char)next;
                    }
                    continue;
                }
                if (codeSet == 'C')
                {
                    text.Append(b.ToString("00"));
                }
                else
                {
                    text.Append(encoding.GetString(new[] { b }));
                }
            }
            return text.ToString();
        }

        private void Reset()
        {
            line.Clear();
            align = 0;
            printMode = 0;
            hriPosition = 0;
            barcodeHeight = 162;
            barcodeModuleWidth = 3;
            qrModel = 50;
            qrModuleSize = 3;
            qrCorrection = 48;
            qrData = null;
        }

        private string AlignName() => align switch { 1 => "center", 2 => "right", _ => "left" };

        private Job CurrentJob() => job ??= new Job(journal.NewJob());

        private void Record(string type, Dictionary<string, object> fields)
        {
            var entry = new Dictionary<string, object> { ["job"] = CurrentJob().Number, ["type"] = type };
            foreach (var field in fields)
            {
                entry[field.Key] = field.Value;
            }
            entry["via"] = via;
            journal.Append(entry);
        }

        /// <summary>Ends the job when something was printed in it and prints its summary line.</summary>
        private void EndJob(string reason)
        {
            if (job == null)
            {
                return;
            }
            string images = job.Images.Count == 0 ? "0 images" : $"{job.Images.Count} images ({string.Join(", ", job.Images)})";
            var parts = new List<string> { $"{job.Text} text lines", images, $"{job.Qr} qr", $"{job.Barcodes} barcodes" };
            if (job.Feed > 0) parts.Add($"feed {job.Feed}");
            if (job.Cut != null) parts.Add(job.Cut);
            if (job.Drawer != null) parts.Add(job.Drawer);
            Console.WriteLine($"esc/pos job {job.Number} via {via}: {string.Join(", ", parts)}; ended by {reason}");
            job = null;
        }

        private byte Next(string command)
        {
            int b = input.Read(CommandTimeoutMs);
            if (b < 0)
            {
                throw new IncompleteCommandException(command, b == ByteSource.Ended);
            }
            return (byte)b;
        }

        private byte[] ReadBytes(long count, string command)
        {
            var bytes = new byte[Math.Max(0, count)];
            for (long i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Next(command);
            }
            return bytes;
        }

        private sealed class Job
        {
            public Job(int number) => Number = number;
            public int Number { get; }
            public int Text;
            public int Qr;
            public int Barcodes;
            public int Feed;
            public string Cut;
            public string Drawer;
            public readonly List<string> Images = new List<string>();
        }

        private sealed class IncompleteCommandException : Exception
        {
            public IncompleteCommandException(string command, bool ended)
                : base($"{command} cut short: {(ended ? "input ended" : "no more bytes came")}")
            {
                Ended = ended;
            }

            public bool Ended { get; }
        }
    }
}
