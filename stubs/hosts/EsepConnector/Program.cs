// Stand-in for the tax authority's local "Fiscal Connector" (the ESEP driver, a Java program on the cash
// desk) that the service's Esep engine (006 EsepFiscalModuleWrapper) fiscalises through. Not the product:
// a small working replacement on this machine. It logs users in from users.json, keeps their tokens,
// unlocks a cash register with its PIN, keeps its shift (number, opening time, expiry after 24 h), numbers
// the fiscal documents (ФД), signs them (ФПД), keeps the cash totals, and answers every document with a
// PDF carrying the labels the engine reads, or with the JSON error the engine maps. State is kept in
// <data>/state.json; tokens and PIN checks live only as long as the process, as with the real driver.
//
//   EsepConnector [--port 18090] [--data <folder>] [--users <users.json>]
//                 [--font /usr/share/fonts/truetype/dejavu/DejaVuSans.ttf]
//
// serviceUrl for the engine's registration: http://127.0.0.1:<port>/ . The font is Debian's fonts-dejavu-core.
//
// Calls (Authorization: <token> as the engine sends it, a "Bearer " prefix is taken too;
// Registration-Number: the cash register; a body makes a POST):
//   POST auth                               {login,password} -> JSON session and registration data
//   POST verify-pin                         {registrationNumber,pin} -> {fiscalModuleNumber,fmExpirationDate}
//   GET  state-shift                        -> {shiftOpened,shiftNumber,openShiftDateTime}
//   POST open-shift, close-shift            {} -> PDF
//   GET  x-report                           -> PDF (not a fiscal document)
//   POST cash-register/receipt              {positions[],operationType,totalSum,...} -> PDF
//   GET  cash-register/available-tax-rates  -> [{vatRate:"VAT_12",stRate:"ST_2",calculationItemAttributeCode}]
//   GET  cash-transaction                   -> {totalAmount,depositAmount,withdrawAmount}
//   POST cash-transaction/deposit|withdraw  {amount} -> PDF
// Errors are {errorCode, message} with the HTTP status of the code's first three digits:
//   40001 bad request, 40002 not enough cash, 40100 no or expired token (HTTP 401), 40301 wrong login or
//   password (403, not 401: the engine's auth call would log in again on 401), 40302 wrong PIN,
//   40303 Registration-Number is not the user's cash register, 40400 unknown call, 40417 PIN not verified
//   since start, 40920 shift open longer than 24 h, 40921 shift already open, 40922 shift not open.
//   A failure of the stand-in itself is {error} with HTTP 500.
using System.Globalization;
using System.Net;
using PdfSharpCore.Fonts;

namespace EsepConnector
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 18090;
            string dataFolder = Path.GetFullPath("data");
            string usersFile = Path.Combine(AppContext.BaseDirectory, "users.json");
            string fontFile = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port": port = int.Parse(value, CultureInfo.InvariantCulture); i++; break;
                    case "--data": dataFolder = Path.GetFullPath(value); i++; break;
                    case "--users": usersFile = Path.GetFullPath(value); i++; break;
                    case "--font": fontFile = Path.GetFullPath(value); i++; break;
                    default:
                        Console.Error.WriteLine("usage: EsepConnector [--port 18090] [--data <folder>] [--users <users.json>] [--font <ttf>]");
                        return 2;
                }
            }

            GlobalFontSettings.FontResolver = new FileFontResolver(fontFile);
            var connector = new Connector(usersFile, dataFolder);
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            Console.WriteLine($"EsepConnector listening on http://127.0.0.1:{port}/ (data {dataFolder})");

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { break; }
                    ThreadPool.QueueUserWorkItem(_ => connector.Handle(context));
                }
            }) { IsBackground = true, Name = "EsepConnector listener" }.Start();
            stop.Wait();
            listener.Stop();
            return 0;
        }
    }

    /// <summary>Every face of every family is the one TTF file given on the command line.</summary>
    public class FileFontResolver : IFontResolver
    {
        public const string FAMILY = "ConnectorFont";
        private readonly byte[] font;

        public FileFontResolver(string path)
        {
            font = File.ReadAllBytes(path);
        }

        public string DefaultFontName => FAMILY;

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            return new FontResolverInfo(FAMILY);
        }

        public byte[] GetFont(string faceName)
        {
            return font;
        }
    }
}
