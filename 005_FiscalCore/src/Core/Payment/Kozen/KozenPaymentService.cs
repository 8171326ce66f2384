/*
 * Drives a payment terminal service over HTTP GET, with each command as a path under serviceUrl
 * and its parameters in the query string. A sale or refund sends a "payment" command with a fresh
 * processId. WaitOperation then polls "status" every half second until the operation leaves the
 * "wait" state, and cancels it on the service if the request was aborted. ParseResponse turns the
 * final reply into a PaymentTransaction whose TransactionData keeps transactionId, stan and rrn,
 * and refunds read those values back from the stored transaction. Cancelling the last payment is
 * not supported, and closing a shift sends nothing.
 */
using Commons.Payments;
using Commons.Utils;
using FiscalCore.Core.Bills;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using static Commons.Utils.Helper;

namespace FiscalCore.Core.Payment.Kozen
{
    public class KozenPaymentService : BasePaymentService
    {
        private readonly Uri serviceUrl;
        private readonly bool printReceipts;

        /// <summary>
        /// Without specific config, serviceUrl stays null and printReceipts stays false.
        /// </summary>
        public KozenPaymentService(BaseFiscalModuleWrapper fiscalModule, JObject serviceConfig, JObject specificConfig)
            : base(fiscalModule, serviceConfig, specificConfig, true)
        {
            if (specificConfig == null) return;
            serviceUrl = new Uri(Helper.getString(specificConfig, "serviceUrl"));
            printReceipts = Helper.getBool(specificConfig, "printReceipts");
        }

        protected override string DefaultTitle => "Kozen";

        /// <summary>
        /// Builds the URL, sends a GET and returns the reply's "result" object. With checkStatus, a
        /// top-level status of fail or canceled throws with the reply's message. Every error leaves
        /// as a FiscalCoreException whose message carries the title prefix exactly once, and
        /// errorMessage is set to that text. With log false, request, reply and error logging are
        /// all skipped, which the polling loop uses.
        /// </summary>
        private JObject ExecuteRequest(string command, JObject data, bool checkStatus, bool log = true)
        {
            try
            {
                // Relative resolution keeps the last path segment only when serviceUrl ends with a
                // slash: a base ending in /api/ plus payment gives /api/payment, while a base
                // ending in /api gives /payment.
                var builder = new UriBuilder(new Uri(serviceUrl, command));
                var query = HttpUtility.ParseQueryString(builder.Query);
                // Each top-level field becomes a query parameter, merged with any query already in
                // serviceUrl and overriding a parameter of the same name.
                foreach (var item in data)
                    query[item.Key] = item.Value.ToString();
                builder.Query = query.ToString();
                var uri = builder.Uri;

                if (log) Log(uri.ToString());

                using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, uri))
                {
                    using (var httpResponse = httpClient.Send(request))
                    {
                        // A non-success HTTP status throws here and is reported through the
                        // general catch below.
                        httpResponse.EnsureSuccessStatusCode();
                        var response = JObject.Parse(httpResponse.Content.ReadAsStringAsync().Result);
                        if (log) Log(response.ToString(Formatting.None));
                        
                        if (checkStatus)
                        {
                            string status = getString(response, "status");
                            if (status.Equals("fail", StringComparison.InvariantCultureIgnoreCase) ||
                                status.Equals("canceled", StringComparison.InvariantCultureIgnoreCase))
                                throw new FiscalCoreException(FiscalErrorEnum.OTHER, getString(response, "message"));
                        }
                        if (log) Log(response.ToString(Formatting.None));
                        return getObject(response, "result", true);
                    }

                }
            }
            catch (FiscalCoreException ex)
            {
                errorMessage = ex.Message;
                if (!errorMessage.StartsWith("Ответ " + Title))
                    errorMessage = "Ответ " + Title + ": " + errorMessage;
                throw new FiscalCoreException(FiscalErrorEnum.OTHER, errorMessage, ex.ExtCode, ex.ExtCode2);

            }
            catch (Exception ex)
            {
                ex = Helper.WalkError(ex);
                if (log) Log(ex);

                // Timeouts surface as a cancelled task and get a fixed not-responding message.
                errorMessage = ex is TaskCanceledException ? "Платёжный сервис не отвечает" : ex.Message;
                if (!errorMessage.StartsWith("Ответ " + Title))
                    errorMessage = "Ответ " + Title + ": " + errorMessage;
                throw new FiscalCoreException(FiscalErrorEnum.OTHER, errorMessage);
            }
        }

        /// <summary>
        /// transactionId and stan default to empty strings when absent, while rrn is always read
        /// and becomes the transaction id. invoice is null for refunds, where only the receipt of
        /// the returned transaction is used.
        /// </summary>
        private PaymentTransaction ParseResponse(Invoice invoice, JObject response, decimal amount)
        {
            string transactionId = response.ContainsKey("transactionId") ? getString(response, "transactionId") : "";
            string stan = response.ContainsKey("stan") ? getString(response, "stan") : "";
            string rrn = getString(response, "rrn");
            var transactionData = new JObject();
            put(transactionData, "transactionId", transactionId);
            put(transactionData, "stan", stan);
            put(transactionData, "rrn", rrn);

            var transaction = new PaymentTransaction(invoice, rrn, Type, Id, fiscalModule.FiscalCore.NowUnsafe, amount)
            {
                TransactionData = transactionData,
                Receipt = $"ID {Title}\t{transactionId}\nRRN\t{rrn}"
            };
            return transaction;
        }

        protected override bool ExecutePaymentInternal(Invoice invoice)
        {
            var data = new JObject();
            // A new GUID identifies each operation; polling uses the processId echoed in the reply
            // rather than this value.
            put(data, "processId", Guid.NewGuid().ToString());
            put(data, "processingCode", "SALE");
            // The amount is sent as the invoice's integer AmountInt, while the transaction records
            // the decimal Amount.
            put(data, "amount", invoice.AmountInt.ToString());
            put(data, "finishTimerSec", 5);
            put(data, "owncheque", printReceipts);
            put(data, "printsecondcheque", false);

            JObject response = ExecuteRequest("payment", data, true);
            response = WaitOperation(getString(response, "processId"));

            PaymentTransaction transaction = ParseResponse(invoice, response, invoice.Amount);
            invoice.Transactions.Add(transaction);
            SetLastInvoice(invoice);
            return true;
        }

        /// <summary>
        /// Status requests use checkStatus false and no logging, and any error from one is
        /// swallowed, so the loop polls again after CheckAbort. The loop ends when a reply has a
        /// status other than wait, or on disposal.
        /// </summary>
        private JObject WaitOperation(string processId)
        {
            var response = new JObject();
            try
            {
                while (!isDisposed)
                {
                    try
                    {
                        Thread.Sleep(500);
                        response = ExecuteRequest("status", new JObject() { ["processId"] = processId }, false, false);
                    }
                    catch {}
     
                    // A reply without status, such as the empty object left before the first
                    // successful poll, keeps the loop going.
                    if (response.ContainsKey("status") && !getString(response, "status").Equals("wait", StringComparison.InvariantCultureIgnoreCase))
                        break;
                    CheckAbort();
                }
            }
            catch (Exception)
            {
                // When the exception comes with requestAborted set, a canceloperation for the same
                // processId is sent, its own failure is ignored, and the original exception is
                // rethrown.
                if (requestAborted)
                {
                    try
                    {
                        ExecuteRequest("canceloperation", new JObject() { ["processId"] = processId }, false);
                    }
                    catch { }
                }
                throw;
            }
            // The final status is compared in lower case. Both sucess and success count as
            // completion, canceled becomes a payment-cancelled error, and anything else throws
            // with the reply's message.
            var status = Helper.getString(response, "status").ToLower();
            switch (status)
            {
                case "sucess":
                case "success":
                    return response;
                case "canceled":
                    throw new FiscalCoreException(FiscalErrorEnum.OTHER, "Платеж отменен");
                default:
                    throw new FiscalCoreException(FiscalErrorEnum.OTHER, Helper.getString(response, "message"));
            }            
        }

        protected override bool ExecuteRefundInternal(string sourceFmNumber, ulong sourceFdNumber,
            List<BillItem> billItems, List<PayItem> payItems)
        {
            // The refund total is the sum of the pay items' TotalMoney.
            var total = payItems.Sum(x => x.TotalMoney);

            if (!sourceFmNumber.Equals(fiscalModule.FiscalMemoryNumber))
                throw new FiscalCoreException(FiscalErrorEnum.OTHER, "Ответ " + Title + ": неизвестный ФН " + sourceFmNumber);

            // The source transaction is looked up in Db by the fiscal document number, after the
            // fiscal module number has been checked against this module.
            var sourceTransaction = Db.GetTransaction(sourceFdNumber);
            if (sourceTransaction == null)
                throw new FiscalCoreException(FiscalErrorEnum.OTHER, $"Ответ {Title}: не найдена транзакция для ФД {sourceFdNumber}");

            var transaction = RefundInternal(sourceTransaction, total);
            AddPrintReceiptData(payItems, transaction.Receipt);
            return true;
        }

        protected override bool ExecuteRefundInternal(PaymentTransaction transaction, decimal amount)
        {
            var t2 = RefundInternal(transaction, amount);
            // Only the receipt of the refund transaction is copied onto the original transaction;
            // the returned refund transaction is not stored anywhere.
            transaction.Receipt = t2.Receipt;
            return true;
        }
 
        /// <summary>
        /// Reads the identifiers ParseResponse stored in the original TransactionData and sends a
        /// REFUND that references them, with parentTmsId set to the original transactionId and the
        /// amount converted by createMoney. The reply goes through the same polling and parsing as
        /// a sale.
        /// </summary>
        private PaymentTransaction RefundInternal(PaymentTransaction rTransaction, decimal amount)
        {
            string rrn = getString(rTransaction.TransactionData, "rrn");
            string stan = getString(rTransaction.TransactionData, "stan");
            string transactionId = getString(rTransaction.TransactionData, "transactionId");

            var data = new JObject();
            put(data, "processId", Guid.NewGuid().ToString());
            put(data, "processingCode", "REFUND");
            put(data, "amount", createMoney(amount).ToString());
            put(data, "finishTimerSec", 5);
            put(data, "owncheque", printReceipts);
            put(data, "printsecondcheque", false);
            put(data, "parentTmsId", transactionId);
            put(data, "stan", stan);
            put(data, "rrn", rrn);

            JObject response = ExecuteRequest("payment", data, true);
            response = WaitOperation(getString(response, "processId"));

            return ParseResponse(null, response, amount);
        }

        protected override bool FinishPaymentInternal(ulong docId, List<PayItem> payItems)
        {
            return FinishPaymentInternalWithDb(docId, payItems);
        }

        protected override bool CancelLastPaymentInternal()
        {
            // Returning false reports that the last payment cannot be cancelled, even though
            // ExecutePaymentInternal still records the invoice with SetLastInvoice.
            return false;
        }

        public override bool CanAbort() => true;

        /// <summary>
        /// Nothing is sent here; an abort takes effect through CheckAbort in WaitOperation, which
        /// then sends canceloperation.
        /// </summary>
        protected override void AbortInternal()
        {
        }

        /// <summary>
        /// No request is sent at shift close, and no text is returned.
        /// </summary>
        protected override string CloseShiftInternal() => null;
    }
}
