// Stand-in for the payment providers of the payment services (005 Core/Payment, 001 Payments).
// Not the product: small working replacements on 127.0.0.1, one listener per provider, that the
// services reach through the addresses in their "config". They compute every answer from the
// requests: QR invoices wait for the customer's phone (/_test/pay/{id}, /_test/cancel/{id}) or
// pay themselves after --auto-pay seconds; terminals approve or decline by the decline rule and
// keep their operations for reversals, refunds and the shift close.
//
//   Payments [--all <base port>] [--<provider> <port>]... [--auto-pay <s>] [--delay <ms>]
//            [--decline 5.00,7.77] [--optima-whole]
//
// Providers and their offset from --all (an explicit --<provider> <port> wins):
//   external +0   finik, optima_qr, demir_qr   POST {action: createQr|getPaymentStatus|cancelQr}
//   mkassa-qr +1  mkassa_qr                    partners/transactions/init_payment/, .../{id}/, .../{id}/cancel/
//   odengi +2     odengi                       POST {cmd: createInvoice|statusPayment|invoiceCancel}
//   optima-qr +3  optima_qr2                   v1|v2/generate/qr, v1/get-qr-transaction-info/{id}
//   slk +4        slk                          generate, checkstatus
//   zeropay +5    zeropay                      /auth/login, /partner/{pid}/order, .../order/{id}/status
//   mkassa +6     mkassa                       create-payment, check_payment_status, reversal, cash_out, end_work
//   optima +7     optima                       POST {task: purchase|refund|reversal|settle}
//   kicb +8       kicb                         POST {cmnd: SALE|STATUS|BREAK|REVERSAL|REFUND|SHIFT_CLOSE}
//   kozen +9      kozen                        GET payment, status, canceloperation
//   paymob-web +10 paymob_web, cct_web         GET payment, status, reversal, refund, canceloperation, shortreport, closeday
//   paymob +11    paymob, cct (useWeb)         POST /fiscal/payments/createRequest, getRequestStatus
//   renvonex +12  renvonex                     POST /fiscal/payments/executePayment ... (a peer service)
//   possoft +13   possoft                      WebSocket ws://127.0.0.1:<port>/
//   vendotek +14  vendotek                     TCP, TLV frames
//
// Decline rule: an amount whose tyiyn are 13 (12.13, 100.13) or one listed with --decline is
// declined by every terminal, and an auto-paid QR invoice of such an amount is rejected.
using System.Globalization;

namespace Payments
{
    public static class Program
    {
        private static readonly string[] Providers =
        {
            "external", "mkassa-qr", "odengi", "optima-qr", "slk", "zeropay", "mkassa", "optima", "kicb", "kozen",
            "paymob-web", "paymob", "renvonex", "possoft", "vendotek"
        };

        private static int Usage()
        {
            Console.Error.WriteLine("usage: Payments [--all <base port>] [--<provider> <port>]... [--auto-pay <s>] [--delay <ms>] [--decline 5.00,7.77] [--optima-whole]");
            Console.Error.WriteLine("providers: " + string.Join(", ", Providers));
            return 2;
        }

        public static int Main(string[] args)
        {
            var settings = new Settings();
            var ports = new Dictionary<string, int>();
            int basePort = 0;
            for (int i = 0; i < args.Length; i++)
            {
                string option = args[i].StartsWith("--") ? args[i].Substring(2) : null;
                if (option == "optima-whole") { settings.OptimaIntegerIsWhole = true; continue; }
                if (option == null || i + 1 >= args.Length) return Usage();
                string value = args[++i];
                switch (option)
                {
                    case "all": basePort = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "auto-pay": settings.AutoPaySeconds = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "delay": settings.TerminalDelayMs = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "decline":
                        foreach (var amount in value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (!Money.TryParseSoms(amount, out var soms)) return Usage();
                            settings.DeclineList.Add(Money.ToMinor(soms));
                        }
                        break;
                    default:
                        if (!Providers.Contains(option)) return Usage();
                        ports[option] = int.Parse(value, CultureInfo.InvariantCulture);
                        break;
                }
            }
            if (basePort > 0)
            {
                for (int i = 0; i < Providers.Length; i++) ports.TryAdd(Providers[i], basePort + i);
            }
            if (ports.Count == 0) return Usage();

            var book = new QrBook(settings);
            foreach (var (provider, port) in ports)
            {
                switch (provider)
                {
                    case "external": new ExternalQrHost(port, settings, book).Start(); break;
                    case "mkassa-qr": new MkassaQrHost(port, settings, book).Start(); break;
                    case "odengi": new ODengiHost(port, settings, book).Start(); break;
                    case "optima-qr": new OptimaQrHost(port, settings, book).Start(); break;
                    case "slk": new SlkHost(port, settings, book).Start(); break;
                    case "zeropay": new ZeroPayHost(port, settings, book).Start(); break;
                    case "mkassa": new MkassaTerminalHost(port, settings).Start(); break;
                    case "optima": new OptimaTerminalHost(port, settings).Start(); break;
                    case "kicb": new KicbHost(port, settings).Start(); break;
                    case "kozen": new KozenHost(port, settings).Start(); break;
                    case "paymob-web": new PayMobWebHost(port, settings).Start(); break;
                    case "paymob": new PayMobPosHost(port, settings).Start(); break;
                    case "renvonex": new RenvoNexHost(port, settings).Start(); break;
                    case "possoft": new PosSoftHost(port, settings).Start(); break;
                    case "vendotek": new VendotekHost(port, settings).Start(); break;
                }
            }
            Console.WriteLine($"Payments stand-in ready (terminal delay {settings.TerminalDelayMs} ms, " +
                              (settings.AutoPaySeconds >= 0 ? $"QR invoices pay after {settings.AutoPaySeconds} s" : "QR invoices wait for /_test/pay") + ")");

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            stop.Wait();
            return 0;
        }
    }
}
