// Stand-in for the QR payment providers (see Program.cs): each creates an invoice or order whose
// QR holds the stand-in's own pay link, reports its status as the provider's API does, and lets
// the invoice be cancelled. The customer's side is QrHost's /_test endpoints.
using System.Collections.Concurrent;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Payments
{
    /// <summary>
    /// The external QR service of BaseExternalPaymentService (types finik, optima_qr, demir_qr):
    /// one POST address, the command in "action".
    /// </summary>
    public class ExternalQrHost : QrHost
    {
        public ExternalQrHost(int port, Settings settings, QrBook book) : base("external", port, settings, book) { }

        protected override bool IsQuiet(Request request) => request.Body.Contains("\"getPaymentStatus\"");

        private static JObject Fail(string error) => new() { ["success"] = false, ["error"] = error };

        private JObject Transaction(QrInvoice q)
        {
            string status = q.Status switch { "pending" => "EXECUTING", "paid" => "SUCCESS", _ => "FAILED" };
            return new JObject
            {
                ["id"] = q.Id,
                ["type"] = q.Extra.Value<string>("type"),
                ["paymentSystemId"] = q.Extra.Value<string>("paymentSystemId"),
                ["title"] = q.Extra.Value<string>("type"),
                ["date"] = new DateTimeOffset(q.PaidAt ?? q.Created).ToUnixTimeSeconds(),
                ["status"] = status,
                ["reason"] = q.Reason,
                ["amountPaid"] = Money.ToSoms(q.Paid),
                ["receipt"] = q.Status == "paid" ? $"ID {q.Extra.Value<string>("type")}\t{q.PayerTransactionId}" : null,
                ["transactionData"] = new JObject { ["payerTransactionId"] = q.PayerTransactionId }
            };
        }

        protected override void ServeApi(Request request)
        {
            var json = request.Json;
            switch (json.Value<string>("action"))
            {
                case "createQr":
                {
                    if (json["invoice"] is not JObject invoice) { request.Reply(Fail("Нет счёта")); return; }
                    string type = json.Value<string>("type");
                    if (string.IsNullOrEmpty(type)) { request.Reply(Fail("Не указан тип платёжной системы")); return; }
                    if (!Money.TryParseSoms(invoice["amount"], out var soms) || soms <= 0) { request.Reply(Fail("Неверная сумма счёта")); return; }
                    int ttl = invoice.Value<int?>("ttlInSeconds") ?? 0;
                    var q = book.Create(name, Guid.NewGuid().ToString(), Money.ToMinor(soms), ttl, false);
                    q.Extra["type"] = type;
                    q.Extra["paymentSystemId"] = invoice.Value<string>("type") ?? type;
                    var result = (JObject)invoice.DeepClone();
                    result["qr"] = PayLink(q.Id);
                    result["transactions"] = new JArray(Transaction(q));
                    request.Reply(new JObject { ["success"] = true, ["invoice"] = result });
                    return;
                }
                case "getPaymentStatus":
                case "cancelQr":
                {
                    string id = (json["transaction"] as JObject)?.Value<string>("id");
                    var q = book.Get(id);
                    if (q == null || q.Provider != name) { request.Reply(Fail($"Транзакция {id} не найдена")); return; }
                    if (json.Value<string>("action") == "cancelQr" && !book.Cancel(q.Id, "Отменено кассой") && q.Status == "paid")
                    {
                        request.Reply(Fail("Транзакция уже оплачена"));
                        return;
                    }
                    request.Reply(new JObject { ["success"] = true, ["transaction"] = Transaction(q) });
                    return;
                }
                default:
                    request.Reply(Fail("Неизвестное действие " + json.Value<string>("action")));
                    return;
            }
        }
    }

    /// <summary>
    /// MKassa partners API (type mkassa_qr): one-time payments and static QRs, their status and
    /// cancellation. Accepts "Authorization: api-key KEY" or a bearer token from its login.
    /// </summary>
    public class MkassaQrHost : QrHost
    {
        private readonly ConcurrentDictionary<string, string> accessTokens = new();
        private readonly ConcurrentDictionary<string, string> refreshTokens = new();

        public MkassaQrHost(int port, Settings settings, QrBook book) : base("mkassa_qr", port, settings, book) { }

        protected override bool IsQuiet(Request request) => request.Method == "GET";

        private void IssueTokens(Request request, string login)
        {
            string access = Guid.NewGuid().ToString("N"), refresh = Guid.NewGuid().ToString("N");
            accessTokens[access] = login;
            refreshTokens[refresh] = login;
            request.Reply(new JObject { ["access"] = access, ["refresh"] = refresh });
        }

        private bool Authorized(Request request)
        {
            string auth = request.Header("Authorization") ?? "";
            // Any non-empty api-key is accepted here, whereas the real service checks that the key
            // belongs to a partner.
            if (auth.StartsWith("api-key ", StringComparison.OrdinalIgnoreCase)) return auth.Substring(8).Trim().Length > 0;
            if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return accessTokens.ContainsKey(auth.Substring(7).Trim());
            return false;
        }

        /// <summary>A static QR that took a payment reads PAID while it stays open for more.</summary>
        private static string Status(QrInvoice q) => q.Payments > 0 ? "PAID" : q.Status switch
        {
            "pending" => "WAITING",
            "cancelled" => "CANCELED",
            _ => "EXPIRED"
        };

        protected override void ServeApi(Request request)
        {
            var json = request.Json;
            if (request.Ends("partners/token/login"))
            {
                string login = json.Value<string>("login"), password = json.Value<string>("password");
                // Any non-empty login and password get tokens in this stub, whereas the real login
                // rejects unknown credentials.
                if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(password)) { request.Reply(401, new JObject { ["message"] = "Неверный логин или пароль" }); return; }
                IssueTokens(request, login);
                return;
            }
            if (request.Ends("partners/token/refresh"))
            {
                if (!refreshTokens.TryRemove(json.Value<string>("refresh") ?? "", out var login)) { request.Reply(401, new JObject { ["message"] = "Токен недействителен" }); return; }
                IssueTokens(request, login);
                return;
            }
            if (!Authorized(request)) { request.Reply(401, new JObject { ["message"] = "Учётные данные не предоставлены" }); return; }

            bool isStatic = request.Ends("partners/qr-static/create_static_qr");
            if (isStatic || request.Ends("partners/transactions/init_payment"))
            {
                if (!Money.TryParseMinor(json["amount"], out long amount) || amount <= 0) { request.Reply(400, new JObject { ["message"] = "Сумма должна быть больше нуля" }); return; }
                var q = book.Create(name, book.NextNumber().ToString(CultureInfo.InvariantCulture), amount, 0, isStatic);
                q.Extra["metadata"] = json["metadata"]?.DeepClone();
                var reply = new JObject { ["id"] = long.Parse(q.Id, CultureInfo.InvariantCulture), ["amount"] = amount, ["status"] = "INITED" };
                reply[isStatic ? "static_qr_link" : "payment_token"] = PayLink(q.Id);
                request.Reply(201, reply);
                return;
            }
            var match = System.Text.RegularExpressions.Regex.Match(request.Path, @"partners/transactions/([^/]+)(/cancel)?$");
            if (!match.Success) { request.Reply(404, new JObject { ["message"] = "Не найдено" }); return; }
            var invoice = book.Get(match.Groups[1].Value);
            if (invoice == null || invoice.Provider != name) { request.Reply(404, new JObject { ["message"] = "Транзакция не найдена" }); return; }
            if (match.Groups[2].Success)
            {
                if (request.Method != "PUT") { request.Reply(405, new JObject { ["message"] = "Метод не разрешён" }); return; }
                if (!book.Cancel(invoice.Id, "Отменено кассой") && invoice.Status == "paid") { request.Reply(400, new JObject { ["message"] = "Транзакция уже оплачена" }); return; }
            }
            request.Reply(new JObject { ["id"] = long.Parse(invoice.Id, CultureInfo.InvariantCulture), ["amount"] = invoice.Amount, ["paid_amount"] = invoice.Paid, ["status"] = Status(invoice) });
        }
    }

    /// <summary>
    /// O!Dengi JSON API (type odengi): one POST address, the command in "cmd", the answer in
    /// "data". The signature is required but not checked.
    /// </summary>
    public class ODengiHost : QrHost
    {
        public ODengiHost(int port, Settings settings, QrBook book) : base("odengi", port, settings, book) { }

        protected override bool IsQuiet(Request request) => request.Body.Contains("\"statusPayment\"");

        private static JObject Error(string code, string desc) => new() { ["data"] = new JObject { ["error"] = code, ["desc"] = desc } };

        protected override void ServeApi(Request request)
        {
            var json = request.Json;
            var data = json["data"] as JObject ?? new JObject();
            if (string.IsNullOrEmpty(json.Value<string>("sid")) || string.IsNullOrEmpty(json.Value<string>("hash")))
            {
                request.Reply(Error("1", "Неверный идентификатор или подпись"));
                return;
            }
            switch (json.Value<string>("cmd"))
            {
                case "createInvoice":
                {
                    string orderId = data.Value<string>("order_id");
                    if (string.IsNullOrEmpty(orderId) || string.IsNullOrEmpty(data.Value<string>("desc"))) { request.Reply(Error("2", "Не указан order_id или desc")); return; }
                    long amount = 0;
                    if (data["amount"] is { Type: not JTokenType.Null } a && (!Money.TryParseMinor(a, out amount) || amount <= 0)) { request.Reply(Error("3", "Неверная сумма")); return; }
                    // The same order gets the same invoice, so a repeated request creates no second one.
                    var q = book.Find(i => i.Provider == name && i.Extra.Value<string>("order_id") == orderId);
                    if (q == null)
                    {
                        int ttl = 0;
                        if (DateTime.TryParseExact(data.Value<string>("date_life") ?? "", "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var life))
                            ttl = Math.Max(1, (int)(life - DateTime.Now).TotalSeconds);
                        q = book.Create(name, book.NextNumber().ToString(CultureInfo.InvariantCulture), amount, ttl, data.Value<int?>("long_term") == 1);
                        q.Extra["order_id"] = orderId;
                        q.Extra["desc"] = data.Value<string>("desc");
                    }
                    request.Reply(new JObject { ["data"] = new JObject { ["invoice_id"] = q.Id, ["order_id"] = orderId, ["qr_url"] = PayLink(q.Id) } });
                    return;
                }
                case "statusPayment":
                {
                    string id = data.Value<string>("invoice_id");
                    var q = book.Get(id);
                    if (q == null || q.Provider != name) { request.Reply(Error("4", $"Счёт {id} не найден")); return; }
                    string status = q.Status switch { "pending" => "PROCESSING", "paid" => "APPROVED", _ => "FAILED" };
                    var payments = new JArray();
                    if (q.Payments > 0) payments.Add(new JObject { ["trans_id"] = q.PayerTransactionId, ["status"] = "APPROVED", ["amount"] = q.Paid.ToString(CultureInfo.InvariantCulture) });
                    request.Reply(new JObject { ["data"] = new JObject { ["invoice_id"] = q.Id, ["order_id"] = q.Extra.Value<string>("order_id"), ["status"] = status, ["desc"] = q.Reason, ["payments"] = payments } });
                    return;
                }
                case "invoiceCancel":
                {
                    string id = data.Value<string>("invoice_id");
                    var q = book.Get(id);
                    if (q == null || q.Provider != name) { request.Reply(Error("4", $"Счёт {id} не найден")); return; }
                    if (!book.Cancel(q.Id, "Отменено кассой") && q.Status == "paid") { request.Reply(Error("5", "Счёт уже оплачен")); return; }
                    request.Reply(new JObject { ["data"] = new JObject { ["invoice_id"] = q.Id, ["status"] = "CANCELED" } });
                    return;
                }
                default:
                    request.Reply(Error("9", "Неизвестная команда " + json.Value<string>("cmd")));
                    return;
            }
        }
    }

    /// <summary>
    /// Optima business API (type optima_qr2): QR by account (v1) or by sale point (v2), and the
    /// transaction's status. Needs a non-empty X-API-KEY.
    /// </summary>
    public class OptimaQrHost : QrHost
    {
        public OptimaQrHost(int port, Settings settings, QrBook book) : base("optima_qr2", port, settings, book) { }

        protected override bool IsQuiet(Request request) => request.Method == "GET";

        protected override void ServeApi(Request request)
        {
            // Any non-empty X-API-KEY passes in this stub, whereas the real service checks the key
            // itself.
            if (string.IsNullOrWhiteSpace(request.Header("X-API-KEY"))) { request.Reply(401, new JObject { ["error"] = "Неверный API-ключ" }); return; }
            var json = request.Json;
            bool v1 = request.Ends("v1/generate/qr"), v2 = request.Ends("v2/generate/qr");
            if (v1 || v2)
            {
                if (v1 && string.IsNullOrEmpty(json.Value<string>("account"))) { request.Reply(400, new JObject { ["error"] = "Не указан счёт" }); return; }
                if (v2 && ((json["requisite"] as JObject)?.Value<long?>("salePointCode") ?? 0) <= 0) { request.Reply(400, new JObject { ["error"] = "Не указана точка продаж" }); return; }
                if (!Money.TryParseSoms(json["sum"], out var soms) || soms <= 0) { request.Reply(400, new JObject { ["error"] = "Неверная сумма" }); return; }
                var q = book.Create(name, Guid.NewGuid().ToString(), Money.ToMinor(soms), 0, false);
                q.Extra["note"] = json.Value<string>("note");
                string link = PayLink(q.Id);
                request.Reply(new JObject { ["qrUrl"] = link, ["qrBase64"] = QrImage.Base64Png(link, json.Value<int?>("qrSize") ?? 300), ["transactionId"] = q.Id });
                return;
            }
            var match = System.Text.RegularExpressions.Regex.Match(request.Path, @"v1/get-qr-transaction-info/([^/]+)$");
            var invoice = match.Success ? book.Get(match.Groups[1].Value) : null;
            if (invoice == null || invoice.Provider != name) { request.Reply(404, new JObject { ["error"] = "Транзакция не найдена" }); return; }
            string status = invoice.Status switch { "pending" => "CREATED", "paid" => "PROCESSED", _ => "ERROR" };
            request.Reply(new JObject { ["transactionId"] = invoice.Id, ["status"] = status, ["sum"] = Money.ToSoms(invoice.Paid), ["note"] = invoice.Extra.Value<string>("note") });
        }
    }

    /// <summary>
    /// SLK bank QR service (type slk): generate and checkstatus. A non-empty "message" is its
    /// error.
    /// </summary>
    public class SlkHost : QrHost
    {
        public SlkHost(int port, Settings settings, QrBook book) : base("slk", port, settings, book) { }

        protected override bool IsQuiet(Request request) => request.Ends("checkstatus");

        protected override void ServeApi(Request request)
        {
            var json = request.Json;
            if (string.IsNullOrEmpty(json.Value<string>("LS")) || string.IsNullOrEmpty(json.Value<string>("bank")))
            {
                request.Reply(new JObject { ["message"] = "Не указан лицевой счёт или банк" });
                return;
            }
            if (request.Ends("generate"))
            {
                if (!Money.TryParseSoms(json["amount"], out var soms) || soms <= 0) { request.Reply(new JObject { ["message"] = "Неверная сумма" }); return; }
                var q = book.Create(name, Guid.NewGuid().ToString("N"), Money.ToMinor(soms), 0, false);
                q.Extra["LS"] = json.Value<string>("LS");
                q.Extra["bank"] = json.Value<string>("bank");
                request.Reply(new JObject { ["qrTransactionId"] = q.Id, ["urlLink"] = PayLink(q.Id) });
                return;
            }
            if (request.Ends("checkstatus"))
            {
                var q = book.Get(json.Value<string>("transactionId"));
                if (q == null || q.Provider != name || q.Extra.Value<string>("LS") != json.Value<string>("LS")) { request.Reply(new JObject { ["message"] = "Транзакция не найдена" }); return; }
                var reply = new JObject { ["status"] = q.Status switch { "pending" => "NEW", "paid" => "SUCCESS", "cancelled" => "CANCELED", _ => "EXPIRED" } };
                if (q.Status == "paid") reply["amount"] = Money.Text(q.Paid);
                request.Reply(reply);
                return;
            }
            request.Reply(404, new JObject { ["message"] = "Не найдено" });
        }
    }

    /// <summary>
    /// Zero Pay partner API (type zeropay): login and refresh, orders and their status. Orders
    /// need a bearer token from the login and the partner id of the path.
    /// </summary>
    public class ZeroPayHost : QrHost
    {
        private readonly ConcurrentDictionary<string, string> accessTokens = new();
        private readonly ConcurrentDictionary<string, string> refreshTokens = new();

        public ZeroPayHost(int port, Settings settings, QrBook book) : base("zeropay", port, settings, book) { }

        protected override bool IsQuiet(Request request) => request.Ends("/status");

        private void IssueTokens(Request request, string user)
        {
            string access = Guid.NewGuid().ToString("N"), refresh = Guid.NewGuid().ToString("N");
            accessTokens[access] = user;
            refreshTokens[refresh] = user;
            request.Reply(new JObject { ["access_token"] = access, ["refresh_token"] = refresh, ["token_type"] = "bearer" });
        }

        protected override void ServeApi(Request request)
        {
            var json = request.Json;
            if (request.Path == "/auth/login")
            {
                string user = json.Value<string>("name");
                // Any non-empty name and password are accepted here, whereas the real login checks
                // them against a partner account.
                if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(json.Value<string>("password"))) { request.Reply(401, new JObject { ["detail"] = "Неверное имя или пароль" }); return; }
                IssueTokens(request, user);
                return;
            }
            if (request.Path == "/auth/refresh")
            {
                if (!refreshTokens.TryRemove(json.Value<string>("refresh_token") ?? "", out var user)) { request.Reply(401, new JObject { ["detail"] = "Токен обновления недействителен" }); return; }
                IssueTokens(request, user);
                return;
            }
            string auth = request.Header("Authorization") ?? "";
            if (!auth.StartsWith("Bearer ") || !accessTokens.ContainsKey(auth.Substring(7))) { request.Reply(401, new JObject { ["detail"] = "Not authenticated" }); return; }

            var order = System.Text.RegularExpressions.Regex.Match(request.Path, @"^/partner/([^/]+)/order$");
            if (order.Success && request.Method == "POST")
            {
                if (json.Value<string>("partner_id") != order.Groups[1].Value) { request.Reply(403, new JObject { ["detail"] = "partner_id не совпадает с адресом" }); return; }
                var errors = new JArray();
                if (!Money.TryParseMinor(json["amount"], out long amount) || amount <= 0) errors.Add(new JObject { ["loc"] = new JArray("body", "amount"), ["msg"] = "amount должен быть больше нуля" });
                if (string.IsNullOrEmpty(json.Value<string>("partner_order_id"))) errors.Add(new JObject { ["loc"] = new JArray("body", "partner_order_id"), ["msg"] = "partner_order_id обязателен" });
                if (errors.Count > 0) { request.Reply(422, new JObject { ["detail"] = errors }); return; }
                int minutes = json.Value<int?>("qr_lifetime") ?? 0;
                var q = book.Create(name, Guid.NewGuid().ToString(), amount, minutes * 60, false);
                q.Extra["partner_id"] = order.Groups[1].Value;
                q.Extra["partner_order_id"] = json.Value<string>("partner_order_id");
                request.Reply(new JObject { ["order_id"] = q.Id, ["status"] = "DRAFT", ["qr_code"] = QrImage.Base64Png(PayLink(q.Id)) });
                return;
            }
            var status = System.Text.RegularExpressions.Regex.Match(request.Path, @"^/partner/([^/]+)/order/([^/]+)/status$");
            if (status.Success)
            {
                var q = book.Get(status.Groups[2].Value);
                if (q == null || q.Provider != name || q.Extra.Value<string>("partner_id") != status.Groups[1].Value) { request.Reply(404, new JObject { ["detail"] = "Заказ не найден" }); return; }
                request.Reply(new JObject
                {
                    ["order_id"] = q.Id,
                    ["status"] = q.Status switch { "pending" => "DRAFT", "paid" => "DONE", "cancelled" => "CANCELED", _ => "EXPIRED" }
                });
                return;
            }
            request.Reply(404, new JObject { ["detail"] = "Not Found" });
        }
    }
}
