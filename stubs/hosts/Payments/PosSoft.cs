// Stand-in for the PosSoft card terminal (type possoft, see Program.cs): JSON messages over a
// WebSocket at ws://127.0.0.1:<port>/. While the card is read it sends {"operation":"wait"}, then
// the result of the sale, refund or settlement.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Payments
{
    public class PosSoftHost : HttpHost
    {
        private const int CURRENCY = 417;
        private readonly Ledger ledger;

        public PosSoftHost(int port, Settings settings) : base("possoft", port, settings)
        {
            ledger = new Ledger(name, settings, "PS004417");
        }

        protected override bool HandleRaw(HttpListenerContext context)
        {
            if (!context.Request.IsWebSocketRequest) return false;
            var socket = context.AcceptWebSocketAsync(null).Result.WebSocket;
            Log.Write(name, "terminal connected");
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    string text = Receive(socket);
                    if (text == null) break;
                    Log.Write(name, "<- " + text);
                    JObject reply;
                    try { reply = Process(JObject.Parse(text), socket); }
                    catch (JsonException e) { reply = new JObject { ["operation"] = "error", ["result"] = false, ["responseText"] = "Неверный запрос: " + e.Message }; }
                    Send(socket, reply);
                }
            }
            catch (Exception e)
            {
                Log.Write(name, "connection error: " + e.Message);
            }
            Log.Write(name, "terminal disconnected");
            socket.Dispose();
            return true;
        }

        protected override void Serve(Request request)
        {
            request.Reply(400, new JObject { ["message"] = "WebSocket expected" });
        }

        private static string Receive(WebSocket socket)
        {
            var buffer = new byte[8192];
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = socket.ReceiveAsync(buffer, CancellationToken.None).Result;
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000);
                    return null;
                }
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            return Encoding.UTF8.GetString(message.ToArray());
        }

        private void Send(WebSocket socket, JObject message)
        {
            string text = message.ToString(Formatting.None);
            if (message.Value<string>("operation") != "wait") Log.Write(name, "-> " + text);
            socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        /// <summary>The card is read for the terminal delay, with a "wait" every half second.</summary>
        private void ReadCard(WebSocket socket)
        {
            // Nothing is read here: the loop only sends a wait message every 500 ms until the
            // configured delay has passed, whereas a real terminal waits for the customer to
            // present a card.
            for (int waited = 0; waited < settings.TerminalDelayMs; waited += 500)
            {
                Send(socket, new JObject { ["operation"] = "wait" });
                Thread.Sleep(Math.Min(500, settings.TerminalDelayMs - waited));
            }
        }

        private JObject Answer(JObject request, CardTx tx, string error, string title)
        {
            var reply = new JObject
            {
                ["operation"] = request.Value<string>("operation"),
                ["CRN"] = request["CRN"],
                ["result"] = tx != null,
                ["responseCode"] = tx != null ? "00" : "05",
                ["responseText"] = tx != null ? "ОДОБРЕНО" : error
            };
            if (tx == null) return reply;
            reply["rrn"] = tx.Rrn;
            reply["refNum"] = tx.Id;
            // The receipt always prints the fixed number Ledger.Pan in this stub, whereas a real
            // terminal prints the masked number of the card it actually read.
            reply["cardholderReceipt"] = string.Join("\n",
                $"        {title}        ",
                $"ТЕРМИНАЛ  {ledger.TerminalId}",
                $"ДАТА  {tx.Time:dd.MM.yyyy HH:mm:ss}",
                $"КАРТА  {Ledger.Pan}",
                $"СУММА  {Money.Text(tx.Amount)} KGS",
                $"RRN  {tx.Rrn}",
                $"КОД АВТ.  {tx.AuthCode}",
                "       ОДОБРЕНО       ");
            return reply;
        }

        private JObject Process(JObject request, WebSocket socket)
        {
            string operation = request.Value<string>("operation");
            if (operation is "sale" or "refund")
            {
                if (request.Value<int?>("currency") != CURRENCY) return Answer(request, null, "Неверная валюта", null);
                if (!Money.TryParseMinor(request["amount"], out long amount)) return Answer(request, null, "Неверная сумма (ожидаются тыйыны)", null);
                ReadCard(socket);
                string error;
                if (operation == "sale") return Answer(request, ledger.Sale(amount, out error), error, "ОПЛАТА");
                string rrn = request.Value<string>("rrn"), refNum = request.Value<string>("refNum");
                var parent = ledger.Find(t => t.Kind == "sale" && (!string.IsNullOrEmpty(rrn) && t.Rrn == rrn || !string.IsNullOrEmpty(refNum) && t.Id == refNum));
                return Answer(request, ledger.Refund(parent, amount, out error), error, "ВОЗВРАТ");
            }
            if (operation == "settlement")
            {
                var totals = ledger.CloseShift();
                return new JObject
                {
                    ["operation"] = operation, ["CRN"] = request["CRN"], ["result"] = true, ["responseCode"] = "00",
                    ["responseText"] = "СВЕРКА ИТОГОВ ВЫПОЛНЕНА",
                    ["cardholderReceipt"] = "     СВЕРКА ИТОГОВ     \n" + totals.Text().Replace(": ", "  ")
                };
            }
            return new JObject { ["operation"] = operation, ["CRN"] = request["CRN"], ["result"] = false, ["responseText"] = "Неизвестная операция " + operation };
        }
    }
}
