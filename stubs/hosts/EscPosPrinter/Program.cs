// Stand-in for an ESC/POS receipt printer (not the product), for 005 EscPosPrinter (printerClass
// "esc_pos") with connectionMode "tcp" or "serial". It takes the printer's bytes on a TCP port of
// 127.0.0.1 and/or on a serial line (one end of a pseudo-terminal pair, the service opening the
// other), answers the status request DLE EOT n, appends what it printed to a journal (one JSON
// object a line) and writes one summary line a job to stdout.
//
//   EscPosPrinter --journal <file> [--port <tcp port>] [--device <tty path>] [--codepage 866]
//
// A serial line for it: socat -d -d pty,raw,echo=0,link=/tmp/ttyA pty,raw,echo=0,link=/tmp/ttyB,
// then --device /tmp/ttyA here and serialPortName /tmp/ttyB in printerConfig_esc_pos.
// --codepage is the printer's character table (866 by default), which decodes the text lines.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EscPosPrinterHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            string device = null;
            string journalPath = null;
            int codePage = 866;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port":
                        port = int.Parse(value);
                        i++;
                        break;
                    case "--device":
                        device = value;
                        i++;
                        break;
                    case "--journal":
                        journalPath = value;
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
            if (journalPath == null || (port == 0 && device == null))
            {
                return Usage("--journal and at least one of --port and --device are needed");
            }

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Encoding encoding = Encoding.GetEncoding(codePage);
            var journal = new Journal(journalPath);
            var threads = new List<Thread>();

            if (port > 0)
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                Console.Error.WriteLine($"ESC/POS printer listening on 127.0.0.1:{port}");
                threads.Add(Start(() => AcceptLoop(listener, encoding, journal)));
            }
            if (device != null)
            {
                // Two handles on the tty: one the reader thread blocks on, one for the replies.
                var reader = new FileStream(device, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
                var writer = new FileStream(device, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
                Console.Error.WriteLine($"ESC/POS printer on serial line {device}");
                threads.Add(Start(() =>
                {
                    new EscPosSession("serial " + device, new ByteSource(reader), writer, encoding, journal, true).Run();
                    Console.Error.WriteLine($"serial line {device} closed");
                }));
            }
            foreach (var thread in threads)
            {
                thread.Join();
            }
            return 0;
        }

        private static void AcceptLoop(TcpListener listener, Encoding encoding, Journal journal)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Start(() =>
                {
                    using (client)
                    {
                        NetworkStream stream = client.GetStream();
                        new EscPosSession("tcp " + client.Client.RemoteEndPoint, new ByteSource(stream), stream, encoding, journal, false).Run();
                    }
                });
            }
        }

        private static Thread Start(Action action)
        {
            var thread = new Thread(() => action());
            thread.Start();
            return thread;
        }

        private static int Usage(string error)
        {
            Console.Error.WriteLine(error);
            Console.Error.WriteLine("usage: EscPosPrinter --journal <file> [--port <tcp port>] [--device <tty path>] [--codepage 866]");
            return 2;
        }
    }
}
