// Stand-in for the Belvaza cloud, the peer of 005 BelvazaClientIntegration (config.integrationUrl,
// default wss://api.cloud.example/subscriptions/). Not the product. The service connects by
// WebSocket and sends {type:"subscribe", clientIds:[{clientId, terminalId}], fmNumber, token};
// from then on the cloud may push commands {id, type, externalId, localId, data} with
//   type "openAndCloseRec":    data = the body of bills/openAndCloseRec (a receipt to fiscalise),
//   type "integrationMessage": data = {integrationId, type, data} for an integration of the module
//                              (MoySklad: retaildemand, retailsalesreturn, openshift, closeshift).
// The service answers {type:"response", command, externalId, localId, data} (only when the command
// has an externalId) and then {type:"ack", id: <last handled id>} for every message; it also sends
// {type:"integrationMessage", integrationId, data, hash}, hash = lower-case hex HMAC-SHA256 of the
// indented text of data under the sender's password ("---" when it has none), which is checked
// here. Command ids go up per fiscal memory (kept in <data>/belvaza-commands.json, and raised to
// any higher id the service acks), since the service skips ids at or below its last handled one.
// Nothing but commands is ever sent to the service: it takes every text message as a command.
//
// Control (JSON, same port):
//   POST /control/push[?fmNumber=<fm>][&wait=<seconds, 180>]  body {type, data[, externalId]
//        [, localId][, id]}: pushes a command to the connected service (the only one when fmNumber
//        is left out; externalId is made when absent, "" sends none) and waits for its ack; answers
//        {id, externalId, ack, handled, response} (504 when no ack came in time)
//   GET  /control/terminals                 the connected services and their subscriptions
//   GET  /control/messages                  everything the services sent, oldest first
//   GET  /control/responses/<externalId>    the reply kept for a command
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationsHost
{
    public class BelvazaCloud
    {
        private const int DEFAULT_WAIT_SECONDS = 180;

        private readonly string key;
        private readonly string counterFile;
        private readonly object dataLock = new object();
        private readonly Dictionary<string, Terminal> terminals = new Dictionary<string, Terminal>();
        private readonly JObject lastIds;
        private readonly JArray messages = new JArray();
        private readonly Dictionary<string, JObject> responses = new Dictionary<string, JObject>();

        private class Terminal
        {
            public string FmNumber;
            public WebSocket Socket;
            public JObject Subscription;
            public DateTime ConnectedAt;
            public long? LastAck;
            public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
            public readonly Queue<TaskCompletionSource<long>> Pending = new Queue<TaskCompletionSource<long>>();
        }

        public BelvazaCloud(string key, string dataFolder)
        {
            this.key = key;
            Directory.CreateDirectory(dataFolder);
            counterFile = Path.Combine(dataFolder, "belvaza-commands.json");
            lastIds = File.Exists(counterFile) ? JObject.Parse(File.ReadAllText(counterFile)) : new JObject();
        }

        public void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.TrimEnd('/');
            if (request.IsWebSocketRequest)
            {
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} WebSocket {request.Url.PathAndQuery} from {request.RemoteEndPoint}");
                WebSocket socket;
                try
                {
                    socket = context.AcceptWebSocketAsync(null).Result.WebSocket;
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    return;
                }
                Serve(socket);
                return;
            }

            try
            {
                if (!path.StartsWith("/control/", StringComparison.OrdinalIgnoreCase))
                {
                    Program.Reply(context, 426, "WebSocket expected", "text/plain; charset=utf-8");
                    return;
                }

                var (status, reply) = Control(request, path.Substring("/control/".Length), Program.ReadBody(request));
                Program.Reply(context, status, reply.ToString(Formatting.Indented), "application/json; charset=utf-8");
            }
            catch (JsonException e)
            {
                Program.Reply(context, 400, new JObject { ["error"] = e.Message }.ToString(), "application/json; charset=utf-8");
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                Program.Reply(context, 500, new JObject { ["error"] = e.Message }.ToString(), "application/json; charset=utf-8");
            }
        }

        /// <summary>
        /// Dates stay strings and fractions decimals, so a re-serialised data gives the sender's text.
        /// </summary>
        private static JObject Parse(string text)
        {
            using var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal };
            return JObject.Load(reader);
        }

        private void Serve(WebSocket socket)
        {
            Terminal terminal = null;
            var buffer = new byte[8192];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                        ms.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait();
                        break;
                    }

                    if (result.MessageType != WebSocketMessageType.Text)
                        continue;

                    var text = Encoding.UTF8.GetString(ms.ToArray());
                    JObject message;
                    try
                    {
                        message = Parse(text);
                    }
                    catch (JsonException e)
                    {
                        Record(terminal, new JObject { ["type"] = "invalid", ["text"] = text, ["error"] = e.Message });
                        continue;
                    }

                    terminal = Take(socket, terminal, message);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} WebSocket of {terminal?.FmNumber ?? "?"}: {e.GetBaseException().Message}");
            }
            finally
            {
                if (terminal != null)
                {
                    lock (dataLock)
                    {
                        if (terminals.TryGetValue(terminal.FmNumber, out var current) && current == terminal)
                            terminals.Remove(terminal.FmNumber);
                        while (terminal.Pending.Count > 0)
                            terminal.Pending.Dequeue().TrySetCanceled();
                    }
                    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {terminal.FmNumber} disconnected");
                }
                socket.Dispose();
            }
        }

        private Terminal Take(WebSocket socket, Terminal terminal, JObject message)
        {
            var type = message.Value<string>("type");
            switch (type)
            {
                case "subscribe":
                {
                    var fmNumber = message.Value<string>("fmNumber");
                    if (string.IsNullOrEmpty(fmNumber))
                    {
                        Record(terminal, new JObject { ["type"] = type, ["message"] = message, ["error"] = "fmNumber missing" });
                        return terminal;
                    }

                    terminal = new Terminal { FmNumber = fmNumber, Socket = socket, Subscription = message, ConnectedAt = DateTime.Now };
                    lock (dataLock)
                        terminals[fmNumber] = terminal;
                    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {fmNumber} subscribed: {message["clientIds"]?.ToString(Formatting.None)}");
                    Record(terminal, new JObject { ["type"] = type, ["message"] = message });
                    return terminal;
                }
                case "response":
                {
                    var externalId = message.Value<string>("externalId");
                    lock (dataLock)
                    {
                        if (!string.IsNullOrEmpty(externalId))
                            responses[externalId] = message;
                    }
                    Record(terminal, new JObject { ["type"] = type, ["message"] = message });
                    return terminal;
                }
                case "ack":
                {
                    var id = message.Value<long>("id");
                    Record(terminal, new JObject { ["type"] = type, ["message"] = message });
                    if (terminal == null)
                        return terminal;
                    TaskCompletionSource<long> pending = null;
                    lock (dataLock)
                    {
                        terminal.LastAck = id;
                        if (id > (lastIds.Value<long?>(terminal.FmNumber) ?? 0))
                            SaveLastId(terminal.FmNumber, id);
                        if (terminal.Pending.Count > 0)
                            pending = terminal.Pending.Dequeue();
                    }
                    pending?.TrySetResult(id);
                    return terminal;
                }
                case "integrationMessage":
                {
                    var data = message["data"];
                    var hash = message.Value<string>("hash");
                    var expected = data == null ? null : Hmac(data.ToString(), key);
                    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {terminal?.FmNumber ?? "?"} integrationMessage for {message.Value<string>("integrationId")}: {data?.ToString(Formatting.None)} hash {(expected == hash ? "valid" : "INVALID")}");
                    Record(terminal, new JObject { ["type"] = type, ["message"] = message, ["hashValid"] = expected != null && expected == hash });
                    return terminal;
                }
                default:
                    Record(terminal, new JObject { ["type"] = type, ["message"] = message, ["error"] = "unknown type" });
                    return terminal;
            }
        }

        private static string Hmac(string text, string key)
        {
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
            return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        private void Record(Terminal terminal, JObject entry)
        {
            entry.AddFirst(new JProperty("fmNumber", terminal?.FmNumber));
            entry.AddFirst(new JProperty("time", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff")));
            lock (dataLock)
            {
                entry.AddFirst(new JProperty("seq", messages.Count + 1));
                messages.Add(entry);
            }
        }

        private void SaveLastId(string fmNumber, long id)
        {
            lastIds[fmNumber] = id;
            File.WriteAllText(counterFile, lastIds.ToString());
        }

        private (int, JToken) Control(HttpListenerRequest request, string path, string body)
        {
            var method = request.HttpMethod;
            if (method == "GET")
            {
                lock (dataLock)
                {
                    if (path.Equals("messages", StringComparison.OrdinalIgnoreCase))
                        return (200, messages);
                    if (path.Equals("terminals", StringComparison.OrdinalIgnoreCase))
                        return (200, new JArray(terminals.Values.Select(t => new JObject
                        {
                            ["fmNumber"] = t.FmNumber,
                            ["clientIds"] = t.Subscription["clientIds"],
                            ["token"] = t.Subscription["token"],
                            ["connectedAt"] = t.ConnectedAt.ToString("yyyy-MM-ddTHH:mm:ss"),
                            ["lastAck"] = t.LastAck,
                            ["lastCommandId"] = lastIds[t.FmNumber]
                        })));
                    if (path.StartsWith("responses/", StringComparison.OrdinalIgnoreCase))
                    {
                        var externalId = Uri.UnescapeDataString(path.Substring("responses/".Length));
                        return responses.TryGetValue(externalId, out var response) ? (200, response) : (404, new JObject { ["error"] = "No response for " + externalId });
                    }
                }
            }

            if (method == "POST" && path.Equals("push", StringComparison.OrdinalIgnoreCase))
                return Push(request.QueryString["fmNumber"], request.QueryString["wait"], Parse(body));

            return (404, new JObject { ["error"] = "Unknown control call " + method + " " + path });
        }

        private (int, JToken) Push(string fmNumber, string wait, JObject body)
        {
            var type = body.Value<string>("type");
            if (string.IsNullOrEmpty(type))
                return (400, new JObject { ["error"] = "type missing" });

            Terminal terminal;
            long id;
            long? previousAck;
            string externalId;
            lock (dataLock)
            {
                if (string.IsNullOrEmpty(fmNumber) && terminals.Count == 1)
                    fmNumber = terminals.Keys.First();
                if (string.IsNullOrEmpty(fmNumber) || !terminals.TryGetValue(fmNumber, out terminal))
                    return (409, new JObject { ["error"] = "No connected service" + (string.IsNullOrEmpty(fmNumber) ? " (or several: give fmNumber)" : " for " + fmNumber) });

                previousAck = terminal.LastAck;
                id = body.Value<long?>("id") ?? (lastIds.Value<long?>(fmNumber) ?? 0) + 1;
                if (id > (lastIds.Value<long?>(fmNumber) ?? 0))
                    SaveLastId(fmNumber, id);
                externalId = body.ContainsKey("externalId") ? body.Value<string>("externalId") : "ext-" + id + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                if (!string.IsNullOrEmpty(externalId))
                    responses.Remove(externalId);
            }

            var command = new JObject
            {
                ["id"] = id,
                ["type"] = type,
                ["externalId"] = externalId,
                ["localId"] = body["localId"],
                ["data"] = body["data"] ?? new JObject()
            };
            if (string.IsNullOrEmpty(externalId))
                command.Remove("externalId");

            var ack = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
            terminal.SendLock.Wait();
            try
            {
                lock (dataLock)
                    terminal.Pending.Enqueue(ack);
                var bytes = Encoding.UTF8.GetBytes(command.ToString(Formatting.None));
                terminal.Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            }
            catch (Exception e)
            {
                return (502, new JObject { ["id"] = id, ["error"] = "Send failed: " + e.GetBaseException().Message });
            }
            finally
            {
                terminal.SendLock.Release();
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} pushed {type} id {id} to {fmNumber}");

            var seconds = int.TryParse(wait, out var w) ? w : DEFAULT_WAIT_SECONDS;
            long? acked = null;
            try
            {
                if (ack.Task.Wait(TimeSpan.FromSeconds(seconds)))
                    acked = ack.Task.Result;
            }
            catch (AggregateException)
            {
                // The connection dropped before the ack.
            }

            JObject response = null;
            lock (dataLock)
            {
                if (!string.IsNullOrEmpty(externalId))
                    responses.TryGetValue(externalId, out response);
            }

            return (acked.HasValue ? 200 : 504, new JObject
            {
                ["id"] = id,
                ["externalId"] = externalId,
                ["ack"] = acked,
                // The service acks its last handled id: the pushed one when it handled the command,
                // which it does only for an id above the one it handled before, or for 0.
                ["handled"] = acked == id && (id == 0 || id > (previousAck ?? -1)),
                ["response"] = response
            });
        }
    }
}
