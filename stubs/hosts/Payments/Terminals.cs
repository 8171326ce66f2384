// Stand-in for the banks' card terminal services (see Program.cs): each approves or declines the
// amount it is sent by the decline rule, keeps its operations in a journal for reversals, refunds
// and the shift close, and answers in its provider's shape.
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Payments
{
    /// <summary>
    /// MKassa bank terminal service (type mkassa): create-payment then check_payment_status,
    /// reversal (full or partial), cash_out and end_work. Any "code" other than 200 is an error.
    /// </summary>
    public class MkassaTerminalHost : HttpHost
    {
        private readonly Ledger ledger;
        private readonly Operations operations;
        private long sequence = DateTime.Now.Ticks / TimeSpan.TicksPerSecond % 100000 * 100;

        public MkassaTerminalHost(int port, Settings settings) : base("mkassa", port, settings)
        {
            ledger = new Ledger(name, settings, "MK000101");
            operations = new Operations(settings);
        }

        protected override bool IsQuiet(Request request) => request.Ends("check_payment_status");

        private static JObject Error(int code, string message) => new() { ["code"] = code, ["message"] = message };

        private static string Receipt(CardTx tx, string title) => string.Join("\n",
            title,
            "Статус платежа: Успешно",
            $"Сумма: {Money.Text(tx.Amount)}",
            $"Дата и время: {tx.Time:dd.MM.yyyy HH:mm:ss}",
            $"Номер транзакции: {tx.Id}",
            $"RRN: {tx.Rrn}",
            "Способ оплаты: QR",
            "Ответ хоста: 00");

        protected override void Serve(Request request)
        {
            var json = request.Json;
            if (request.Ends("create-payment"))
            {
                if (string.IsNullOrEmpty(json.Value<string>("fiscal_module"))) { request.Reply(Error(400, "Не указан фискальный модуль")); return; }
                if (!Money.TryParseSoms(json["amount"], out var soms) || soms <= 0) { request.Reply(Error(400, "Неверная сумма")); return; }
                long amount = Money.ToMinor(soms);
                string id = Interlocked.Increment(ref sequence).ToString(CultureInfo.InvariantCulture);
                operations.Start(id, op =>
                {
                    op.Tx = ledger.Sale(amount, out var error);
                    op.Message = error ?? "Оплата прошла успешно";
                    return op.Tx != null;
                });
                request.Reply(new JObject { ["code"] = 200, ["id"] = id, ["status"] = "INITED" });
                return;
            }
            if (request.Ends("check_payment_status"))
            {
                var op = operations.Get(request.Query["id"]);
                if (op == null) { request.Reply(Error(404, "Платёж не найден")); return; }
                string state = op.Poll();
                var reply = new JObject { ["code"] = 200, ["id"] = op.Id, ["message"] = op.Message };
                switch (state)
                {
                    case "wait": reply["status"] = "LOADING"; break;
                    case "success":
                        reply["status"] = "SUCCESS";
                        reply["transaction_id"] = op.Tx.Id;
                        reply["receipt_in_string"] = Receipt(op.Tx, "Оплата");
                        break;
                    default: reply["status"] = op.State == "cancelled" ? "CANCELED" : "DECLINED"; break;
                }
                request.Reply(reply);
                return;
            }
            if (request.Ends("reversal"))
            {
                var parent = ledger.Find(t => t.Kind == "sale" && t.Id == json.Value<string>("mbank_transaction_id"));
                if (parent == null) { request.Reply(Error(404, "Транзакция не найдена")); return; }
                if (!Money.TryParseSoms(json["amount"], out var soms)) { request.Reply(Error(400, "Неверная сумма")); return; }
                long amount = Money.ToMinor(soms);
                string error;
                // A full amount in the shift of the payment cancels it; anything else is a refund.
                var tx = amount == parent.Amount && parent.Shift == ledger.Shift && parent.Refunded == 0
                    ? ledger.Reverse(parent, amount, out error)
                    : ledger.Refund(parent, amount, out error);
                if (tx == null) { request.Reply(Error(400, error)); return; }
                request.Reply(new JObject { ["code"] = 200, ["status"] = "SUCCESS", ["transaction_id"] = tx.Id, ["receipt_in_string"] = Receipt(tx, "Возврат") });
                return;
            }
            if (request.Ends("cash_out"))
            {
                if (!Money.TryParseSoms(json["amount"], out var soms) || soms <= 0) { request.Reply(Error(400, "Неверная сумма")); return; }
                var tx = ledger.Sale(Money.ToMinor(soms), out var error, "cashout");
                if (tx == null) { request.Reply(Error(400, error)); return; }
                request.Reply(new JObject
                {
                    ["code"] = 200,
                    ["id"] = json.Value<string>("id"),
                    ["cash_out_receipt"] = new JObject
                    {
                        ["total_amount"] = Money.ToSoms(tx.Amount),
                        ["terminal_id"] = ledger.TerminalId,
                        ["serial_number"] = ledger.TerminalId.Substring(2),
                        ["mbank_id"] = tx.Id,
                        ["card_number"] = Ledger.Pan,
                        ["rrn"] = tx.Rrn
                    }
                });
                return;
            }
            if (request.Ends("end_work"))
            {
                var t = ledger.CloseShift();
                // Every payment of this stand-in is an MBank QR payment; card counters stay zero.
                request.Reply(new JObject
                {
                    ["code"] = 200, ["shift"] = t.Shift,
                    ["qr_count"] = t.SaleCount, ["qr_sum"] = Money.ToSoms(t.SaleSum),
                    ["return_qr_count"] = t.RefundCount, ["return_qr_sum"] = Money.ToSoms(t.RefundSum),
                    ["card_count"] = 0, ["card_sum"] = 0, ["return_card_count"] = 0, ["return_card_sum"] = 0
                });
                return;
            }
            request.Reply(404, Error(404, "Не найдено"));
        }
    }

    /// <summary>
    /// Optima card terminal service (type optima): one POST address, {task, data}; purchase,
    /// refund, reversal and settle answer when the terminal is done. Text amounts are soms,
    /// integers tyiyn (or whole soms with --optima-whole).
    /// </summary>
    public class OptimaTerminalHost : HttpHost
    {
        private readonly Ledger ledger;
        private readonly object terminalLock = new();

        public OptimaTerminalHost(int port, Settings settings) : base("optima", port, settings)
        {
            ledger = new Ledger(name, settings, "OPT00017");
        }

        private static JObject Result(int result, string msg, JObject extra = null)
        {
            var data = extra ?? new JObject();
            data["result"] = result;
            data["msg"] = msg;
            return new JObject { ["data"] = data };
        }

        private bool TryAmount(JToken token, out long minor)
        {
            minor = 0;
            if (token == null) return false;
            if (token.Type == JTokenType.Integer)
            {
                minor = settings.OptimaIntegerIsWhole ? token.Value<long>() * 100 : token.Value<long>();
                return true;
            }
            if (!Money.TryParseSoms(token, out var soms)) return false;
            minor = Money.ToMinor(soms);
            return true;
        }

        /// <summary>The terminal sends its slip with escaped line breaks.</summary>
        private JObject Approved(CardTx tx, string title) => Result(0, "Одобрено", new JObject
        {
            ["tagRN"] = tx.Id,
            ["tagRRN"] = tx.Rrn,
            ["transactionId"] = tx.Id,
            ["receiptInfo"] = ledger.Slip(tx, title).Replace("\n", "\\r\\n")
        });

        protected override void Serve(Request request)
        {
            var json = request.Json;
            var data = json["data"] as JObject ?? new JObject();
            string task = json.Value<string>("task");
            // One card operation at a time, as long as the terminal takes.
            lock (terminalLock)
            {
                if (task is "purchase" or "refund" or "reversal") Thread.Sleep(settings.TerminalDelayMs);
                switch (task)
                {
                    case "purchase":
                    {
                        if (!TryAmount(data["amount"], out long amount)) { request.Reply(Result(2, "Неверная сумма")); return; }
                        var tx = ledger.Sale(amount, out var error);
                        request.Reply(tx == null ? Result(5, error) : Approved(tx, "ОПЛАТА"));
                        return;
                    }
                    case "refund":
                    {
                        if (!TryAmount(data["amount"], out long amount)) { request.Reply(Result(2, "Неверная сумма")); return; }
                        string rrn = data.Value<string>("tagRRN"), id = data.Value<string>("transactionId");
                        var parent = ledger.Find(t => t.Kind == "sale" && (!string.IsNullOrEmpty(rrn) && t.Rrn == rrn || !string.IsNullOrEmpty(id) && t.Id == id));
                        var tx = ledger.Refund(parent, amount, out var error);
                        request.Reply(tx == null ? Result(6, error) : Approved(tx, "ВОЗВРАТ"));
                        return;
                    }
                    case "reversal":
                    {
                        string rrn = data.Value<string>("tagRRN");
                        var tx = ledger.Reverse(ledger.Find(t => t.Kind == "sale" && t.Rrn == rrn), null, out var error);
                        request.Reply(tx == null ? Result(7, error) : Approved(tx, "ОТМЕНА"));
                        return;
                    }
                    case "settle":
                    {
                        var totals = ledger.CloseShift();
                        request.Reply(Result(0, "Сверка итогов выполнена", new JObject { ["receiptInfo"] = ("СВЕРКА ИТОГОВ\n" + totals.Text()).Replace("\n", "\\r\\n") }));
                        return;
                    }
                    default:
                        request.Reply(Result(99, "Неизвестная задача " + task));
                        return;
                }
            }
        }
    }

    /// <summary>
    /// KICB terminal service (type kicb): one POST address, {cmnd}. SALE starts the operation and
    /// answers its id; STATUS waits until the card is done; BREAK aborts it. REVERSAL cancels a
    /// whole payment of the open shift, REFUND returns up to what is left; SHIFT_CLOSE sums up.
    /// </summary>
    public class KicbHost : HttpHost
    {
        private readonly Ledger ledger;
        private readonly Operations operations;
        private long sequence = DateTime.Now.Ticks / TimeSpan.TicksPerSecond % 100000;

        public KicbHost(int port, Settings settings) : base("kicb", port, settings)
        {
            ledger = new Ledger(name, settings, "KICB0042");
            operations = new Operations(settings);
        }

        private static JObject Rc(string rc, string text) => new() { ["rc"] = rc, ["rcText"] = text };

        private JObject Approved(CardTx tx, string id, string text)
        {
            var r = Rc("0", text);
            r["id"] = id;
            r["amount"] = Money.Text(tx.Amount);
            r["rrn"] = tx.Rrn;
            r["terminalId"] = ledger.TerminalId;
            r["aid"] = Ledger.Aid;
            r["pan"] = Ledger.Pan;
            return r;
        }

        protected override void Serve(Request request)
        {
            var json = request.Json;
            string id;
            long amount = 0;
            string cmnd = json.Value<string>("cmnd");
            if (cmnd is "SALE" or "REVERSAL" or "REFUND")
            {
                if (!Money.TryParseSoms(json["amount"], out var soms) || soms <= 0) { request.Reply(Rc("-2", "Неверная сумма")); return; }
                amount = Money.ToMinor(soms);
            }
            switch (cmnd)
            {
                case "SALE":
                    id = Interlocked.Increment(ref sequence).ToString(CultureInfo.InvariantCulture);
                    operations.Start(id, op =>
                    {
                        op.Tx = ledger.Sale(amount, out var error);
                        op.Message = error;
                        return op.Tx != null;
                    });
                    request.Reply(new JObject { ["rc"] = "0", ["rcText"] = "Операция начата", ["id"] = id });
                    return;
                case "STATUS":
                {
                    var op = operations.Get(json.Value<string>("id"));
                    if (op == null) { request.Reply(Rc("-4", "Операция не найдена")); return; }
                    switch (op.WaitDone())
                    {
                        case "success": request.Reply(Approved(op.Tx, op.Id, "Одобрено")); return;
                        case "cancelled": request.Reply(Rc("-12", "Операция прервана")); return;
                        default: request.Reply(Rc("-5", op.Message ?? "Отказано")); return;
                    }
                }
                case "BREAK":
                    request.Reply(Rc("0", $"Прервано операций: {operations.CancelPending("Операция прервана")}"));
                    return;
                case "REVERSAL":
                case "REFUND":
                {
                    string rrn = json.Value<string>("rrn");
                    var parent = ledger.Find(t => t.Kind == "sale" && t.Rrn == rrn);
                    string error;
                    var tx = cmnd == "REVERSAL" ? ledger.Reverse(parent, amount, out error) : ledger.Refund(parent, amount, out error);
                    request.Reply(tx == null ? Rc(cmnd == "REVERSAL" ? "-20" : "-21", error) : Approved(tx, tx.Id, cmnd == "REVERSAL" ? "Отмена выполнена" : "Возврат выполнен"));
                    return;
                }
                case "SHIFT_CLOSE":
                {
                    var t = ledger.CloseShift();
                    var r = Rc("0", "Смена закрыта");
                    r["shift"] = t.Shift;
                    r["saleCount"] = t.SaleCount;
                    r["saleAmount"] = Money.Text(t.SaleSum);
                    r["refundCount"] = t.RefundCount;
                    r["refundAmount"] = Money.Text(t.RefundSum);
                    request.Reply(r);
                    return;
                }
                default:
                    request.Reply(Rc("-1", "Неизвестная команда " + cmnd));
                    return;
            }
        }
    }

    /// <summary>
    /// Kozen Android terminal (type kozen): GET payment (SALE or REFUND by parent rrn), status and
    /// canceloperation by processId; the operation sits in "result".
    /// </summary>
    public class KozenHost : HttpHost
    {
        private readonly Ledger ledger;
        private readonly Operations operations;

        public KozenHost(int port, Settings settings) : base("kozen", port, settings)
        {
            ledger = new Ledger(name, settings, "KZ100234");
            operations = new Operations(settings);
        }

        protected override bool IsQuiet(Request request) => request.Ends("/status");

        private static JObject Fail(string message) => new() { ["status"] = "fail", ["message"] = message, ["result"] = new JObject() };

        private JObject Result(Operation op)
        {
            string state = op.Poll();
            var result = new JObject { ["processId"] = op.Id, ["message"] = op.Message };
            switch (state)
            {
                case "wait": result["status"] = "wait"; break;
                case "success":
                    result["status"] = "success";
                    result["transactionId"] = op.Tx.Id;
                    result["stan"] = op.Tx.AuthCode;
                    result["rrn"] = op.Tx.Rrn;
                    result["amount"] = op.Tx.Amount;
                    break;
                case "cancelled": result["status"] = "canceled"; break;
                default: result["status"] = "fail"; break;
            }
            return new JObject { ["status"] = "ok", ["message"] = "", ["result"] = result };
        }

        protected override void Serve(Request request)
        {
            string processId = request.Query["processId"];
            if (request.Ends("/payment"))
            {
                if (string.IsNullOrEmpty(processId)) { request.Reply(Fail("Не указан processId")); return; }
                if (operations.Exists(processId)) { request.Reply(Result(operations.Get(processId))); return; }
                if (!long.TryParse(request.Query["amount"], NumberStyles.Integer, CultureInfo.InvariantCulture, out long amount) || amount <= 0) { request.Reply(Fail("Неверная сумма")); return; }
                switch (request.Query["processingCode"])
                {
                    case "SALE":
                        request.Reply(Result(operations.Start(processId, op =>
                        {
                            op.Tx = ledger.Sale(amount, out var error);
                            op.Message = error ?? "Одобрено";
                            return op.Tx != null;
                        })));
                        return;
                    case "REFUND":
                    {
                        string rrn = request.Query["rrn"], parentId = request.Query["parentTmsId"];
                        var parent = ledger.Find(t => t.Kind == "sale" && (!string.IsNullOrEmpty(rrn) && t.Rrn == rrn || !string.IsNullOrEmpty(parentId) && t.Id == parentId));
                        if (parent == null) { request.Reply(Fail("Исходная операция не найдена")); return; }
                        request.Reply(Result(operations.Start(processId, op =>
                        {
                            op.Tx = ledger.Refund(parent, amount, out var error);
                            op.Message = error ?? "Возврат одобрен";
                            return op.Tx != null;
                        })));
                        return;
                    }
                    default:
                        request.Reply(Fail("Неизвестный processingCode " + request.Query["processingCode"]));
                        return;
                }
            }
            var existing = operations.Get(processId);
            if (request.Ends("/status"))
            {
                request.Reply(existing == null ? Fail("Операция не найдена") : Result(existing));
                return;
            }
            if (request.Ends("/canceloperation"))
            {
                if (existing == null) { request.Reply(Fail("Операция не найдена")); return; }
                existing.Cancel("Операция отменена");
                request.Reply(Result(existing));
                return;
            }
            request.Reply(404, Fail("Не найдено"));
        }
    }

    /// <summary>
    /// PayMob web terminal (types paymob_web, cct_web): GET payment, status, reversal, refund,
    /// canceloperation, shortreport and closeday. Operations answer WAIT until the terminal is
    /// done; a failure is status FAIL with hostResultDesc.
    /// </summary>
    public class PayMobWebHost : HttpHost
    {
        private readonly Ledger ledger;
        private readonly Operations operations;

        public PayMobWebHost(int port, Settings settings) : base("paymob_web", port, settings)
        {
            ledger = new Ledger(name, settings, "PM000777");
            operations = new Operations(settings);
        }

        protected override bool IsQuiet(Request request) => request.Ends("/status");

        private static JObject Fail(string processId, string message) => new() { ["processId"] = processId, ["status"] = "FAIL", ["hostResultDesc"] = message };

        private JObject Status(Operation op)
        {
            switch (op.Poll())
            {
                case "wait": return new JObject { ["processId"] = op.Id, ["status"] = "WAIT" };
                case "success":
                    return new JObject
                    {
                        ["processId"] = op.Id,
                        ["status"] = "SUCCESS",
                        ["hostResultDesc"] = "Одобрено",
                        ["hostResponseCode"] = "00",
                        ["chequeInfo"] = new JObject
                        {
                            ["method"] = op.Tx.Extra.Value<string>("method") ?? "card",
                            ["rrn"] = op.Tx.Rrn,
                            ["cardMask"] = Ledger.Pan,
                            ["authorizationCode"] = op.Tx.AuthCode,
                            ["terminalId"] = ledger.TerminalId,
                            ["transactionId"] = op.Tx.Id,
                            ["amount"] = Money.Text(op.Tx.Amount)
                        }
                    };
                default: return Fail(op.Id, op.Message ?? "Отказ");
            }
        }

        protected override void Serve(Request request)
        {
            string processId = request.Query["processId"];
            if (request.Ends("/payment") || request.Ends("/reversal") || request.Ends("/refund"))
            {
                if (string.IsNullOrEmpty(processId)) { request.Reply(400, new JObject { ["message"] = "Не указан processId" }); return; }
                if (operations.Exists(processId)) { request.Reply(Status(operations.Get(processId))); return; }
                long amount = 0;
                if (request.Ends("/payment") || request.Ends("/refund"))
                {
                    if (!Money.TryParseSoms(request.Query["amount"], out var soms) || soms <= 0) { request.Reply(Fail(processId, "Неверная сумма")); return; }
                    amount = Money.ToMinor(soms);
                }
                if (request.Ends("/payment"))
                {
                    request.Reply(Status(operations.Start(processId, op =>
                    {
                        op.Tx = ledger.Sale(amount, out var error);
                        op.Message = error;
                        if (op.Tx != null) op.Tx.Extra["processId"] = processId;
                        return op.Tx != null;
                    })));
                    return;
                }
                // Refunds and reversals name the payment by the processId it was made with.
                string paymentId = request.Query["transactionId"];
                var parent = ledger.Find(t => t.Kind == "sale" && t.Extra.Value<string>("processId") == paymentId);
                if (parent == null) { request.Reply(Fail(processId, $"Транзакция {paymentId} не найдена")); return; }
                bool reversal = request.Ends("/reversal");
                request.Reply(Status(operations.Start(processId, op =>
                {
                    string error;
                    op.Tx = reversal ? ledger.Reverse(parent, null, out error) : ledger.Refund(parent, amount, out error);
                    op.Message = error;
                    if (op.Tx != null) op.Tx.Extra["method"] = request.Query["method"];
                    return op.Tx != null;
                })));
                return;
            }
            if (request.Ends("/status"))
            {
                var op = operations.Get(processId);
                if (op == null) { request.Reply(404, new JObject { ["message"] = $"Операция {processId} не найдена" }); return; }
                request.Reply(Status(op));
                return;
            }
            if (request.Ends("/canceloperation"))
            {
                request.Reply(new JObject { ["status"] = "SUCCESS", ["hostResultDesc"] = $"Отменено операций: {operations.CancelPending("Операция отменена")}" });
                return;
            }
            if (request.Ends("/shortreport") || request.Ends("/closeday"))
            {
                var t = request.Ends("/closeday") ? ledger.CloseShift() : ledger.Sum();
                request.Reply(new JObject
                {
                    ["processId"] = processId, ["status"] = "SUCCESS", ["hostResultDesc"] = request.Ends("/closeday") ? "День закрыт" : "Отчёт напечатан",
                    ["shift"] = t.Shift, ["saleCount"] = t.SaleCount, ["saleAmount"] = Money.Text(t.SaleSum),
                    ["refundCount"] = t.RefundCount, ["refundAmount"] = Money.Text(t.RefundSum)
                });
                return;
            }
            request.Reply(404, new JObject { ["message"] = "Не найдено" });
        }
    }

    /// <summary>
    /// The web side of the PayMob (CCT) Android POS app (types paymob, cct with useWeb):
    /// /fiscal/payments/createRequest takes a request for the terminal, getRequestStatus reports
    /// it. Request types payment, finishPayment, cancelLastPayment, refund and closeShift.
    /// </summary>
    public class PayMobPosHost : HttpHost
    {
        private readonly Ledger ledger;
        private readonly Operations operations;
        private readonly Dictionary<string, CardTx> byDocument = new();

        public PayMobPosHost(int port, Settings settings) : base("paymob", port, settings)
        {
            ledger = new Ledger(name, settings, "CCT00301");
            operations = new Operations(settings);
        }

        protected override bool IsQuiet(Request request) => request.Ends("getRequestStatus");

        private static JObject Error(string message) => new() { ["status"] = 40, ["errorMessage"] = message, ["extCode"] = 0, ["extCode2"] = 0 };

        private JObject Transaction(CardTx tx) => new()
        {
            ["terminalId"] = ledger.TerminalId,
            ["operationDay"] = tx.Shift.ToString(CultureInfo.InvariantCulture),
            ["transactionNumber"] = tx.Id,
            ["transactionDate"] = tx.Time.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture),
            ["amount"] = tx.Amount,
            ["receipt"] = ledger.Slip(tx, tx.Kind == "sale" ? "ОПЛАТА" : "ВОЗВРАТ").Replace(": ", ":\t")
        };

        private Func<Operation, bool> Work(string type, JObject data, string fmNumber)
        {
            switch (type)
            {
                case "payment":
                    return op =>
                    {
                        if (!Money.TryParseSoms(data["amount"], out var soms)) { op.Message = "Неверная сумма"; return false; }
                        op.Tx = ledger.Sale(Money.ToMinor(soms), out var error);
                        op.Message = error;
                        if (op.Tx == null) return false;
                        op.Tx.Extra["fmNumber"] = fmNumber;
                        op.Result["transaction"] = Transaction(op.Tx);
                        return true;
                    };
                case "finishPayment":
                    return op =>
                    {
                        var last = ledger.Find(t => t.Kind == "sale" && t.Extra.Value<string>("fmNumber") == fmNumber && t.Extra["docId"] == null);
                        if (last == null) { op.Message = "Нет оплаты для завершения"; return false; }
                        last.Extra["docId"] = data.Value<long>("docId");
                        lock (byDocument) byDocument[fmNumber + "/" + data.Value<long>("docId")] = last;
                        return true;
                    };
                case "cancelLastPayment":
                    return op =>
                    {
                        string number = (data["transaction"] as JObject)?.Value<string>("transactionNumber");
                        op.Tx = ledger.Reverse(ledger.Find(t => t.Kind == "sale" && t.Id == number), null, out var error);
                        op.Message = error;
                        return op.Tx != null;
                    };
                case "refund":
                    return op =>
                    {
                        if (!Money.TryParseSoms(data["amount"], out var soms)) { op.Message = "Неверная сумма"; return false; }
                        CardTx parent;
                        if (data["transaction"] is JObject t)
                            parent = ledger.Find(x => x.Kind == "sale" && x.Id == t.Value<string>("transactionNumber"));
                        else
                            lock (byDocument) byDocument.TryGetValue(data.Value<string>("fmNumber") + "/" + data.Value<long>("fdNumber"), out parent);
                        long amount = Money.ToMinor(soms);
                        string error;
                        op.Tx = data.Value<bool>("fullRefund") ? ledger.Reverse(parent, amount, out error) : ledger.Refund(parent, amount, out error);
                        op.Message = error;
                        if (op.Tx == null) return false;
                        op.Result["receipt"] = Transaction(op.Tx).Value<string>("receipt");
                        return true;
                    };
                case "closeShift":
                    return op =>
                    {
                        op.Result["receipt"] = "СВЕРКА ИТОГОВ\n" + ledger.CloseShift().Text().Replace(": ", ":\t");
                        return true;
                    };
                default:
                    return op => { op.Message = "Неизвестный запрос " + type; return false; };
            }
        }

        protected override void Serve(Request request)
        {
            var json = request.Json;
            if (request.Path == "/fiscal/payments/createRequest")
            {
                string requestId = json.Value<string>("requestId");
                if (string.IsNullOrEmpty(requestId)) { request.Reply(Error("Не указан requestId")); return; }
                // The service sends createRequest up to three times with one id: only the first counts.
                if (!operations.Exists(requestId))
                {
                    var parameters = json["requestParameters"] as JObject ?? new JObject();
                    if (string.IsNullOrEmpty(parameters.Value<string>("packageId"))) { request.Reply(Error("Не указан сервис терминала (packageId)")); return; }
                    operations.Start(requestId, Work(json.Value<string>("requestType"), parameters["data"] as JObject ?? new JObject(), json.Value<string>("fmNumber")));
                }
                request.Reply(new JObject { ["status"] = 0 });
                return;
            }
            if (request.Path == "/fiscal/payments/getRequestStatus")
            {
                var op = operations.Get(json.Value<string>("requestId"));
                if (op == null) { request.Reply(Error("Запрос не найден")); return; }
                string state = op.Poll();
                request.Reply(new JObject
                {
                    ["status"] = 0,
                    ["requestFinished"] = state != "wait",
                    ["requestIsSuccess"] = state == "success",
                    ["requestMessage"] = op.Message,
                    ["requestResponse"] = state == "success" ? op.Result : null
                });
                return;
            }
            request.Reply(404, Error("Не найдено"));
        }
    }

    /// <summary>
    /// A RenvoNex peer: another fiscal service's payments handler at /fiscal/payments/*
    /// (executePayment, getPaymentStatus, executeRefund, getRefundStatus, cancelOperation),
    /// whose own payment system is a card terminal. Replies use the service's envelope
    /// {status:0, result} or {status, errorMessage}. closeShift, which the real handler lacks,
    /// answers the shift totals.
    /// </summary>
    public class RenvoNexHost : HttpHost
    {
        private readonly Ledger ledger;
        private readonly Operations operations;

        public RenvoNexHost(int port, Settings settings) : base("renvonex", port, settings)
        {
            ledger = new Ledger(name, settings, "RNX00001");
            operations = new Operations(settings);
        }

        protected override bool IsQuiet(Request request) => request.Path.EndsWith("Status");

        private static JObject Error(string message) => new() { ["status"] = 40, ["errorMessage"] = message, ["extCode"] = 0, ["extCode2"] = 0 };

        private static JObject Ok(JObject result) => new() { ["status"] = 0, ["result"] = result };

        private JObject Transaction(CardTx tx, string type) => new()
        {
            ["type"] = type,
            ["paymentSystemId"] = type,
            ["title"] = "RenvoNex " + ledger.TerminalId,
            ["id"] = tx.Rrn,
            ["externalId"] = null,
            ["amountPaid"] = Money.ToSoms(tx.Amount),
            ["date"] = new DateTimeOffset(tx.Time).ToUnixTimeSeconds(),
            ["status"] = "Success",
            ["transactionData"] = new JObject { ["terminalId"] = ledger.TerminalId, ["rrn"] = tx.Rrn, ["authCode"] = tx.AuthCode },
            ["receipt"] = $"RRN\t{tx.Rrn}\nКод авторизации\t{tx.AuthCode}\nКарта\t{Ledger.Pan}"
        };

        /// <summary>Invoice.ToStatus or RefundOperation.ToStatus of the peer.</summary>
        private static JObject Status(Operation op)
        {
            string state = op.Poll();
            var status = (JObject)op.Result.DeepClone();
            status["id"] = op.Id;
            status["status"] = state switch { "wait" => "Pending", "success" => "Success", _ => "Failed" };
            status["reason"] = state is "wait" or "success" ? null : op.Message;
            if (op.Tag as string == "payment" && state != "success") status["transactions"] = new JArray();
            return status;
        }

        protected override void Serve(Request request)
        {
            var json = request.Json;
            switch (request.Path)
            {
                case "/fiscal/payments/executePayment":
                {
                    if (!Money.TryParseSoms(json["amount"], out var soms) || soms <= 0) { request.Reply(Error("Неверная сумма")); return; }
                    string type = string.IsNullOrEmpty(json.Value<string>("type")) ? "card" : json.Value<string>("type");
                    long amount = Money.ToMinor(soms);
                    var op = operations.Start(Guid.NewGuid().ToString(), o =>
                    {
                        o.Tx = ledger.Sale(amount, out var error);
                        o.Message = error;
                        if (o.Tx == null) return false;
                        o.Tx.Extra["type"] = type;
                        o.Result["transactions"] = new JArray(Transaction(o.Tx, type));
                        return true;
                    }, "payment");
                    if (!json.Value<bool>("background") && op.WaitDone() != "success") { request.Reply(Error(op.Message)); return; }
                    request.Reply(Ok(Status(op)));
                    return;
                }
                case "/fiscal/payments/executeRefund":
                {
                    var transaction = json["transaction"] as JObject;
                    if (transaction == null) { request.Reply(Error("Не указана транзакция")); return; }
                    decimal soms = transaction.Value<decimal?>("amountPaid") ?? 0;
                    if (json["amount"] != null && !Money.TryParseSoms(json["amount"], out soms)) { request.Reply(Error("Неверная сумма")); return; }
                    long amount = Money.ToMinor(soms);
                    string rrn = transaction.Value<string>("id");
                    var op = operations.Start(Guid.NewGuid().ToString(), o =>
                    {
                        var parent = ledger.Find(t => t.Kind == "sale" && t.Rrn == rrn);
                        o.Tx = ledger.Refund(parent, amount, out var error);
                        o.Message = error;
                        if (o.Tx == null) return false;
                        o.Result["transaction"] = Transaction(o.Tx, parent.Extra.Value<string>("type"));
                        return true;
                    }, "refund");
                    op.Result["amount"] = Money.ToSoms(amount);
                    op.Result["transaction"] = transaction.DeepClone();
                    if (!json.Value<bool>("background")) op.WaitDone();
                    request.Reply(Ok(Status(op)));
                    return;
                }
                case "/fiscal/payments/getPaymentStatus":
                case "/fiscal/payments/getRefundStatus":
                {
                    var op = operations.Get(json.Value<string>("id"));
                    if (op == null || (op.Tag as string == "payment") != request.Path.EndsWith("getPaymentStatus")) { request.Reply(Error($"Операция {json.Value<string>("id")} не найдена")); return; }
                    request.Reply(Ok(Status(op)));
                    return;
                }
                case "/fiscal/payments/cancelOperation":
                    operations.CancelPending("Операция отменена");
                    request.Reply(new JObject { ["status"] = 0 });
                    return;
                case "/fiscal/payments/closeShift":
                {
                    var t = ledger.CloseShift();
                    request.Reply(Ok(new JObject { ["shift"] = t.Shift, ["report"] = t.Text() }));
                    return;
                }
                default:
                    request.Reply(Error("Неизвестный метод " + request.Path));
                    return;
            }
        }
    }
}
