// Stand-in for a Shtrikh-M fiscal printer (not the product), for 005 ShtrikhMPrinter (printerClass
// "shtrikh_m"). It speaks the printer's serial protocol on one end of a pseudo-terminal pair (the
// service opens the other end), appends what it printed to a journal (one JSON object a line) and
// writes one summary line a job to stdout.
//
//   ShtrikhM --device <tty path> --journal <file> [--model <name>] [--width-dots 576] [--codepage 1251]
//
// A serial line for it: socat -d -d pty,raw,echo=0,link=/tmp/ttyC pty,raw,echo=0,link=/tmp/ttyD,
// then --device /tmp/ttyC here and portName /tmp/ttyD in printerConfig_shtrikh_m. --model is the
// name the printer reports to the 0xFC device query (a name starting with "ШТРИХ-ФР-Ф-KIR" makes
// the service ask for the font parameters), --width-dots its print width for that answer,
// --codepage its character table (1251).
using System.Text;

namespace ShtrikhMHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string device = null;
            string journalPath = null;
            string model = "ШТРИХ-М-ФР-К";
            int widthDots = 576;
            int codePage = 1251;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--device":
                        device = value;
                        i++;
                        break;
                    case "--journal":
                        journalPath = value;
                        i++;
                        break;
                    case "--model":
                        model = value;
                        i++;
                        break;
                    case "--width-dots":
                        widthDots = int.Parse(value);
                        i++;
                        break;
                    case "--codepage":
                        codePage = int.Parse(value);
                        i++;
                        break;
                    default:
                        return Usage($"unknown argument {args[i]}");
                }
            }
            if (device == null || journalPath == null)
            {
                return Usage("--device and --journal are needed");
            }

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Encoding encoding = Encoding.GetEncoding(codePage);
            // Two handles on the tty: one the reader thread blocks on, one for the replies.
            var reader = new FileStream(device, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            var writer = new FileStream(device, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            Console.Error.WriteLine($"Shtrikh-M printer \"{model}\" on serial line {device}");
            new ShtrikhMDevice("serial " + device, new ByteSource(reader), writer, encoding, new Journal(journalPath), model, widthDots).Run();
            Console.Error.WriteLine($"serial line {device} closed");
            return 0;
        }

        private static int Usage(string error)
        {
            Console.Error.WriteLine(error);
            Console.Error.WriteLine("usage: ShtrikhM --device <tty path> --journal <file> [--model <name>] [--width-dots 576] [--codepage 1251]");
            return 2;
        }
    }
}
