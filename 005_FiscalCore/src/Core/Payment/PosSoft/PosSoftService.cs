/*
 * Talks to a payment service over one reused WebSocket: it sends a JSON request and reads a single
 * final JSON reply, skipping interim "wait" messages. Sales, refunds and settlements each take a
 * new CRN from PosSoftDbHandler. A sale's transaction is held in memory until
 * FinishPaymentInternal saves it under the fiscal document number, and refunds by document read it
 * back from there. Every request first sets an operations flag in global preferences, and a shift
 * close sends a settlement only while that flag is set. Receipt text from the service is reshaped
 * into tab-separated lines for printing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Numerics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Commons.Payments;
using Commons.Utils;
using FiscalCore.Core.Bills;
using FiscalCore.Core.DTO;
using FiscalCore.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Formatting = Newtonsoft.Json.Formatting;

namespace FiscalCore.Core.Payment.PosSoft
{
    public class PosSoftService : BasePaymentService
    {
        /// <summary>
        /// Sent with every sale and refund request; settlement requests do not carry it.
        /// </summary>
        private const int CURRENCY_CODE = 417;

        private readonly Uri serviceAddress;
        private readonly PosSoftDbHandler dbHandler;

        private PosSoftTransaction lastTransaction;
        /// <summary>
        /// Connection kept open between requests; ExecuteRequest reopens it when it is missing or
        /// not Open, and Disconnect disposes of it.
        /// </summary>
        private ClientWebSocket webSocket;

        public PosSoftService(
            BaseFiscalModuleWrapper fiscalModule,
            JObject serviceConfig,
            JObject specificConfig) : base(fiscalModule, serviceConfig, specificConfig, true)
        {
            // Without specific settings, the address and dbHandler stay null.
            if (specificConfig == null)
                return;
            serviceAddress = new Uri("ws://" + specificConfig.getString("host") + ":" +
                                     specificConfig.getString("port"));

            // The WebSocket replies are awaited for the same time, each message afresh.
            httpClient.Timeout = TimeSpan.FromSeconds(paymentTimeoutInSeconds);

            dbHandler = new PosSoftDbHandler(fiscalModule);
        }

        protected override string DefaultTitle
        {
            get { return "PosSoft"; }
        }


        private JObject ExecuteRequest(JObject request, bool lastOperationStatus)
        {
            try
            {
                // The flag is set before connecting, so even a request that fails leaves a
                // settlement due at the next shift close.
                SetLastOperations(lastOperationStatus);

                // A closed or faulted socket is disposed of and replaced, so a dropped connection
                // is recovered on the next request.
                if (webSocket == null || webSocket.State != WebSocketState.Open)
                {
                    // подключиться
                    Disconnect();
                    webSocket = new ClientWebSocket();
                    webSocket.ConnectAsync(serviceAddress, CancellationToken.None).Wait();
                }

                fiscalModule.Logger.Log(logTag + "-WEB", ToLog(request));

                var buffer = Encoding.UTF8.GetBytes(request.ToString(Formatting.None));

                webSocket.SendAsync(buffer, WebSocketMessageType.Text, true, CancellationToken.None);

                // Replies are read in chunks of up to 8192 bytes and joined in a MemoryStream
                // until EndOfMessage, so longer replies are still read whole.
                ArraySegment<byte> recBufferSegment = new ArraySegment<byte>(new byte[8192]);
                WebSocketReceiveResult result = null;

                // Each "wait" reply restarts the loop after 100 ms. Disposal, or no message within
                // the payment timeout, ends the waiting.
                while (!isDisposed)
                {
                    using (var ms = new MemoryStream())
                    using (var receiveTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(paymentTimeoutInSeconds)))
                    {
                        do
                        {
                            // Blocks the calling thread until a chunk arrives or the timeout token
                            // cancels the receive.
                            result = webSocket.ReceiveAsync(recBufferSegment, receiveTimeout.Token).Result;
                            ms.Write(recBufferSegment.Array, recBufferSegment.Offset, result.Count);
                        } while (result.EndOfMessage == false);

                        ms.Seek(0, SeekOrigin.Begin);

                        using (var reader = new StreamReader(ms, Encoding.UTF8))
                        {
                            var responseString = reader.ReadToEnd();

                            // An empty reply is reported as the service not being ready rather
                            // than being retried.
                            if (string.IsNullOrEmpty(responseString))
                            {
                                throw new Exception("Сервис не готов");
                            }

                            var response = JObject.Parse(responseString);

                            // Case is ignored only for "wait"; the "sale" check in ProcessResponse
                            // compares exactly.
                            if (response.ContainsKey("operation") &&
                                response.getString("operation").Equals("wait", StringComparison.InvariantCultureIgnoreCase)
                               )
                            {
                                Console.WriteLine(logTag + "-WEB: wait");
                                Thread.Sleep(100);
                                continue;
                            }
                            else
                            {
                                fiscalModule.Logger.Log(logTag + "-WEB", ToLog(response));
                                    
                                // A final reply must name its operation and carry result true;
                                // otherwise the error text comes from responseText, then from
                                // responseCode, then from a fixed message.
                                if (!response.ContainsKey("operation"))
                                {
                                    throw new Exception("Сервис не готов");
                                }

                                if (!response.getBool("result"))
                                {
                                    throw new Exception(response.ContainsKey("responseText") ? response.getString("responseText") :
                                        response.ContainsKey("responseCode") ? response.getString("responseCode") :
                                    "Ошибка выполнения запроса");
                                }

                                return response;
                            }
                        }
                    }
                }

                // Reached only when the service is disposed while waiting for a reply.
                throw new Exception("Сервис останавливается");
            }
            catch (Exception e)
            {
                // Every failure, including connection and parse errors, is logged and rethrown as
                // ERR_PAYMENT with the service title. A TaskCanceledException is shown as the
                // fixed no-answer message, and the text is also kept in errorMessage.
                e = Helper.WalkError(e);

                fiscalModule.Logger.Log(logTag + "-WEB", e.Message);

                errorMessage = e is TaskCanceledException ? "Платёжный сервис не отвечает" : e.Message;

                throw new FiscalCoreException(FiscalErrorEnum.ERR_PAYMENT,
                    $"Ответ {Title}: {errorMessage}");
            }
        }

        private string ToLog(JObject data)
        {
            return data.ToString(Formatting.None);
        }


        private void SetLastTransaction(PosSoftTransaction transaction)
        {
            lastTransaction = transaction;
        }

        private PosSoftTransaction GetLastTransaction()
        {
            return lastTransaction;
        }

        protected override bool ExecutePaymentInternal(Invoice invoice) {
            // The terminal gets the integer amount, while the stored transaction takes its amount
            // from the decimal invoice.Amount.
            long amount = (long)invoice.AmountInt;

            var companyData = fiscalModule.RegistrationData;
            var paymentRequest = new JObject() {
                ["operation"] = "sale",
                ["CRN"] = dbHandler.GetNextTransactionId(),
                ["amount"] = amount,
                ["currency"] = CURRENCY_CODE,
            };
            var result = ExecuteRequest(paymentRequest, true);
            var transaction = ProcessResponse(invoice.Amount, result, out var receiptData);
            // The RRN serves as the invoice's transaction number, and the JSON lets
            // ExecuteRefundInternal rebuild the transaction later.
            invoice.AddTransaction(transaction.Rrn, Type, this.Id, transaction.TransactionDate, receiptData).TransactionData =
                transaction.ToJson();
            this.SetLastTransaction(transaction);

            return true;
        }

        /// <summary>
        /// Builds a transaction only for a "sale" reply, so refund callers get null and use only
        /// the receipt text; the date is the fiscal core's current time, not one taken from the
        /// reply.
        /// </summary>
        private PosSoftTransaction ProcessResponse(decimal amount, JObject response, out string receiptData)
        {
            receiptData = null;
            StringBuilder sb = new StringBuilder();
            PosSoftTransaction transaction = null;

            // оплата 
            if (response.getString("operation").Equals("sale")) {
                transaction = new PosSoftTransaction(
                    response.getLong("CRN"),
                    response.ContainsKey("rrn") ? response.getString("rrn") : string.Empty,
                    response.ContainsKey("refNum") ? response.getString("refNum") : string.Empty,
                    fiscalModule.FiscalCore.NowUnsafe,
                    amount.createMoney()
                );
            }

            // Each non-blank line is trimmed. A line padded on both sides becomes tab, text, tab;
            // a line with no edge spaces is split at its first double space into text, tab, text;
            // other lines just stay trimmed. For example, " TOTAL " becomes tab, TOTAL, tab; "Sum
            // 12.50" becomes Sum, tab, 12.50; and " Card" becomes Card.
            if (response.ContainsKey("cardholderReceipt"))
            {
                var lines = response.getString("cardholderReceipt").Split("\n");
                foreach (var line in lines)
                {
                    if (string.IsNullOrEmpty(line.Trim()))
                        continue;

                    var ln = line.Trim();

                    if (line.StartsWith(" ") && line.EndsWith(" "))
                    {
                        ln = "\t" +  line.Trim() + "\t";
                    }
                    else if (!line.StartsWith(" ") && !line.EndsWith(" "))
                    {
                        if (line.Contains("  "))
                        {
                            var pt = line.Split("  ", 2);
                            ln = pt[0].Trim() + "\t" + pt[1].Trim();
                        }
                    }

                    // Lines are joined with newlines, and blank lines are dropped entirely.
                    if (sb.Length > 0)
                        sb.Append("\n");
                    sb.Append(ln);
                }
            }

            // An empty result leaves receiptData null rather than an empty string.
            if (sb.Length > 0)
            { 
                receiptData = sb.ToString();
            }

            return transaction;
        }

        protected override bool ExecuteRefundInternal(string sourceFmNumber, ulong sourceFdNumber,
            List<BillItem> billItems, List<PayItem> payItems)
        {
            // The decimal total is the amount refunded; RefundInternal converts it back to an
            // integer amount.
            decimal amount = payItems.Sum(x => x.TotalMoney);
            BigInteger amountInt = payItems.Sum(x => (long)x.Total);

            // A document from another fiscal memory cannot be looked up locally, so it is
            // rejected.
            if (!sourceFmNumber.Equals(fiscalModule.FiscalMemoryNumber))
                throw new FiscalCoreException(FiscalErrorEnum.ERR_PAYMENT,
                    $"Ответ {Title}: неизвестный ФН {sourceFmNumber}");

            var sourceTransaction = dbHandler.GetTransaction(sourceFdNumber);

            if (sourceTransaction is null)
                throw new FiscalCoreException(FiscalErrorEnum.ERR_PAYMENT, 
                    $"Ответ {Title}: не найдена транзакция для ФД {sourceFdNumber}");

            RefundInternal(sourceTransaction, amount, out var receiptData );
            AddPrintReceiptData(payItems, receiptData);

            return true;
        }
        
        protected override bool ExecuteRefundInternal(PaymentTransaction transaction, decimal amount)
        {
            // The data comes from ToJson in ExecutePaymentInternal, and the refund receipt
            // replaces the transaction's receipt.
            var posSoftTransaction = PosSoftTransaction.FromJson(transaction.TransactionData);
            RefundInternal(posSoftTransaction, amount, out var receipt);
            transaction.Receipt = receipt;

            return true;
        }

        private void RefundInternal(PosSoftTransaction transaction, decimal amount, out string receipt)
        {
            // Each refund takes a new CRN rather than the sale's and points at the original sale
            // through rrn and refNum.
            var refundRequest =
                new JObject
                {
                    ["operation"] = "refund",
                    ["CRN"] = dbHandler.GetNextTransactionId(),
                    ["amount"] = (long)amount.createMoney(),
                    ["currency"] = CURRENCY_CODE,
                };

            // Each reference is sent only when it is non-empty, so a transaction lacking one still
            // refunds through the other.
            if (!string.IsNullOrEmpty(transaction.Rrn))
            {
                refundRequest["rrn"] = transaction.Rrn;
            }

            if (!string.IsNullOrEmpty(transaction.QrRef))
            {
                refundRequest["refNum"] = transaction.QrRef;
            }

            var result = ExecuteRequest(refundRequest, true);
            // Called only for the receipt text; the returned transaction is null for a refund
            // reply.
            ProcessResponse(amount, result, out receipt);
        }

        protected override bool FinishPaymentInternal(ulong docId, List<PayItem> payItems)
        {
            var transaction = GetLastTransaction();
            if (transaction != null)
            {
                // Saves the pending sale under the fiscal document so that refunds by document can
                // find it; with nothing pending, the method still reports success.
                dbHandler.AddTransaction(docId, transaction);
                SetLastTransaction(null);
            }

            return true;
        }

        protected override bool CancelLastPaymentInternal()
        {
            var transaction = this.GetLastTransaction();
            if (transaction != null)
            {
                // Cancels a sale not yet tied to a document by refunding its full stored amount.
                // The pending transaction is dropped only after the request succeeds, so a failed
                // cancel can be tried again.
                var refundRequest =
                    new JObject
                    {
                        ["operation"] = "refund",
                        ["CRN"] = dbHandler.GetNextTransactionId(),
                        ["amount"] = (long)transaction.Amount,
                        ["currency"] = CURRENCY_CODE
                    };

                if (!string.IsNullOrEmpty(transaction.Rrn))
                {
                    refundRequest["rrn"] = transaction.Rrn;
                }

                if (!string.IsNullOrEmpty(transaction.QrRef))
                {
                    refundRequest["refNum"] = transaction.QrRef;
                }

                ExecuteRequest(refundRequest, true);
                SetLastTransaction(null);
                return true;
            }

            return false;
        }

        private bool HasOperations()
        {
            // Keyed by service id in the fiscal core's global preferences; false when it has never
            // been set.
            return fiscalModule.FiscalCore.GlobalPreferences.GetBool($"payment_{id}_operations", false);
        }
        
        private void SetLastOperations(bool value)
        {
            fiscalModule.FiscalCore.GlobalPreferences.Set($"payment_{id}_operations", value);
        }

        protected override string CloseShiftInternal()
        {
            try
            {
                dbHandler.Cleanup();
            }
            catch (Exception e)
            {
                fiscalModule.Logger.Log(e);
            }

            // With no request since the last successful settlement, there is nothing to settle.
            if (!HasOperations())
                return null;

            var request = new JObject() {
                ["operation"] = "settlement",
                ["CRN"] = dbHandler.GetNextTransactionId()
            };
            // The flag is cleared only after the settlement succeeds, so a failed one is retried at
            // the next shift close.
            ExecuteRequest(request, true);
            SetLastOperations(false);

            return null;
        }  
        
        private void Disconnect()
        {
            try
            {
                // Waits at most 500 ms for the close handshake; any error while closing or
                // disposing is ignored, and the field is cleared either way.
                webSocket?.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(500);
                webSocket?.Dispose();
            }
            catch
            {}
            webSocket = null;
        }

        public override void DisposeInternal()
        {
            // Drops the WebSocket on disposal; the receive loop also checks isDisposed between
            // messages.
            Disconnect();
        }
    }

    /// <summary>
    /// Immutable record of one sale. ToJson and FromJson use the same key names, and the CRN is
    /// stored under transactionNumber.
    /// </summary>
    public class PosSoftTransaction
    {
        private readonly long transactionId;
        private readonly string rrn;
        private readonly string qrRef;
        private readonly DateTime transactionDate;
        private readonly BigInteger amount;

        public PosSoftTransaction(long transactionId, string rrn, string qrRef, DateTime transactionDate, BigInteger amount)
        {
            this.transactionId = transactionId;
            this.rrn = rrn;
            this.qrRef = qrRef;
            this.transactionDate = transactionDate;
            this.amount = amount;
        }

        public long TransactionId => transactionId;
        public string Rrn => rrn;
        public string QrRef => qrRef;
        public DateTime TransactionDate => transactionDate;
        public BigInteger Amount => amount;

        public JObject ToJson()
        {
            try
            {
                var json = new JObject();
                json.put("transactionNumber", transactionId);
                json.put("rrn", rrn);
                json.put("qrRef", QrRef);
                json.put("transactionDate", transactionDate.dateToString());
                // An amount outside the long range throws and is reported as ERR_FORMAT.
                json.put("amount", (long)amount);
                return json;
            }
            catch (Exception e)
            {
                throw new FiscalCoreException(FiscalErrorEnum.ERR_FORMAT, e.Message);
            }
        }

        /// <summary>
        /// Any failure while reading a key or parsing the date is reported as ERR_FORMAT.
        /// </summary>
        public static PosSoftTransaction FromJson(JObject data)
        {
            try
            {
                return new PosSoftTransaction(
                    data.getLong("transactionNumber"),
                    data.getString("rrn"),
                    data.getString("qrRef"),
                    data.getString("transactionDate").parseDate(),
                    data.getLong("amount")
                );
            }
            catch (Exception e)
            {
                throw new FiscalCoreException(FiscalErrorEnum.ERR_FORMAT, e.Message);
            }
        }
    }
}
