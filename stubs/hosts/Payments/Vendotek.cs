// Stand-in for the Vendotek card terminal (type vendotek, see Program.cs) on TCP. Frames are a
// big-endian u16 length (TLV body + 2), a big-endian u16 marker (0x96FB from the register, 0x97FB
// from the terminal) and BER-TLV tags: 1 message name, 3 operation number, 4 amount in tyiyn,
// 10 QR, 15 product, 19 bank slip, 20 display time, 23 display text, 25 host.
//   IDL (keep-alive or QR to show) -> IDL with the terminal's last operation number
//   VRP (pay)  -> after the card is read, VRP with the same number and the approved amount
//                 (0 and a display text when declined)
//   FIN        -> FIN; the payment is final
//   ABR        -> the pending payment is dropped, or an approved one not yet final is voided
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Payments
{
    public class VendotekHost
    {
        private const string NAME = "vendotek";
        private readonly int port;
        private readonly Settings settings;
        private readonly Ledger ledger;
        private readonly object terminalLock = new();
        /// <summary>Operation counter of the terminal; the register adopts it on connecting.</summary>
        private uint lastOperation = 1;
        private uint pendingOperation;
        private CardTx awaitingFin;
        private uint awaitingFinOperation;

        public VendotekHost(int port, Settings settings)
        {
            this.port = port;
            this.settings = settings;
            ledger = new Ledger(NAME, settings, "VT000812");
        }

        public void Start()
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true, Name = "vendotek client" }.Start();
                }
            }) { IsBackground = true, Name = NAME }.Start();
            Log.Write(NAME, $"listening on tcp 127.0.0.1:{port}");
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            var buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read == 0) return null;
                offset += read;
            }
            return buffer;
        }

        private void Serve(TcpClient client)
        {
            Log.Write(NAME, "register connected");
            var stream = client.GetStream();
            var sendLock = new object();
            void Send(List<(uint tag, string value)> tags)
            {
                using var body = new MemoryStream();
                foreach (var (tag, value) in tags)
                {
                    var bytes = Encoding.UTF8.GetBytes(value);
                    body.WriteByte((byte)tag);
                    if (bytes.Length < 0x80) body.WriteByte((byte)bytes.Length);
                    else { body.WriteByte(0x82); body.WriteByte((byte)(bytes.Length >> 8)); body.WriteByte((byte)bytes.Length); }
                    body.Write(bytes);
                }
                var frame = new List<byte> { (byte)((body.Length + 2) >> 8), (byte)(body.Length + 2), 0x97, 0xFB };
                frame.AddRange(body.ToArray());
                lock (sendLock) stream.Write(frame.ToArray());
                Log.Write(NAME, "-> " + string.Join(" ", tags.Select(t => $"{t.tag}={t.value.Replace("\n", "|")}")));
            }
            try
            {
                while (true)
                {
                    var head = ReadExactly(stream, 4);
                    if (head == null) break;
                    int length = (head[0] << 8 | head[1]) - 2;
                    if (head[2] != 0x96 || head[3] != 0xFB) throw new Exception($"wrong marker {head[2]:X2}{head[3]:X2}");
                    var body = ReadExactly(stream, length);
                    if (body == null) break;
                    var tags = Parse(body);
                    tags.TryGetValue(1, out var message);
                    uint op = tags.TryGetValue(3, out var opText) ? uint.Parse(opText, CultureInfo.InvariantCulture) : 0;
                    if (message != "IDL" || tags.ContainsKey(10)) Log.Write(NAME, "<- " + string.Join(" ", tags.Select(t => $"{t.Key}={t.Value}")));
                    switch (message)
                    {
                        case "IDL":
                            if (tags.TryGetValue(10, out var qr)) Log.Write(NAME, $"screen shows QR for {tags.GetValueOrDefault(20u, "?")} s: {qr}");
                            Send(new() { (1, "IDL"), (3, lastOperation.ToString(CultureInfo.InvariantCulture)) });
                            break;
                        case "VRP":
                            StartPayment(op, tags.GetValueOrDefault(4u), tags.GetValueOrDefault(15u), Send);
                            break;
                        case "FIN":
                            lock (terminalLock)
                            {
                                if (awaitingFin != null && awaitingFinOperation == op)
                                {
                                    Log.Write(NAME, $"operation {op} final ({Money.Text(awaitingFin.Amount)})");
                                    awaitingFin = null;
                                }
                            }
                            Send(new() { (1, "FIN"), (3, op.ToString(CultureInfo.InvariantCulture)) });
                            break;
                        case "ABR":
                            lock (terminalLock)
                            {
                                if (pendingOperation != 0 && pendingOperation == op)
                                {
                                    Log.Write(NAME, $"operation {op} aborted before the card was read");
                                    pendingOperation = 0;
                                }
                                else if (awaitingFin != null && awaitingFinOperation == op)
                                {
                                    ledger.Reverse(awaitingFin, null, out _);
                                    awaitingFin = null;
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write(NAME, "connection error: " + e.Message);
            }
            Log.Write(NAME, "register disconnected");
            client.Dispose();
        }

        private void StartPayment(uint op, string amountText, string product, Action<List<(uint, string)>> send)
        {
            lock (terminalLock)
            {
                lastOperation = op;
                pendingOperation = op;
            }
            Log.Write(NAME, $"operation {op}: {product} for {amountText} tyiyn, waiting for the card");
            Task.Delay(settings.TerminalDelayMs).ContinueWith(_ =>
            {
                CardTx tx;
                string error = "Неверная сумма";
                lock (terminalLock)
                {
                    if (pendingOperation != op) return;
                    pendingOperation = 0;
                    tx = long.TryParse(amountText, NumberStyles.Integer, CultureInfo.InvariantCulture, out long amount) ? ledger.Sale(amount, out error) : null;
                    if (tx != null) { awaitingFin = tx; awaitingFinOperation = op; }
                }
                string opText = op.ToString(CultureInfo.InvariantCulture);
                if (tx == null)
                    send(new() { (1, "VRP"), (3, opText), (4, "0"), (23, "ОТКАЗ: " + error), (19, "RESULT: ОТКАЗ\nCODE: 05") });
                else
                    send(new()
                    {
                        (1, "VRP"), (3, opText), (4, tx.Amount.ToString(CultureInfo.InvariantCulture)),
                        (19, $"INVOICE: {tx.Id}\nCARD: {Ledger.Pan}\nRESULT: ОДОБРЕНО\nTERMINAL: {ledger.TerminalId}\nRRN: {tx.Rrn}\nAID: {Ledger.Aid}")
                    });
            });
        }

        /// <summary>BER-TLV with one-byte tags, as the register writes them.</summary>
        private static Dictionary<uint, string> Parse(byte[] body)
        {
            var result = new Dictionary<uint, string>();
            int i = 0;
            while (i < body.Length)
            {
                uint tag = body[i++];
                if (i >= body.Length) break;
                int length = body[i++];
                if (length >= 0x80)
                {
                    int count = length & 0x7F;
                    length = 0;
                    for (int k = 0; k < count; k++) length = length << 8 | body[i++];
                }
                result[tag] = Encoding.UTF8.GetString(body, i, length);
                i += length;
            }
            return result;
        }
    }
}
