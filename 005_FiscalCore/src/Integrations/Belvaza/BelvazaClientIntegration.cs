/*
 * Keeps a WebSocket link to a cloud subscription endpoint, receives numbered JSON commands, runs
 * them against the fiscal module and sends back responses and acknowledgements. A background
 * thread started by StartInternal connects, subscribes with the configured client/terminal pairs,
 * flushes any queued outgoing messages and then reads commands until the socket closes, retrying
 * every five seconds. The last processed command id is persisted in module preferences so that
 * commands already handled are skipped after a restart. Other integrations can subscribe for
 * connect/disconnect notifications and push their own messages through the same socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Commons.Utils;
using FiscalCore.Core;
using FiscalCore.Web;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Integrations.Belvaza
{
    /// <summary>
    /// Интеграция клиента для интеграции с Belvaza Cloud.
    /// </summary>
    class BelvazaClientIntegration : BaseClientIntegration
    {
        #region Fields

        /// <summary>
        /// Свойство для рассылки данных
        /// </summary>
        private readonly object dataLock = new object();

        /// <summary>
        /// Гарантированная доставка
        /// </summary>
        private readonly object queueLock = new object();

        /// <summary>
        /// Отправка одного сообщения целиком по сокету
        /// </summary>
        private readonly object sendLock = new object();
    
        /// <summary>
        /// Идентификаторы клиентов и терминалов
        /// </summary>
        private readonly Tuple<string, long>[] clientIds;

        /// <summary>
        /// Persisted JSON state; currently holds only "currentId", loaded in the constructor and
        /// written back by SaveState.
        /// </summary>
        private readonly JObject state;
        /// <summary>
        /// Preferences key for the state, built from the integration Id.
        /// </summary>
        private readonly string statePath;

        /// <summary>
        /// The socket of the current connection attempt; replaced on every reconnect and read by
        /// SendIntegrationMessage and DisposeIntegration from other threads.
        /// </summary>
        private ClientWebSocket webSocket;
        /// <summary>
        /// Cancelled on dispose so that blocking connect, send and receive waits end.
        /// </summary>
        private readonly CancellationTokenSource cancellationToken = new CancellationTokenSource();

        /// <summary>
        /// URL интеграции
        /// </summary>
        private readonly Uri integrationUrl = new Uri("wss://api.cloud.example/subscriptions/");

        /// <summary>
        /// Признак установления соединения
        /// </summary>
        private bool isConnected;

        /// <summary>
        /// Токен доступа сервера
        /// </summary>
        private readonly string TOKEN = "<ACCESS_TOKEN>";

        /// <summary>
        /// Подписчики
        /// </summary>
        private List<IConnectedIntegration> clients = new List<IConnectedIntegration>();

        /// <summary>
        /// Очередь отправки
        /// </summary>
        private readonly List<JObject> queue = new List<JObject>();
        /// <summary>
        /// Id of the last successfully processed command; -1 means none yet, so the first command
        /// with any non-negative id is accepted.
        /// </summary>
        private int currentId = -1;

        #endregion
        #region Initialize

        public BelvazaClientIntegration(BaseFiscalModuleWrapper fiscalModule, JObject baseConfig) : base(fiscalModule, baseConfig)
        {
            // Entries of "clientIds" that are not JSON objects are skipped by OfType.
            clientIds = specificConfig.getArray("clientIds")
                .OfType<JObject>()
                .Select(t => new Tuple<string, long>(t.getString("clientId"), t.getLong("terminalId")))
                .ToArray();

            // The configured URL, when present, replaces the default endpoint.
            if (specificConfig.ContainsKey("integrationUrl"))
                integrationUrl = new Uri(specificConfig.getString("integrationUrl"));

            statePath = ("Integration_" + Id.ToFileName() + "_state");

            // A missing preferences entry starts with empty state, leaving currentId at -1.
            state = fiscalModule.Preferences.GetJObject(statePath) ?? new JObject();
            if (state.ContainsKey("currentId"))
                currentId = state.getInt("currentId");
        }

        #endregion
        #region Start/Stop

        protected override void StartInternal()
        {
            Log(string.Join(", ", clientIds.Select(t => $"Client ID = {t.Item1}, Terminal ID = {t.Item2}")));

            // The connection loop runs on its own named thread so StartInternal returns
            // immediately.
            var thread = new Thread(NetworkThread)
            {
                Name = (Id + " network thread")
            };
            thread.Start(null);
        }

        #endregion
        #region Network

        /// <summary>
        /// Runs until disposed; each outer iteration is one connection attempt, and any failure
        /// ends up in the finally block, which notifies subscribers and waits before retrying.
        /// </summary>
        private void NetworkThread(object obj)
        {
            while (!isDisposed)
            {
                try
                {
                    try
                    {
                        // Assigns both the local and the field, so other threads can reach the
                        // live socket; the local is disposed when this iteration's try block ends.
                        using var webSocket = this.webSocket = new ClientWebSocket();

                        webSocket.ConnectAsync(integrationUrl, cancellationToken.Token).Wait(cancellationToken.Token);

                        // The subscribe message must be the first one sent on each new connection;
                        // it carries the client/terminal pairs, the fiscal memory number and the
                        // token.
                        Send(webSocket, new JObject
                        {
                            ["type"] = "subscribe",
                            ["clientIds"] = new JArray(clientIds.Select(t => new JObject
                            {
                                ["clientId"] = t.Item1,
                                ["terminalId"] = t.Item2,
                            })),
                            ["fmNumber"] = fiscalModule.FiscalMemoryNumber,
                            ["token"] = TOKEN
                        });

                        Log("Connected to server");

                        Thread.Sleep(500);

                        JObject[] queues;
                        // The queue is copied under the lock so that the sends below do not hold
                        // it; if any send throws, Clear is skipped and the entries stay queued for
                        // the next connection.
                        lock (queueLock)
                        {
                            queues = queue.ToArray();
                        }
                        foreach (var data in queues)
                        {
                            Send(webSocket, data);
                        }
                        lock (queueLock)
                        {
                            queue.Clear();
                        }

                        // Subscribers are told about the connection only after the queue flush,
                        // under dataLock, so Subscribe cannot interleave with this notification.
                        lock (dataLock)
                        {
                            isConnected = true;
                            foreach (var client in clients)
                            {
                                try
                                {
                                    client.OnConnected();
                                }
                                catch (Exception e)
                                {
                                    Log(e, false);
                                }
                            }
                        }

                        while (!isDisposed && webSocket.State == WebSocketState.Open)
                        {
                            // Messages larger than 1024 bytes arrive in several receives; the
                            // do/while collects every fragment into the memory stream until
                            // EndOfMessage.
                            ArraySegment<byte> receiveBuffer = new ArraySegment<byte>(new byte[1024]);

                            using var ms = new MemoryStream();
                            WebSocketReceiveResult receiveResult = null;
                            do
                            {
                                receiveResult = webSocket.ReceiveAsync(receiveBuffer, cancellationToken.Token).Result;
                                if (receiveResult.Count > 0)
                                    ms.Write(receiveBuffer.Array, receiveBuffer.Offset, receiveResult.Count);
                            } while (!receiveResult.EndOfMessage);

                            // Only text messages are handled; binary or close frames are read and
                            // ignored, and after a close the socket state leaves Open and the loop
                            // ends.
                            if (receiveResult.MessageType == WebSocketMessageType.Text)
                            {
                                var command = Encoding.UTF8.GetString(ms.ToArray()).parseJson();
                                var id = command.getInt("id");
                                // Deduplication: a command runs only if its id is newer than
                                // currentId, or is 0. With currentId 7, id 5 is skipped but still
                                // acknowledged with 7; id 0 always runs and then sets currentId to
                                // 0.
                                if (id > currentId || id == 0)
                                {
                                    var saveStateFlag = false;
                                    try
                                    {
                                        var externalId = command.ContainsKey("externalId") ? command.getString("externalId") : null;
                                        var localId = command.ContainsKey("localId") ? command.getString("localId") : null;
                                        var type = command.getString("type");
                                        JObject data;
                                        try
                                        {
                                            // A FiscalCoreException is turned into an error
                                            // payload with its code and messages, so the sender
                                            // still gets a response; other exceptions fall to the
                                            // outer catch and leave currentId unchanged.
                                            data = ProcessCommandInternal(type, command);
                                            Log(ToLog(data));
                                        }
                                        catch (FiscalCoreException fce)
                                        {
                                            Log(fce, false);
                                            data = new JObject
                                            {
                                                ["status"] = (int) fce.Code,
                                                ["errorMessage"] = fce.Message,
                                                ["extCode"] = fce.ExtCode,
                                                ["extCode2"] = fce.ExtCode2
                                            };
                                        }

                                        // A response is sent only when the command had an
                                        // externalId and produced data; unknown command types
                                        // return null and get no response, yet their id still
                                        // counts as processed.
                                        if (data != null && !string.IsNullOrEmpty(externalId))
                                        {
                                            var response = new JObject
                                            {
                                                ["type"] = "response",
                                                ["command"] = type,
                                                ["externalId"] = externalId,
                                                ["localId"] = localId,
                                                ["data"] = data
                                            };

                                            SendWithQueue(webSocket, response);
                                        }

                                        // Reached only when processing and sending did not throw,
                                        // so the persisted id advances only for commands handled
                                        // without an unexpected error.
                                        saveStateFlag = true;
                                        currentId = id;
                                    }
                                    catch (Exception e)
                                    {
                                        Log(e, false);
                                    }

                                    if (saveStateFlag)
                                    {
                                        state["currentId"] = currentId;
                                        SaveState();
                                    }
                                }

                                // Every text message is acknowledged with the current last
                                // processed id, whether it was run, skipped as a duplicate or
                                // failed.
                                Send(webSocket, new JObject
                                {
                                    ["type"] = "ack",
                                    ["id"] = currentId
                                });
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log(e, true);
                    }
                }
                finally
                {
                    // Runs after both a normal close and a failure, before the reconnect delay.
                    isConnected = false;

                    if (!isDisposed)
                    {
                        Log("Connection closed");

                        lock (dataLock)
                        {
                            foreach (var client in clients)
                            {
                                try
                                {
                                    client.OnDisconnected();
                                }
                                catch (Exception e)
                                {
                                    Log(e, false);
                                }
                            }
                        }
                    }

                    // Waits up to 10 × 500 ms = 5 seconds before reconnecting, checking isDisposed
                    // every half second so disposal is not held up.
                    for (var i = 0; i < 10; i++)
                    {
                        if (isDisposed) break;
                        Thread.Sleep(500);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the log line for a response; "bitmaps" is replaced with "---" on a deep clone, so
        /// the object sent to the server keeps its full content.
        /// </summary>
        private string ToLog(JObject response)
        {
            if (response == null)
                return "null";

            if (response.ContainsKey("bitmaps"))
            {
                var js = ((JObject)response.DeepClone());
                js["bitmaps"] = "---";
                return js.ToString(Newtonsoft.Json.Formatting.None);
            }

            return response.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Failures are logged and not rethrown; the message is kept for the next connection
        /// instead. The queue is capped: with 11 entries, Count &gt; 10 drops the oldest before
        /// adding, so it never exceeds 11.
        /// </summary>
        private void SendWithQueue(ClientWebSocket clientWebSocket, JObject data)
        {
            try
            {
                Send(webSocket, data);
            }
            catch (Exception e)
            {
                Log(e, false);
                lock (queueLock)
                {
                    if (queue.Count > 10)
                        queue.RemoveAt(0);
                    queue.Add(data);
                }
            }
        }

        /// <summary>
        /// Returns the payload for a response, null for an unknown type, or throws
        /// FiscalCoreException for a failed operation.
        /// </summary>
        private JObject ProcessCommandInternal(string type, JObject command)
        {
            switch (type)
            {
                case "openAndCloseRec":
                {
                    // Without fmNumber or registrationNumber in the request, this module's fiscal
                    // memory number is filled in.
                    var data = command.getObject("data", true);
                    if (!data.ContainsKey("fmNumber") && !data.ContainsKey("registrationNumber"))
                        data["fmNumber"] = fiscalModule.FiscalMemoryNumber;
                    var FiscalWebServer = fiscalModule.FiscalCore.FiscalService.GetWebServerForCore(fiscalModule.FiscalCore);
                    // The receipt request goes through the core's web server handler, and its JSON
                    // reply is parsed here.
                    var jObject = FiscalWebServer.ExecuteRequest("bills/openAndCloseRec", data, Id).parseJson();
                    // A duplicate receipt is returned as a normal result, as is success; any other
                    // status becomes an exception built from the reply.
                    switch (jObject.getInt("status"))
                    {
                        case (int) FiscalErrorEnum.NO_ERRORS:
                        case (int) FiscalErrorEnum.DUPLICATE_RECEIPT:
                            return jObject;
                    }
                    throw new FiscalCoreException(jObject);
                }
                case "integrationMessage":
                {
                    var data = command.getObject("data", true);
                    string integrationId = data.getString("integrationId");
                    // Forwards the inner type and data to another integration of the same module;
                    // an unknown id raises a configuration error that the caller reports back.
                    BaseClientIntegration integration = fiscalModule.IntegrationManager.GetIntegration(integrationId);
                    if (integration != null)
                        return integration.ProcessMessage(data.getString("type"), data.getObject("data", true));
                    throw new FiscalCoreException(FiscalErrorEnum.CONFIGURATION_ERROR, "Интеграция с id " + integrationId + " не найдена");
                }
            }

            // Неизвестная команда
            return null;
        }

        #endregion

        #region Send

        /// <summary>
        /// Serializes to compact JSON and sends it in 1024-byte frames. For 2500 bytes the frames
        /// are 1024, 1024 and 452, and only the last has the end-of-message flag, because 2048 +
        /// 452 &gt;= 2500. sendLock keeps frames of messages sent from different threads from
        /// interleaving.
        /// </summary>
        private void Send(ClientWebSocket webSocket, JObject data)
        {
            var bytes = Encoding.UTF8.GetBytes(data.ToString(Newtonsoft.Json.Formatting.None));
            lock (sendLock)
            {
                for (int i = 0; i < bytes.Length; i += 1024)
                {
                    var buffer = new ArraySegment<byte>(bytes, i, Math.Min(1024, bytes.Length - i));
                    webSocket.SendAsync(buffer, WebSocketMessageType.Text, (i + buffer.Count) >= bytes.Length, cancellationToken.Token).Wait(cancellationToken.Token);
                }
            }
        }
        
        private void SendWithCheck(ClientWebSocket webSocket, JObject data)
        {
            // Used when the caller wants an immediate error instead of queuing, as when the socket
            // is absent or not open.
            if (webSocket == null || webSocket.State != WebSocketState.Open)
                throw new Exception("WebSocket client is not connected");
            
            Send(webSocket, data);
        }

        #endregion
        #region Integrational Messages

        /// <summary>
        /// The new subscriber is told the current state right away, OnConnected or OnDisconnected,
        /// under the same lock that the network thread uses for its notifications, so no change is
        /// missed between adding and notifying.
        /// </summary>
        public void Subscribe(IConnectedIntegration integration)
        {
            lock (dataLock)
            {
                clients.Add(integration);
                if (isConnected)
                {
                    try
                    {
                        integration.OnConnected();
                    }
                    catch (Exception e)
                    {
                        Log(e, false);
                    }
                }
                else
                {
                    try
                    {
                        integration.OnDisconnected();
                    }
                    catch (Exception e)
                    {
                        Log(e, false);
                    }
                }
            }
        }

        public void Unsubscribe(IConnectedIntegration integration)
        {
            lock (dataLock)
            {
                clients.Remove(integration);
            }
        }

        /// <summary>
        /// With queue set, a failed send is queued and this method does not throw; without it, a
        /// closed socket or send failure is rethrown as a configuration error.
        /// </summary>
        public void SendIntegrationMessage(string integrationId, JObject data, string password, bool queue)
        {
            try
            {
                var msg = new JObject();
                msg.put("type", "integrationMessage");
                msg.put("integrationId", integrationId);
                msg.put("data", data);
                // The hash is computed from the serialized data with the given password, or "---"
                // when the password is null.
                msg.put("hash", data.ToString().ToSha256(password ?? "---"));
            
                if (queue)
                    SendWithQueue(webSocket, msg);
                else
                    SendWithCheck(webSocket, msg);
            }
            catch (Exception e)
            {
                throw new FiscalCoreException(FiscalErrorEnum.CONFIGURATION_ERROR, e.Message);
            }
        }

        /// <summary>
        /// Stores the state object under statePath in the module preferences.
        /// </summary>
        private void SaveState()
        {
            fiscalModule.Preferences.Set(statePath, state);
        }

        #endregion
    
        #region Overrides

        /// <summary>
        /// Cancellation comes first so that the network thread's blocking waits end; the close is
        /// given at most 500 ms, and close or dispose errors are ignored.
        /// </summary>
        protected override void DisposeIntegration()
        {
            cancellationToken.Cancel();
            try
            {
                webSocket?.CloseAsync(WebSocketCloseStatus.Empty, string.Empty, CancellationToken.None).Wait(500);
            }
            catch
            {
            }
            try
            {
                webSocket?.Dispose();
            }
            catch
            {
            }
        }

        #endregion
    }
}
