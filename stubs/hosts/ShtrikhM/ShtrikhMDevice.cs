// Stand-in for a Shtrikh-M fiscal printer (not the product): its serial protocol and the commands
// that 005 ShtrikhMPrinter sends. A frame is STX, LEN, CMD, data and an LRC byte (XOR of LEN, CMD
// and data); the printer takes it with ACK (NAK when the LRC is wrong), answers with a frame of
// CMD, an error code and the reply fields, and keeps that reply until the host sends ACK. ENQ is
// answered NAK when it waits for a command, ACK and the kept reply again otherwise. Numbers of
// two bytes and more go low byte first. Commands after the 0xFC device query carry a four-byte
// operator password (1 to 30; 30 is the system administrator).
using System.Numerics;
using System.Text;

namespace ShtrikhMHost
{
    public sealed class ShtrikhMDevice
    {
        private const byte STX = 0x02;
        private const byte ENQ = 0x05;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;

        /// <summary>Longest wait for the rest of a frame that has begun.</summary>
        private const int FrameTimeoutMs = 500;

        /// <summary>A job that has printed something ends after this much silence.</summary>
        private const int IdleMs = 1000;

        /// <summary>Graphics lines are 320 dots, 40 bytes, bit 0 of the first byte the leftmost dot.</summary>
        private const int LineBytes = 40;
        private const int LogoLines = 200;
        private const int GraphicsLines = 1200;

        // Error codes of the replies.
        private const byte Ok = 0x00;
        private const byte BadFormat = 0x01;
        private const byte BadParameters = 0x33;
        private const byte NotSupported = 0x37;
        private const byte WrongPassword = 0x4F;

        // What this device reports of itself in the 0xFC reply besides its name: type 0 (cash
        // register), subtype 0, protocol 1.0, model 0, language 0 (Russian).
        private static readonly byte[] DeviceType = { 0, 0, 1, 0, 0, 0 };

        /// <summary>Character cell of each font, width and height in dots; font 1 is the first.</summary>
        private static readonly (int Width, int Height)[] Fonts = { (12, 24), (24, 48) };

        private readonly ByteSource input;
        private readonly Stream output;
        private readonly Encoding encoding;
        private readonly Journal journal;
        private readonly string modelName;
        private readonly int widthDots;
        private readonly string via;

        private readonly byte[][] logo = new byte[LogoLines][];
        private readonly byte[][] graphics = new byte[GraphicsLines][];
        private readonly Dictionary<int, byte[]> dataBlocks = new Dictionary<int, byte[]>();
        private byte[] unacknowledgedReply;
        private Job job;

        public ShtrikhMDevice(string via, ByteSource input, Stream output, Encoding encoding, Journal journal, string modelName, int widthDots)
        {
            this.via = via;
            this.input = input;
            this.output = output;
            this.encoding = encoding;
            this.journal = journal;
            this.modelName = modelName;
            this.widthDots = widthDots;
        }

        public void Run()
        {
            int strayBytes = 0;
            while (true)
            {
                int b = input.Read(IdleMs);
                if (strayBytes > 0 && (b < 0 || b == ENQ || b == ACK || b == NAK || b == STX))
                {
                    Console.Error.WriteLine($"{via}: {strayBytes} bytes outside a frame ignored");
                    strayBytes = 0;
                }
                switch (b)
                {
                    case ByteSource.TimedOut:
                        EndJob("idle");
                        break;
                    case ByteSource.Ended:
                        EndJob("closed");
                        return;
                    case ENQ:
                        if (unacknowledgedReply == null)
                        {
                            Send(NAK);
                        }
                        else
                        {
                            Send(ACK);
                            Send(unacknowledgedReply);
                        }
                        break;
                    case ACK:
                        unacknowledgedReply = null;
                        break;
                    case NAK:
                        // The host did not get the reply right and asks for it again.
                        if (unacknowledgedReply != null)
                        {
                            Send(unacknowledgedReply);
                        }
                        break;
                    case STX:
                        ReceiveFrame();
                        break;
                    default:
                        strayBytes++;
                        break;
                }
            }
        }

        private void ReceiveFrame()
        {
            int length = input.Read(FrameTimeoutMs);
            if (length < 0)
            {
                Console.Error.WriteLine($"{via}: frame cut short after STX");
                return;
            }
            var body = new byte[length];
            byte lrc = (byte)length;
            for (int i = 0; i < length; i++)
            {
                int b = input.Read(FrameTimeoutMs);
                if (b < 0)
                {
                    Console.Error.WriteLine($"{via}: frame cut short after {i} of {length} bytes");
                    return;
                }
                body[i] = (byte)b;
                lrc ^= (byte)b;
            }
            int sentLrc = input.Read(FrameTimeoutMs);
            if (sentLrc != lrc || length == 0)
            {
                Console.Error.WriteLine($"{via}: frame with a wrong LRC or no command refused");
                Send(NAK);
                return;
            }
            Send(ACK);

            byte cmd = body[0];
            List<byte> reply = Execute(cmd, body[1..]);
            var frame = new List<byte> { STX, (byte)(reply.Count + 1), cmd };
            frame.AddRange(reply);
            byte replyLrc = 0;
            for (int i = 1; i < frame.Count; i++)
            {
                replyLrc ^= frame[i];
            }
            frame.Add(replyLrc);
            unacknowledgedReply = frame.ToArray();
            Send(unacknowledgedReply);
            if (reply[0] != Ok)
            {
                Console.Error.WriteLine($"{via}: command 0x{cmd:X2} answered error 0x{reply[0]:X2}");
            }
        }

        /// <summary>The reply fields after CMD: the error code first.</summary>
        private List<byte> Execute(byte cmd, byte[] data)
        {
            if (cmd == 0xFC)
            {
                // Device type: the type bytes, then the name in the printer's code page.
                var reply = new List<byte> { Ok };
                reply.AddRange(DeviceType);
                reply.AddRange(encoding.GetBytes(modelName));
                return reply;
            }

            if (data.Length < 4)
            {
                return Error(BadFormat);
            }
            uint password = BitConverter.ToUInt32(data, 0);
            if (password < 1 || password > 30)
            {
                return Error(WrongPassword);
            }
            byte operatorNumber = (byte)password;
            byte[] args = data[4..];

            switch (cmd)
            {
                case 0x14:
                    {
                        // Exchange parameters: port, speed code (index of 2400 ... 921600), timeout.
                        // The speed of a pseudo-terminal is not real, so it is only checked.
                        if (args.Length < 3) return Error(BadFormat);
                        if (args[1] > 9) return Error(BadParameters);
                        return new List<byte> { Ok };
                    }
                case 0x25:
                    {
                        // Cut: 0 full, 1 partial.
                        if (args.Length < 1) return Error(BadFormat);
                        if (args[0] > 1) return Error(BadParameters);
                        string mode = args[0] == 0 ? "full" : "partial";
                        Record("cut", new Dictionary<string, object> { ["mode"] = mode });
                        CurrentJob().Cut = mode + " cut";
                        EndJob("cut");
                        return new List<byte> { Ok, operatorNumber };
                    }
                case 0x26:
                    {
                        // Font parameters: print width in dots, character width and height with
                        // their spacing, number of fonts.
                        if (args.Length < 1) return Error(BadFormat);
                        if (args[0] < 1 || args[0] > Fonts.Length) return Error(BadParameters);
                        var font = Fonts[args[0] - 1];
                        return new List<byte> { Ok, (byte)widthDots, (byte)(widthDots >> 8), (byte)font.Width, (byte)font.Height, (byte)Fonts.Length };
                    }
                case 0x28:
                    {
                        // Open cash drawer 0 or 1.
                        if (args.Length < 1) return Error(BadFormat);
                        if (args[0] > 1) return Error(BadParameters);
                        Record("drawer", new Dictionary<string, object> { ["drawer"] = (int)args[0] });
                        CurrentJob().Drawer = $"drawer {args[0]} opened";
                        EndJob("drawer");
                        return new List<byte> { Ok, operatorNumber };
                    }
                case 0x29:
                    {
                        // Feed: tape flags, number of lines.
                        if (args.Length < 2) return Error(BadFormat);
                        if (Tape(args[0]) == null || args[1] == 0) return Error(BadParameters);
                        Record("feed", new Dictionary<string, object> { ["lines"] = (int)args[1], ["tape"] = Tape(args[0]) });
                        CurrentJob().Feed += args[1];
                        return new List<byte> { Ok, operatorNumber };
                    }
                case 0x2F:
                    {
                        // Print a line in a font: tape flags, font number, the characters (a NUL
                        // ends them).
                        if (args.Length < 2) return Error(BadFormat);
                        if (Tape(args[0]) == null || args[1] < 1 || args[1] > Fonts.Length) return Error(BadParameters);
                        int end = Array.IndexOf(args, (byte)0, 2);
                        string text = encoding.GetString(args, 2, (end < 0 ? args.Length : end) - 2);
                        Record("text", new Dictionary<string, object> { ["text"] = text, ["font"] = (int)args[1], ["tape"] = Tape(args[0]) });
                        CurrentJob().Text++;
                        return new List<byte> { Ok, operatorNumber };
                    }
                case 0xB0:
                    // Continue printing: nothing is held up here, so there is nothing to resume.
                    return new List<byte> { Ok, operatorNumber };
                case 0xC0:
                    {
                        // Load a logo line: line number 1 to 200, then 40 bytes.
                        if (args.Length < 1 + LineBytes) return Error(BadFormat);
                        int number = args[0];
                        if (number < 1 || number > LogoLines) return Error(BadParameters);
                        logo[number - 1] = args[1..(1 + LineBytes)];
                        return new List<byte> { Ok, operatorNumber };
                    }
                case 0xC1:
                    {
                        // Print the logo: first and last line.
                        if (args.Length < 2) return Error(BadFormat);
                        int first = args[0];
                        int last = args[1];
                        if (first == 0)
                        {
                            Console.Error.WriteLine($"{via}: logo print from line 0, printed from line 1");
                            first = 1;
                        }
                        if (last < first || last > LogoLines) return Error(BadParameters);
                        RecordImage(logo, first, last, "logo");
                        return new List<byte> { Ok, operatorNumber };
                    }
                case 0xC3:
                    {
                        // Print graphics: first and last line, two bytes each.
                        if (args.Length < 4) return Error(BadFormat);
                        int first = args[0] | (args[1] << 8);
                        int last = args[2] | (args[3] << 8);
                        if (first < 1 || last < first || last > GraphicsLines) return Error(BadParameters);
                        RecordImage(graphics, first, last, "graphics");
                        return new List<byte> { Ok, operatorNumber };
                    }
                case 0xC4:
                    {
                        // Load a graphics line: line number 1 to 1200 in two bytes, then 40 bytes.
                        if (args.Length < 2 + LineBytes) return Error(BadFormat);
                        int number = args[0] | (args[1] << 8);
                        if (number < 1 || number > GraphicsLines) return Error(BadParameters);
                        graphics[number - 1] = args[2..(2 + LineBytes)];
                        return new List<byte> { Ok, operatorNumber };
                    }
                case 0xCB:
                    {
                        // Barcode printed by the printer: type (150 is CODE128), four layout bytes,
                        // the data.
                        if (args.Length < 5) return Error(BadFormat);
                        if (args[0] != 150) return Error(BadParameters);
                        string text = encoding.GetString(args, 5, args.Length - 5);
                        Record("barcode", new Dictionary<string, object> { ["symbology"] = "CODE128", ["data"] = text, ["height"] = (int)args[4] });
                        CurrentJob().Barcodes++;
                        return new List<byte> { Ok };
                    }
                case 0xDD:
                    {
                        // Load data: kind 0 (data of a two-dimensional barcode), block number, up
                        // to 64 bytes.
                        if (args.Length < 2) return Error(BadFormat);
                        if (args[0] != 0 || args.Length - 2 > 64) return Error(BadParameters);
                        dataBlocks[args[1]] = args[2..];
                        return new List<byte> { Ok };
                    }
                case 0xDE:
                    {
                        // Print a two-dimensional barcode: type, data length (two bytes), first
                        // block, five parameters, alignment.
                        if (args.Length < 10) return Error(BadFormat);
                        int type = args[0];
                        int length = args[1] | (args[2] << 8);
                        int block = args[3];
                        int align = args[9];
                        if (type > 3 || align > 2) return Error(BadParameters);
                        var bytes = new List<byte>();
                        while (bytes.Count < length)
                        {
                            if (!dataBlocks.TryGetValue(block, out byte[] part) || part.Length == 0)
                            {
                                // The length reaches past the loaded data.
                                return Error(BadParameters);
                            }
                            bytes.AddRange(part);
                            block++;
                        }
                        string text = encoding.GetString(bytes.ToArray(), 0, length);
                        string alignName = align switch { 1 => "center", 2 => "right", _ => "left" };
                        if (type == 3)
                        {
                            Record("qr", new Dictionary<string, object> { ["data"] = text, ["align"] = alignName });
                            CurrentJob().Qr++;
                        }
                        else
                        {
                            string symbology = type switch { 0 => "PDF417", 1 => "DATAMATRIX", _ => "AZTEC" };
                            Record("barcode", new Dictionary<string, object> { ["symbology"] = symbology, ["data"] = text, ["align"] = alignName });
                            CurrentJob().Barcodes++;
                        }
                        return new List<byte> { Ok };
                    }
                default:
                    return Error(NotSupported);
            }
        }

        private static List<byte> Error(byte code) => new List<byte> { code };

        /// <summary>Tape flags: bit 0 the control tape, bit 1 the receipt tape.</summary>
        private static string Tape(byte flags) => (flags & 3) switch
        {
            1 => "control",
            2 => "receipt",
            3 => "receipt+control",
            _ => null,
        };

        private void RecordImage(byte[][] buffer, int first, int last, string source)
        {
            int black = 0;
            for (int i = first - 1; i < last; i++)
            {
                if (buffer[i] == null) continue;
                foreach (byte b in buffer[i])
                {
                    black += BitOperations.PopCount(b);
                }
            }
            int height = last - first + 1;
            Record("image", new Dictionary<string, object>
            {
                ["width"] = LineBytes * 8,
                ["height"] = height,
                ["black"] = black,
                ["source"] = source,
            });
            CurrentJob().Images.Add($"{LineBytes * 8}x{height}");
        }

        private Job CurrentJob() => job ??= new Job(journal.NewJob());

        private void Record(string type, Dictionary<string, object> fields)
        {
            var entry = new Dictionary<string, object> { ["job"] = CurrentJob().Number, ["type"] = type };
            foreach (var field in fields)
            {
                entry[field.Key] = field.Value;
            }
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
            Console.WriteLine($"shtrikh-m job {job.Number} via {via}: {string.Join(", ", parts)}; ended by {reason}");
            job = null;
        }

        private void Send(byte b) => Send(new[] { b });

        private void Send(byte[] bytes)
        {
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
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
    }
}
