/*
 * Drives a PayMob card or QR terminal through an HTTP service. Payments and refunds start an
 * operation, then poll its status until it leaves WAIT or 000. The last successful payment is held
 * in memory until FinishPaymentInternal saves it under its fiscal document id through
 * PayMobWebDbHandler, and a refund by fiscal document reads it back from there. A preference flag
 * records that a payment or refund ran, so that CloseShiftInternal sends closeday only when it is
 * set, after pruning old stored rows.
 */
using Commons.Payments;
using Commons.Utils;
using FiscalCore.Core.Bills;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace FiscalCore.Core.Payment.PayMob_Web
{
    /// <summary>
    /// Every command is a GET with its arguments in the query string. Payments and refunds then
    /// poll "status" while it is WAIT or 000. The terminal's processId is cached per invoice or
    /// refund, so a retry after a crash or restart resumes the same operation instead of starting a
    /// second one.
    /// </summary>
    public class PayMobWebService : BasePaymentService
    {

        /// <summary>
        /// Built only when a specific config is given; it holds finished payments so they can be
        /// refunded by fiscal document number.
        /// </summary>
        private readonly PayMobWebDbHandler dbHandler;

        private readonly Uri serviceAddress;
        private readonly bool fullRefunds;
        private readonly bool printPaymentReceipts;
        private readonly bool printRefundReceipts;
        private readonly bool printCloseShiftReceipts;
        private readonly bool printXReport;
        /// <summary>
        /// The payment that succeeded but has not yet been tied to a fiscal document.
        /// FinishPaymentInternal saves and clears it, and CancelLastPaymentInternal reverses and
        /// clears it.
        /// </summary>
        private PayMobWebTransaction lastTransaction;
        /// <summary>
        /// Maps response keys to the labels printed on the card slip. GetReceipt works on a copy,
        /// because it removes each key once printed.
        /// </summary>
        private readonly IDictionary<string, string> receiptFields = new Dictionary<string, string>
            {
                { "rrn", "RRN" },
                { "method", "Метод оплаты" },
                { "icc", "Тип карты" },
                { "cardMask", "Карта" },
                { "hostResponseCode", "Ответ хоста" },
                { "authorizationCode", "Код авторизации" },
                { "terminalId", "ID терминала" },
                { "orderNumber", "Номер заказа" },
                { "transactionId", "Номер транзакции" }
            };

        public PayMobWebService(BaseFiscalModuleWrapper fiscalModule,
                JObject serviceConfig,
                JObject specificConfig) : base(fiscalModule, serviceConfig, specificConfig, true)
        {
            // Without a specific config the constructor stops here, so serviceAddress and
            // dbHandler stay null and every flag stays false.
            if (specificConfig == null)
            {
                return;
            }
            serviceAddress = new(Helper.getString(specificConfig, "url").TrimEnd('/'));
            // The first three flags are off unless set in the config. The close-shift receipt and
            // X-report flags are on unless set to false.
            fullRefunds = specificConfig.ContainsKey("fullRefunds") && Helper.getBool(specificConfig, "fullRefunds");
            printPaymentReceipts = specificConfig.ContainsKey("printPaymentReceipts") && Helper.getBool(specificConfig, "printPaymentReceipts");
            printRefundReceipts = specificConfig.ContainsKey("printRefundReceipts") && Helper.getBool(specificConfig, "printRefundReceipts");
            printCloseShiftReceipts = !specificConfig.ContainsKey("printCloseShiftReceipts") || Helper.getBool(specificConfig, "printCloseShiftReceipts");
            printXReport = !specificConfig.ContainsKey("printXReport") || Helper.getBool(specificConfig, "printXReport");
            // Each GET, including every status poll, may take up to the payment timeout before
            // HttpClient cancels it. The cancellation surfaces as a TaskCanceledException.
            httpClient.Timeout = TimeSpan.FromSeconds(paymentTimeoutInSeconds);
            dbHandler = new PayMobWebDbHandler(fiscalModule);
        }

        protected override string DefaultTitle
        {
            get => "PayMob";
        }

        /// <summary>
        /// Sends one GET command and returns the parsed JSON body. Every failure is rethrown as a
        /// DEVICE_ERROR whose message starts with the title prefix. A reply with status fail
        /// carries ExtCode 1, which GetStatus uses to tell a terminal rejection from a transport
        /// error.
        /// </summary>
        private JObject ExecuteRequest(string command, JObject request, bool log = true)
        {
            try
            {
                UriBuilder uriBuilder = new(new Uri(serviceAddress, command));

                var queryParams = HttpUtility.ParseQueryString(uriBuilder.Query);

                // Each request property becomes a query parameter, and an existing key is
                // overwritten. Converting the collection back to a string URL-encodes the values.
                foreach (var param in request)
                {
                    queryParams[param.Key] = param.Value.ToString();
                }

                uriBuilder.Query = queryParams.ToString();

                var requestUrl = uriBuilder.ToString();

                if (log)
                {
                    fiscalModule.Logger.Log(logTag, requestUrl);
                }

                using (var httpRequest = new HttpRequestMessage(HttpMethod.Get, requestUrl))
                {
                    using (var response = httpClient.Send(httpRequest))
                    {
                        // The body is parsed before the status code is checked. A non-JSON body
                        // therefore throws here and reaches the generic catch instead of the HTTP
                        // error branch.
                        var responseJson = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                        if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            fiscalModule.Logger.LogError(logTag, ToLog(command, responseJson));
                            throw new FiscalCoreException(FiscalErrorEnum.DEVICE_ERROR,
                                responseJson.ContainsKey("hostResultDesc") ? Helper.getString(responseJson, "hostResultDesc") :
                                    (responseJson.ContainsKey("message") ? Helper.getString(responseJson, "message") : "Ошибка POS терминала"));
                        }
                        else if (Helper.getString(responseJson, "status").Equals("fail", StringComparison.InvariantCultureIgnoreCase))
                        {
                            fiscalModule.Logger.Log(logTag, ToLog(command, responseJson));
                            throw new FiscalCoreException(FiscalErrorEnum.DEVICE_ERROR,
                                responseJson.ContainsKey("hostResultDesc") ? Helper.getString(responseJson, "hostResultDesc") :
                                    (responseJson.ContainsKey("message") ? Helper.getString(responseJson, "message") : "Ошибка POS терминала"), 1, 0);
                        }
                        else if (log)
                            fiscalModule.Logger.Log(logTag, ToLog(command, responseJson));
                        return responseJson;
                    }
                }
            }
            catch (FiscalCoreException fe)
            {
                errorMessage = fe.Message;
                // The prefix check stops the title from being added twice when an already-prefixed
                // exception passes through again.
                if (!errorMessage.StartsWith($"Ответ {Title}"))
                    errorMessage = $"Ответ {Title}: {errorMessage}";
                throw new FiscalCoreException(FiscalErrorEnum.DEVICE_ERROR, errorMessage, fe.ExtCode, fe.ExtCode2);
            }
            catch (Exception e)
            {
                e = Helper.WalkError(e);
                fiscalModule.Logger.Log(logTag, e);
                // HttpClient reports a timeout as TaskCanceledException, and that case is shown as
                // the service not responding.
                errorMessage = e is TaskCanceledException ? "Платёжный сервис не отвечает" : e.Message;
                if (!errorMessage.StartsWith($"Ответ {Title}"))
                    errorMessage = $"Ответ {Title}: {errorMessage}";
                throw new FiscalCoreException(FiscalErrorEnum.DEVICE_ERROR, errorMessage);
            }
        }

        private string ToLog(string command, JObject data)
        {
            return command + ": " + data.ToString(Formatting.None);
        }

        private void SetLastTransaction(PayMobWebTransaction transaction)
        {
            lastTransaction = transaction;
        }

        private PayMobWebTransaction GetLastTransaction()
        {
            return lastTransaction;
        }

        /// <summary>
        /// The flag is persisted in preferences under this service's id, so it survives a restart
        /// and separate instances keep separate flags.
        /// </summary>
        private void SetIsDayOpened(bool value)
        {
            fiscalModule.Preferences.Set($"payMobDayOpened_{id}", value);
        }
        private bool IsDayOpened()
        {
            return fiscalModule.Preferences.GetBool($"payMobDayOpened_{id}", false);
        }

        /// <summary>
        /// Resumes a cached operation for this invoice when its status is WAIT with a real
        /// response, or 000. Otherwise it starts a new payment, then polls while the status is
        /// WAIT or 000, until the service is disposed.
        /// </summary>
        protected override bool ExecutePaymentInternal(Invoice invoice)
        {
            // AmountInt is the integer amount that is stored and later compared in refunds. Amount
            // is the decimal sent to the terminal.
            var amountInt = invoice.AmountInt;
            var amount = invoice.Amount;
            var cacheId = invoice.CacheId;
            var cachedId = GetCachedTransactionId(cacheId);
            JObject response = null;

            try
            {
                string transactionId = null;
                string status = "WAIT";

                if (!string.IsNullOrEmpty(cachedId))
                {
                    Log($"Cached transaction found: {cachedId}");
                    status = GetStatus(cachedId, printPaymentReceipts, out response);
                    Log($"Cached transaction status = {status}");
                    // && binds tighter than ||. A WAIT status with a null response means GetStatus
                    // hit a transport error, so that cached id is not resumed and a new payment is
                    // started. Any status other than WAIT or 000 also starts a new payment.
                    if (status.Equals("WAIT") && response != null || status.Equals("000"))
                    { //WAIT, 000
                        transactionId = cachedId;
                    }
                }
                if (string.IsNullOrEmpty(transactionId))
                {
                    var request = new JObject
                    {
                        { "amount", GetAmount(amount) },
                        { "owncheque", printPaymentReceipts },
                        { "printsecondcheque", false },
                        { "processId", GetNewId() }
                    };
                    response = ExecuteRequest("payment", request);

                    transactionId = response["processId"].ToString();
                    status = Helper.getString(response, "status").ToUpper();

                    // Only an operation the terminal reports as WAIT is cached. A payment that
                    // finishes in its first reply is never written to the cache.
                    if (status.Equals("WAIT"))
                    {
                        SetCachedTransactionId(cacheId, transactionId);
                    }
                }
                // The method starts as card and is replaced by chequeInfo.method only on success.
                // Uuid holds the processId, which refunds and reversals send as transactionId.
                var lTransaction = new PayMobWebTransaction(transactionId, "card", fiscalModule.FiscalCore.NowUnsafe, amountInt);
                SetLastTransaction(lTransaction);
                // Marks the day as opened before polling, so a later shift close sends closeday
                // even if this payment fails.
                SetIsDayOpened(true);

                // Each GetStatus call sleeps 500 ms first. Transport errors keep the status at
                // WAIT, so polling ends only on a final status, on disposal, or when CheckAbort
                // throws.
                while (!isDisposed && InProgress(status))
                {
                    status = GetStatus(transactionId, printPaymentReceipts, out response);
                    CheckAbort();
                }

                fiscalModule.Logger.Log(logTag, response?.ToString(Formatting.None));
                if (status.Equals("SUCCESS"))
                {
                    lTransaction.Method = Helper.getString(Helper.getObject(response, "chequeInfo", true), "method");
                    SetLastTransaction(lTransaction);
                    // The processId becomes the invoice transaction id. The serialized transaction
                    // is stored with it, so ExecuteRefundInternal(PaymentTransaction, ...) can
                    // rebuild it.
                    invoice.AddTransaction(lTransaction.Uuid, Type, Id,
                        lTransaction.TransactionDate, GetReceipt(response)).TransactionData = lTransaction.ToJson();
                    return true;
                }
                // WAIT or 000 survives the loop only when disposing. The cache is then kept, so the
                // next attempt resumes the operation.
                if (!InProgress(status))
                {
                    SetCachedTransactionId(cacheId, null);
                }
                // A FAIL produced by GetStatus carries the terminal's text in hostResultDesc.
                // Otherwise the raw status is shown.
                string message = response != null && response.ContainsKey("hostResultDesc") ? Helper.getString(response, "hostResultDesc") : status;
                throw new FiscalCoreException(FiscalErrorEnum.DEVICE_ERROR, isDisposed ?
                    "Платёжное ядро останавливается" : $"{Title} вернул статус {message}");
            }
            catch (Exception)
            {
                CancelCurrentOperation();
                SetLastTransaction(null);
                throw;
            }
        }

        private void CancelCurrentOperation()
        {
            // canceloperation is sent only when the base class marked the request as aborted. An
            // error from that call is ignored so that the original exception is the one rethrown.
            if (requestAborted)
            {
                try { ExecuteRequest("canceloperation", new JObject()); } catch { }
            }
        }

        private string GetAmount(decimal amount)
        {
            // decimal.ToString follows the current culture. Under a comma-decimal culture 150.5
            // becomes 150,5, and the replace turns it into 150.5 for the query string.
            return amount.ToString().Replace(',', '.');
        }

        private string GetNewId()
        {
            return Guid.NewGuid().ToString();
        }

        private string GetReceipt(JObject response)
        {
            StringBuilder cardData = new();
            // chequeInfo is printed first and each printed key is removed, so a field present at
            // both levels comes only from chequeInfo. The top level only fills in fields that
            // chequeInfo lacks.
            Dictionary<string, string> fields = new(receiptFields);
            if (response.ContainsKey("chequeInfo"))
            {
                PrintChunk(fields, Helper.getObject(response, "chequeInfo", true), cardData);
            }
            PrintChunk(fields, response, cardData);
            return cardData.ToString();
        }

        private void PrintChunk(IDictionary<string, string> fields, JObject response, StringBuilder cardData)
        {
            // ToArray takes a snapshot, because removing keys from the dictionary while
            // enumerating it directly would throw.
            foreach (var field in fields.ToArray())
            {
                if (response.ContainsKey(field.Key))
                {
                    if (cardData.Length > 0)
                    {
                        cardData.Append("\n");
                    }
                    // Each line is the label, a tab, then the value, and lines are separated by
                    // \n.
                    cardData.Append($"{field.Value}\t{response[field.Key]}");
                    fields.Remove(field.Key);
                }
            }
        }

        protected override bool ExecuteRefundInternal(string sourceFmNumber, ulong sourceFdNumber, List<BillItem> billItems, List<PayItem> payItems)
        {
            decimal amount = payItems.Sum(x => x.TotalMoney);
            // Refund amounts are summed from the pay items' integer totals, which are the same
            // units as the stored transaction amount.
            BigInteger amountInt = payItems.Sum(x => (long)x.Total);
            // Only documents of the currently attached fiscal memory can be refunded here, since
            // the stored transactions are keyed by document number alone.
            if (!sourceFmNumber.Equals(fiscalModule.FiscalMemoryNumber))
            {
                throw new FiscalCoreException(FiscalErrorEnum.DEVICE_ERROR, $"Ответ {Title}: неизвестный ФН {sourceFmNumber}");
            }
            // This finds the row that FinishPaymentInternal saved for the original sale document.
            var transaction = dbHandler.GetTransaction(sourceFdNumber);
            if (transaction == null)
                throw new FiscalCoreException(FiscalErrorEnum.DEVICE_ERROR, $"Ответ {Title}: не найдена транзакция для ФД {sourceFdNumber}");
            RefundInternal(transaction, amountInt, out string receipt);
            AddPrintReceiptData(payItems, receipt);

            return true;
        }

        protected override bool ExecuteRefundInternal(PaymentTransaction transaction, decimal amount)
        {
            // The transaction is rebuilt from the JSON that ExecutePaymentInternal attached to the
            // invoice transaction.
            var paymobTransaction = PayMobWebTransaction.FromJson(transaction.TransactionData);
            RefundInternal(paymobTransaction, Helper.createMoney(amount), out string receipt);
            transaction.Receipt = receipt;
            return true;
        }

        private void RefundInternal(PayMobWebTransaction rTransaction, BigInteger amountInt, out string receipt)
        {
            // The cache key combines the original processId and the amount. A retry of the same
            // refund resumes it, while a different amount against the same payment gets its own
            // entry. Example: processId abc and amount 15000 give t-abc-15000.
            var refundId = $"t-{rTransaction.Uuid}-{amountInt}";
            var cachedId = GetCachedTransactionId(refundId);
            JObject response = null;

            string transactionId = null;
            string status = "WAIT";
            if (!string.IsNullOrEmpty(cachedId))
            {
                status = GetStatus(cachedId, printRefundReceipts, out response);
                if (status.Equals("WAIT") && response != null || status.Equals("000"))
                { //WAIT, 000
                    transactionId = cachedId;
                }
            }

            if (string.IsNullOrEmpty(transactionId))
            {
                JObject data;
                string request;

                // With fullRefunds, only a reversal of the whole payment is allowed. Otherwise a
                // partial refund up to the original amount is sent.
                if (fullRefunds)
                {
                    if (amountInt != rTransaction.Amount)
                    {
                        throw new FiscalCoreException(FiscalErrorEnum.DEVICE_ERROR,
                            "Для этого способа оплат доступна лишь полная отмена суммы, сумма для отмены должна быть " + Helper.toMoneyPrintable(rTransaction.Amount));
                    }
                    //Для полной отмены достаточно просто указать идентификатор транзакции и тип отмены.
                    data = new JObject
                    {
                        { "method", rTransaction.Method.Equals("qr", StringComparison.InvariantCultureIgnoreCase) ? "qr" : "card"},
                        { "transactionId", rTransaction.Uuid },
                        { "owncheque", printRefundReceipts },
                        { "printsecondcheque", false },
                        { "processId", GetNewId() }
                    };
                    request = "reversal";
                }
                else //Refund
                {
                    if (amountInt > rTransaction.Amount)
                    {
                        throw new FiscalCoreException(FiscalErrorEnum.DEVICE_ERROR,
                            "Сумма для возврата не может быть больше суммы платежа " + Helper.toMoneyPrintable(rTransaction.Amount));
                    }
                    //Для частичной отмены платежа, также указывается сумма возврата.
                    data = new JObject
                    {
                        { "method", rTransaction.Method.Equals("qr", StringComparison.InvariantCultureIgnoreCase) ? "qr" : "card"},
                        { "transactionId", rTransaction.Uuid },
                        { "owncheque", printRefundReceipts },
                        { "printsecondcheque", false },
                        { "processId", GetNewId() },
                        { "amount", GetAmount(Helper.toMoneyDecimal(amountInt))}
                    };
                    request = "refund";
                }

                response = ExecuteRequest(request, data);
                transactionId = response["processId"].ToString();
                status = Helper.getString(response, "status").ToUpper();

                if (status.Equals("WAIT"))
                {
                    SetCachedTransactionId(refundId, transactionId);
                }
            }
            SetIsDayOpened(true);
            try
            {
                // Unlike the payment path, only the polling loop is guarded here. canceloperation
                // is attempted only for failures raised while waiting.
                while (!isDisposed && InProgress(status))
                {
                    status = GetStatus(transactionId, printRefundReceipts, out response);
                    CheckAbort();
                }
            }
            catch { 
                CancelCurrentOperation();
                throw;
            }

            fiscalModule.Logger.Log(logTag, response?.ToString(Formatting.None));
            if (status.Equals("SUCCESS"))
            {
                // The refund cache entry is cleared on success, so a later refund of the same
                // amount starts a new operation.
                SetCachedTransactionId(refundId, null);
                rTransaction.Method = Helper.getString(Helper.getObject(response, "chequeInfo", true), "method");
                receipt = GetReceipt(response);
            }
            else
            {
                // WAIT or 000 remains only when disposing, and then the cache entry is kept for
                // resumption.
                if (!InProgress(status))
                {
                    SetCachedTransactionId(refundId, null);
                }
                string message = response != null && response.ContainsKey("hostResultDesc") ? (response != null ? 
                    Helper.getString(response, "hostResultDesc") : null) : status;
                throw new FiscalCoreException(FiscalErrorEnum.DEVICE_ERROR, isDisposed ?
                    "Платёжное ядро останавливается" : $"{Title} вернул статус {message}");
            }
        }

        /// <summary>WAIT and 000 are the statuses of an operation the terminal is still running.</summary>
        private static bool InProgress(string status) => status.Equals("WAIT") || status.Equals("000");

        /// <summary>
        /// Returns the upper-cased status after a 500 ms pause, without logging the request.
        /// Transport or HTTP errors yield WAIT with a null response. A terminal fail, marked by
        /// ExtCode 1, yields FAIL with a synthetic response whose hostResultDesc carries the error
        /// message.
        /// </summary>
        private string GetStatus(string transactionId, bool printReceipts, out JObject response)
        {
            var status = "WAIT";
            try
            {
                Thread.Sleep(500);
                var request = new JObject
                {
                    { "processId", transactionId },
                    { "owncheque", printReceipts },
                    { "printsecondcheque", false },
                };
                response = ExecuteRequest("status", request, false);
                // A reply without a status key keeps WAIT, so the callers poll again.
                if (response.ContainsKey("status"))
                {
                    status = Helper.getString(response, "status").ToUpper();
                }
            }
            catch (Exception e)
            {
                if (e is FiscalCoreException fe && fe.ExtCode == 1)
                {
                    response = new JObject
                    {
                        { "status", "FAIL"},
                        { "hostResultDesc", e.Message }
                    };
                    status = "FAIL";
                }
                else response = null;
            }
            return status;
        }

        /// <summary>
        /// Ties the held payment to its fiscal document so that it can be refunded by document
        /// number later. Clearing it afterwards keeps a second call from inserting a duplicate
        /// DOC_ID.
        /// </summary>
        protected override bool FinishPaymentInternal(ulong docId, List<PayItem> payItems)
        {
            var transaction = GetLastTransaction();
            if (transaction != null)
            {
                dbHandler.AddTransaction(docId, transaction);
                SetLastTransaction(null);
            }
            return true;
        }

        /// <summary>
        /// Reverses a payment that succeeded but was never finished into a document. It is cleared
        /// before the request, so if the reversal throws it is no longer held. This is a single
        /// request without status polling. It returns false when no payment is held.
        /// </summary>
        protected override bool CancelLastPaymentInternal()
        {
            var transaction = GetLastTransaction();
            if (transaction != null)
            {
                SetLastTransaction(null);
                var data = new JObject
                {
                    { "method", transaction.Method.Equals("qr", StringComparison.InvariantCultureIgnoreCase) ? "qr" : "card" },
                    { "transactionId", transaction.Uuid },
                    { "owncheque", printRefundReceipts },
                    { "printsecondcheque", false },
                    { "processId", GetNewId() }
                };
                ExecuteRequest("reversal", data);
                return true;
            }
            return false;
        }

        public override bool CanAbort()
        {
            return true;
        }

        protected override void PrintXReportInternal()
        {
            if (!printXReport)
            {
                return;
            }
            var data = new JObject
            {
                { "processId", GetNewId() }
            };
            // Sent only when printXReport is enabled. The reply is logged but not otherwise used.
            ExecuteRequest("shortreport", data);
        }

        /// <summary>
        /// Each step is logged and swallowed on error, so shift closing on the fiscal side never
        /// fails because of this service. It returns null.
        /// </summary>
        protected override string CloseShiftInternal()
        {
            try
            {
                // Pruning runs on every shift close, whether or not the day was opened.
                dbHandler.Cleanup();
            }
            catch (Exception e)
            {
                fiscalModule.Logger.Log(e);
            }
            try
            {
                if (IsDayOpened())
                {
                    // The flag is cleared before the request, so a failing closeday is not retried
                    // at the next shift close unless a new payment or refund sets the flag again.
                    SetIsDayOpened(false);
                    var data = new JObject
                    {
                        { "processId", GetNewId() },
                        { "owncheque", printCloseShiftReceipts }
                    };
                    ExecuteRequest("closeday", data);
                }
            }
            catch (Exception e)
            {
                fiscalModule.Logger.Log(e);
            }
            return null;
        }
    }
}
