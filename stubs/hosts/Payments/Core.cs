// Stand-in for the payment providers (see Program.cs): the parts every provider shares. Money
// rules and the decline rule, the QR invoice book the "customer's phone" pays through, the card
// terminal's journal with its shift, operations that a terminal takes a while to finish, the
// HttpListener host and a QR code picture for the providers that send one.
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Payments
{
    /// <summary>
    /// Run-wide settings from the command line.
    /// </summary>
    public class Settings
    {
        /// <summary>Seconds after which a new QR invoice pays itself (or is rejected when its
        /// amount declines); below zero the invoices wait for /_test/pay or /_test/cancel.</summary>
        public int AutoPaySeconds = -1;
        /// <summary>How long a terminal takes to read the card and get the bank's answer.</summary>
        public int TerminalDelayMs = 1500;
        /// <summary>Amounts in tyiyn that are declined besides those ending in .13.</summary>
        public HashSet<long> DeclineList = new();
        /// <summary>Optima's terminal service reads integer amounts as whole soms (its useDecimals
        /// off) instead of tyiyn.</summary>
        public bool OptimaIntegerIsWhole;

        /// <summary>
        /// The decline rule of every terminal and of auto-paid QR invoices: an amount whose tyiyn
        /// are 13 (12.13, 100.13) or one named with --decline.
        /// </summary>
        public bool Declines(long minor) => minor % 100 == 13 || DeclineList.Contains(minor);
    }

    public static class Money
    {
        public static long ToMinor(decimal soms) => (long)Math.Round(soms * 100, 0, MidpointRounding.AwayFromZero);

        public static decimal ToSoms(long minor) => minor / 100m;

        public static string Text(long minor) => ToSoms(minor).ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>Soms as text ("12.50", "12,5") or a JSON number.</summary>
        public static bool TryParseSoms(string text, out decimal soms)
        {
            soms = 0;
            return !string.IsNullOrWhiteSpace(text) &&
                   decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out soms);
        }

        public static bool TryParseSoms(JToken token, out decimal soms)
        {
            soms = 0;
            if (token == null || token.Type == JTokenType.Null) return false;
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
            {
                soms = token.Value<decimal>();
                return true;
            }
            return TryParseSoms(token.ToString(), out soms);
        }

        public static bool TryParseMinor(JToken token, out long minor)
        {
            minor = 0;
            if (token == null || token.Type == JTokenType.Null) return false;
            if (token.Type == JTokenType.Integer)
            {
                minor = token.Value<long>();
                return true;
            }
            return long.TryParse(token.ToString().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out minor);
        }
    }

    public static class Log
    {
        private static readonly object writeLock = new();

        public static void Write(string provider, string message)
        {
            lock (writeLock) Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{provider}] {message}");
        }
    }

    /// <summary>
    /// One QR invoice or order of a QR provider. The customer's phone pays or rejects it through
    /// the stand-in's /_test endpoints; the link in the QR is the pay endpoint itself.
    /// </summary>
    public class QrInvoice
    {
        public string Id;
        public string Provider;
        /// <summary>Tyiyn; 0 is an open amount the payer chooses.</summary>
        public long Amount;
        public bool Reusable;
        public DateTime Created = DateTime.Now;
        public DateTime? Expires;
        public string Status = "pending";
        public string Reason;
        public long Paid;
        public int Payments;
        public DateTime? PaidAt;
        public string PayerTransactionId;
        public JObject Extra = new();

        public bool IsPending => Status == "pending";
    }

    public class QrBook
    {
        private readonly ConcurrentDictionary<string, QrInvoice> invoices = new();
        private readonly Settings settings;
        private long sequence = DateTime.Now.Ticks / TimeSpan.TicksPerSecond % 100000 * 1000;

        public QrBook(Settings settings)
        {
            this.settings = settings;
        }

        public long NextNumber() => Interlocked.Increment(ref sequence);

        public QrInvoice Create(string provider, string id, long amount, int ttlSeconds, bool reusable)
        {
            var invoice = new QrInvoice
            {
                Id = id,
                Provider = provider,
                Amount = amount,
                Reusable = reusable,
                Expires = ttlSeconds > 0 ? DateTime.Now.AddSeconds(ttlSeconds) : null
            };
            invoices[id] = invoice;
            Log.Write(provider, $"invoice {id} for {(amount > 0 ? Money.Text(amount) : "an open amount")}{(reusable ? ", reusable" : "")}{(invoice.Expires != null ? $", valid until {invoice.Expires:HH:mm:ss}" : "")}");
            if (settings.AutoPaySeconds >= 0)
            {
                Task.Delay(settings.AutoPaySeconds * 1000).ContinueWith(t =>
                {
                    if (settings.Declines(invoice.Amount)) Cancel(invoice.Id, "Отклонено плательщиком");
                    else Pay(invoice.Id, null, out _);
                });
            }
            return invoice;
        }

        public QrInvoice Get(string id)
        {
            if (id == null || !invoices.TryGetValue(id, out var invoice)) return null;
            lock (invoice)
            {
                if (invoice.IsPending && invoice.Expires != null && invoice.Expires < DateTime.Now)
                {
                    invoice.Status = "expired";
                    invoice.Reason = "Срок действия счёта истёк";
                    Log.Write(invoice.Provider, $"invoice {id} expired");
                }
            }
            return invoice;
        }

        public QrInvoice Find(Func<QrInvoice, bool> match) => invoices.Values.Where(match).OrderByDescending(i => i.Created).FirstOrDefault();

        /// <summary>
        /// "last" names the newest pending invoice of the provider, so a run can pay without
        /// reading the QR.
        /// </summary>
        public QrInvoice Resolve(string provider, string id) =>
            id == "last" ? Find(i => i.Provider == provider && Get(i.Id).IsPending) : Get(id) is { } i2 && i2.Provider == provider ? i2 : null;

        /// <summary>
        /// Pays the invoice in full, or with the given amount (required for an open amount).
        /// Reusable invoices take any number of payments and stay pending.
        /// </summary>
        public bool Pay(string id, long? amount, out string error)
        {
            error = null;
            var invoice = Get(id);
            if (invoice == null) { error = "счёт не найден"; return false; }
            lock (invoice)
            {
                if (!invoice.IsPending) { error = $"счёт уже {invoice.Status}"; return false; }
                long paid = amount ?? invoice.Amount;
                if (paid <= 0) { error = "укажите сумму оплаты (?amount=12.50)"; return false; }
                invoice.Paid += paid;
                invoice.Payments++;
                invoice.PaidAt = DateTime.Now;
                invoice.PayerTransactionId = NextNumber().ToString(CultureInfo.InvariantCulture);
                if (!invoice.Reusable) invoice.Status = "paid";
                Log.Write(invoice.Provider, $"invoice {id} paid {Money.Text(paid)}");
                return true;
            }
        }

        public bool Cancel(string id, string reason)
        {
            var invoice = Get(id);
            if (invoice == null) return false;
            lock (invoice)
            {
                if (!invoice.IsPending) return false;
                invoice.Status = "cancelled";
                invoice.Reason = reason;
                Log.Write(invoice.Provider, $"invoice {id} cancelled: {reason}");
                return true;
            }
        }

        public IEnumerable<QrInvoice> All(string provider) => invoices.Values.Where(i => i.Provider == provider).OrderBy(i => i.Created);
    }

    /// <summary>
    /// A card operation in a terminal's journal: a sale, a refund or a cash-out.
    /// </summary>
    public class CardTx
    {
        public string Id;
        public string Rrn;
        public string AuthCode;
        public string Kind;
        public long Amount;
        public long Refunded;
        public bool Reversed;
        public int Shift;
        public DateTime Time = DateTime.Now;
        public CardTx Parent;
        public JObject Extra = new();

        public long Remaining => Reversed ? 0 : Amount - Refunded;
    }

    /// <summary>
    /// The journal of one terminal: approves or declines by the decline rule, keeps the sales for
    /// reversals and refunds, and sums them up at shift close.
    /// </summary>
    public class Ledger
    {
        public const string Pan = "4169 58** **** 3047";
        public const string Aid = "A0000000031010";
        private readonly List<CardTx> journal = new();
        private readonly Settings settings;
        private readonly string provider;
        private long sequence;

        public Ledger(string provider, Settings settings, string terminalId)
        {
            this.provider = provider;
            this.settings = settings;
            TerminalId = terminalId;
            sequence = DateTime.Now.Ticks / TimeSpan.TicksPerSecond % 10000 * 100;
        }

        public string TerminalId { get; }
        public int Shift { get; private set; } = 1;

        private CardTx Add(string kind, long amount, CardTx parent)
        {
            long n = Interlocked.Increment(ref sequence);
            var tx = new CardTx
            {
                Id = n.ToString("D8", CultureInfo.InvariantCulture),
                Rrn = DateTime.Now.ToString("yyMMdd", CultureInfo.InvariantCulture) + n.ToString("D6", CultureInfo.InvariantCulture),
                AuthCode = (n * 7919 % 1000000).ToString("D6", CultureInfo.InvariantCulture),
                Kind = kind,
                Amount = amount,
                Shift = Shift,
                Parent = parent
            };
            journal.Add(tx);
            return tx;
        }

        /// <summary>A sale or cash-out; null with the decline text when the rule declines it.</summary>
        public CardTx Sale(long amount, out string error, string kind = "sale")
        {
            lock (journal)
            {
                error = null;
                if (amount <= 0) { error = "Неверная сумма"; return null; }
                if (settings.Declines(amount))
                {
                    error = $"Отказано банком: сумма {Money.Text(amount)} отклонена";
                    Log.Write(provider, $"{kind} {Money.Text(amount)} declined");
                    return null;
                }
                var tx = Add(kind, amount, null);
                Log.Write(provider, $"{kind} {Money.Text(amount)} approved, id {tx.Id}, RRN {tx.Rrn}");
                return tx;
            }
        }

        public CardTx Refund(CardTx parent, long amount, out string error)
        {
            lock (journal)
            {
                error = null;
                if (parent == null) { error = "Исходная операция не найдена"; return null; }
                if (amount <= 0) { error = "Неверная сумма возврата"; return null; }
                if (amount > parent.Remaining) { error = $"Сумма возврата {Money.Text(amount)} больше остатка {Money.Text(parent.Remaining)}"; return null; }
                parent.Refunded += amount;
                var tx = Add("refund", amount, parent);
                Log.Write(provider, $"refund {Money.Text(amount)} of {parent.Id}, id {tx.Id}, RRN {tx.Rrn}");
                return tx;
            }
        }

        /// <summary>
        /// Cancels a whole operation of the open shift that has no refunds; amount, when given,
        /// must be the full amount.
        /// </summary>
        public CardTx Reverse(CardTx parent, long? amount, out string error)
        {
            lock (journal)
            {
                error = null;
                if (parent == null) { error = "Исходная операция не найдена"; return null; }
                if (parent.Reversed) { error = "Операция уже отменена"; return null; }
                if (parent.Shift != Shift) { error = "Отмена возможна только в смене операции"; return null; }
                if (parent.Refunded > 0) { error = "По операции уже был возврат"; return null; }
                if (amount != null && amount != parent.Amount) { error = $"Отмена возможна только на полную сумму {Money.Text(parent.Amount)}"; return null; }
                parent.Reversed = true;
                var tx = Add("reversal", parent.Amount, parent);
                Log.Write(provider, $"reversal of {parent.Id} ({Money.Text(parent.Amount)}), id {tx.Id}");
                return tx;
            }
        }

        public CardTx Find(Func<CardTx, bool> match)
        {
            lock (journal) return journal.LastOrDefault(match);
        }

        public class Totals
        {
            public int Shift;
            public int SaleCount, RefundCount, CashOutCount;
            public long SaleSum, RefundSum, CashOutSum;

            public string Text(string newLine = "\n") =>
                string.Join(newLine,
                    $"Смена: {Shift}",
                    $"Оплаты: {SaleCount} на {Money.Text(SaleSum)}",
                    $"Возвраты: {RefundCount} на {Money.Text(RefundSum)}",
                    $"Итого: {Money.Text(SaleSum - RefundSum)}");
        }

        /// <summary>Sales (less reversed ones), refunds and reversals of the open shift.</summary>
        public Totals Sum()
        {
            lock (journal)
            {
                var t = new Totals { Shift = Shift };
                foreach (var tx in journal.Where(x => x.Shift == Shift))
                {
                    switch (tx.Kind)
                    {
                        case "sale": if (!tx.Reversed) { t.SaleCount++; t.SaleSum += tx.Amount; } break;
                        case "cashout": if (!tx.Reversed) { t.CashOutCount++; t.CashOutSum += tx.Amount; } break;
                        case "refund": t.RefundCount++; t.RefundSum += tx.Amount; break;
                    }
                }
                return t;
            }
        }

        public Totals CloseShift()
        {
            lock (journal)
            {
                var totals = Sum();
                Log.Write(provider, $"shift {Shift} closed: {totals.Text("; ")}");
                Shift++;
                return totals;
            }
        }

        /// <summary>Card slip lines "Label: value".</summary>
        public string Slip(CardTx tx, string title)
        {
            return string.Join("\n",
                title,
                $"Терминал: {TerminalId}",
                $"Дата и время: {tx.Time:dd.MM.yyyy HH:mm:ss}",
                $"Карта: {Pan}",
                $"Сумма: {Money.Text(tx.Amount)}",
                $"RRN: {tx.Rrn}",
                $"Код авторизации: {tx.AuthCode}",
                "Статус платежа: Одобрено");
        }
    }

    /// <summary>
    /// An operation that a terminal needs some time for. It is decided when first polled after
    /// it is due, unless it was cancelled first.
    /// </summary>
    public class Operation
    {
        public string Id;
        public DateTime Due;
        public Func<Operation, bool> Work;
        public string State = "wait";
        public string Message;
        public CardTx Tx;
        public JObject Result = new();
        public object Tag;

        public string Poll()
        {
            lock (this)
            {
                if (State == "wait" && DateTime.Now >= Due)
                {
                    bool ok;
                    try { ok = Work(this); }
                    catch (Exception e) { ok = false; Message = e.Message; }
                    State = ok ? "success" : "declined";
                }
                return State;
            }
        }

        public bool Cancel(string reason)
        {
            lock (this)
            {
                if (State != "wait") return false;
                State = "cancelled";
                Message = reason;
                return true;
            }
        }

        /// <summary>Blocks until the operation is decided or cancelled.</summary>
        public string WaitDone(int maxSeconds = 600)
        {
            var until = DateTime.Now.AddSeconds(maxSeconds);
            while (Poll() == "wait" && DateTime.Now < until) Thread.Sleep(50);
            return State;
        }
    }

    public class Operations
    {
        private readonly ConcurrentDictionary<string, Operation> items = new();
        private readonly Settings settings;

        public Operations(Settings settings)
        {
            this.settings = settings;
        }

        public Operation Start(string id, Func<Operation, bool> work, object tag = null)
        {
            var op = new Operation { Id = id, Due = DateTime.Now.AddMilliseconds(settings.TerminalDelayMs), Work = work, Tag = tag };
            items[id] = op;
            return op;
        }

        public Operation Get(string id) => id != null && items.TryGetValue(id, out var op) ? op : null;

        public bool Exists(string id) => id != null && items.ContainsKey(id);

        public int CancelPending(string reason) => items.Values.Count(op => op.Cancel(reason));
    }

    /// <summary>
    /// A request as the hosts see it: the path without query, the query, the body and its JSON.
    /// </summary>
    public class Request
    {
        private readonly HttpListenerContext context;
        private JObject json;

        public Request(HttpListenerContext context)
        {
            this.context = context;
            Method = context.Request.HttpMethod;
            Path = context.Request.Url!.AbsolutePath.TrimEnd('/');
            Query = context.Request.QueryString;
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            Body = reader.ReadToEnd();
        }

        public string Method { get; }
        public string Path { get; }
        public System.Collections.Specialized.NameValueCollection Query { get; }
        public string Body { get; }
        public string Header(string name) => context.Request.Headers[name];
        public HttpListenerContext Context => context;

        /// <summary>The body as a JSON object; an empty body is an empty object.</summary>
        public JObject Json => json ??= string.IsNullOrWhiteSpace(Body) ? new JObject() : JObject.Parse(Body);

        public bool Ends(string tail) => Path.EndsWith(tail, StringComparison.OrdinalIgnoreCase);

        public void Reply(int status, JToken body)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }

        public void Reply(JToken body) => Reply(200, body);
    }

    /// <summary>
    /// An HTTP provider on its own 127.0.0.1 port. Requests are logged and served in parallel;
    /// a handler error answers 500 with the message.
    /// </summary>
    public abstract class HttpHost
    {
        protected readonly string name;
        protected readonly int port;
        protected readonly Settings settings;
        private HttpListener listener;

        protected HttpHost(string name, int port, Settings settings)
        {
            this.name = name;
            this.port = port;
            this.settings = settings;
        }

        public string BaseUrl => $"http://127.0.0.1:{port}";

        public virtual void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { break; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true, Name = name }.Start();
            Log.Write(name, $"listening on {BaseUrl}/");
        }

        private void Handle(HttpListenerContext context)
        {
            Request request = null;
            try
            {
                if (HandleRaw(context)) return;
                request = new Request(context);
                if (!IsQuiet(request)) Log.Write(name, $"{request.Method} {context.Request.Url!.PathAndQuery} {Shorten(request.Body)}");
                Serve(request);
            }
            catch (Exception e)
            {
                Log.Write(name, "error: " + e.Message);
                try { (request ?? new Request(context)).Reply(500, new JObject { ["message"] = e.Message }); } catch { }
            }
        }

        private static string Shorten(string text)
        {
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\s*\n\s*", " ");
            return text.Length > 300 ? text.Substring(0, 300) + "…" : text;
        }

        /// <summary>Lets a host take a request before it is read, e.g. a WebSocket upgrade.</summary>
        protected virtual bool HandleRaw(HttpListenerContext context) => false;

        /// <summary>Status polls are not logged.</summary>
        protected virtual bool IsQuiet(Request request) => false;

        protected abstract void Serve(Request request);
    }

    /// <summary>
    /// A QR provider: its own API plus the customer's phone at /_test/pay/{id}[?amount=12.50],
    /// /_test/cancel/{id} ({id} may be "last") and the list at /_test/invoices.
    /// </summary>
    public abstract class QrHost : HttpHost
    {
        protected readonly QrBook book;

        protected QrHost(string name, int port, Settings settings, QrBook book) : base(name, port, settings)
        {
            this.book = book;
        }

        /// <summary>What the QR code holds: the stand-in's own pay link for the invoice.</summary>
        protected string PayLink(string id) => $"{BaseUrl}/_test/pay/{id}";

        protected override void Serve(Request request)
        {
            if (request.Path.StartsWith("/_test/", StringComparison.OrdinalIgnoreCase))
            {
                ServeTest(request);
                return;
            }
            ServeApi(request);
        }

        private void ServeTest(Request request)
        {
            var parts = request.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2 && parts[1] == "invoices")
            {
                request.Reply(new JArray(book.All(name).Select(i => book.Get(i.Id)).Select(i => new JObject
                {
                    ["id"] = i.Id, ["amount"] = Money.ToSoms(i.Amount), ["status"] = i.Status, ["paid"] = Money.ToSoms(i.Paid),
                    ["reusable"] = i.Reusable, ["reason"] = i.Reason
                })));
                return;
            }
            if (parts.Length != 3) { request.Reply(404, new JObject { ["message"] = "use /_test/pay/{id}, /_test/cancel/{id} or /_test/invoices" }); return; }
            var invoice = book.Resolve(name, parts[2]);
            if (invoice == null) { request.Reply(404, new JObject { ["message"] = $"счёт {parts[2]} не найден" }); return; }
            switch (parts[1])
            {
                case "pay":
                    long? amount = null;
                    if (request.Query["amount"] is { } a)
                    {
                        if (!Money.TryParseSoms(a, out var soms)) { request.Reply(400, new JObject { ["message"] = "неверная сумма" }); return; }
                        amount = Money.ToMinor(soms);
                    }
                    if (!book.Pay(invoice.Id, amount, out var error)) { request.Reply(409, new JObject { ["message"] = error }); return; }
                    break;
                case "cancel":
                    if (!book.Cancel(invoice.Id, request.Query["reason"] ?? "Отклонено плательщиком")) { request.Reply(409, new JObject { ["message"] = $"счёт уже {invoice.Status}" }); return; }
                    break;
                default:
                    request.Reply(404, new JObject { ["message"] = "use pay or cancel" });
                    return;
            }
            request.Reply(new JObject { ["id"] = invoice.Id, ["status"] = invoice.Status, ["paid"] = Money.ToSoms(invoice.Paid) });
        }

        protected abstract void ServeApi(Request request);
    }

    /// <summary>
    /// A QR code of the text as a base64 PNG (8-bit greyscale), for providers that send a
    /// picture.
    /// </summary>
    public static class QrImage
    {
        public static string Base64Png(string text, int size = 300)
        {
            var matrix = new ZXing.QrCode.QRCodeWriter().encode(text, ZXing.BarcodeFormat.QR_CODE, size, size);
            int width = matrix.Width, height = matrix.Height;
            var raw = new byte[(width + 1) * height];
            for (int y = 0; y < height; y++)
            {
                raw[y * (width + 1)] = 0; // filter type None
                for (int x = 0; x < width; x++) raw[y * (width + 1) + 1 + x] = matrix[x, y] ? (byte)0 : (byte)255;
            }
            using var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var header = new byte[13];
            WriteBE(header, 0, width);
            WriteBE(header, 4, height);
            header[8] = 8; // bit depth
            header[9] = 0; // greyscale
            Chunk(png, "IHDR", header);
            using (var deflated = new MemoryStream())
            {
                using (var z = new ZLibStream(deflated, CompressionLevel.Optimal, true)) z.Write(raw);
                Chunk(png, "IDAT", deflated.ToArray());
            }
            Chunk(png, "IEND", Array.Empty<byte>());
            return Convert.ToBase64String(png.ToArray());
        }

        private static void WriteBE(byte[] target, int offset, int value)
        {
            target[offset] = (byte)(value >> 24);
            target[offset + 1] = (byte)(value >> 16);
            target[offset + 2] = (byte)(value >> 8);
            target[offset + 3] = (byte)value;
        }

        private static void Chunk(Stream stream, string type, byte[] data)
        {
            var head = new byte[8];
            WriteBE(head, 0, data.Length);
            Encoding.ASCII.GetBytes(type).CopyTo(head, 4);
            stream.Write(head);
            stream.Write(data);
            uint crc = Crc32(head.AsSpan(4), 0xFFFFFFFF);
            crc = Crc32(data, crc) ^ 0xFFFFFFFF;
            var tail = new byte[4];
            WriteBE(tail, 0, (int)crc);
            stream.Write(tail);
        }

        private static uint Crc32(ReadOnlySpan<byte> data, uint crc)
        {
            foreach (var b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return crc;
        }
    }
}
