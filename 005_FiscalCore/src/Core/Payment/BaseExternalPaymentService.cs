/*
 * Runs QR-based payments through an external HTTP service that takes one JSON body per call, with
 * an "action" field naming the command. ExecutePaymentInternal requests a QR with createQr and
 * shows it. It then polls getPaymentStatus until the transaction stops executing, and on success
 * records the transaction on the invoice. Every call goes through ExecuteRequest, which turns
 * transport failures and replies without "success" into a FiscalCoreException and keeps the
 * message in errorMessage. The invoice stored with SetLastInvoice is what
 * CancelLastPaymentInternal later cancels with cancelQr, and any failure during a payment triggers
 * that cancel. Both refund overloads return false.
 */
using Commons.Payments;
using Commons.Utils;
using FiscalCore.Core.Bills;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;

namespace FiscalCore.Core.Payment
{
    public abstract class BaseExternalPaymentService : BasePaymentService
    {
        private const string API_URL = "https://api.payments.example/external_payments/";
        /// <summary>
        /// Endpoint used for every request of this instance, fixed at construction.
        /// </summary>
        private readonly string apiUrl;
        protected BaseExternalPaymentService(BaseFiscalModuleWrapper fiscalModule, JObject serviceConfig, JObject specificConfig) : base(fiscalModule, serviceConfig, specificConfig, true)
        {
            // The config key "externalPaymentsUrl" replaces the default address of the external service.
            apiUrl = specificConfig != null && specificConfig.ContainsKey("externalPaymentsUrl") ? specificConfig.getString("externalPaymentsUrl") : API_URL;
        }

        /// <summary>
        /// Sends one command and returns the parsed reply. The caller's data object is changed,
        /// because the "action" field is written into it. The log flag is false only for status
        /// polls, so the repeated polling does not fill the log.
        /// </summary>
        private JObject ExecuteRequest(string command, JObject data, bool log)
        {
            try
            {
                data.put("action", command);
                if (log)
                {
                    Log($"{command}: {ToLog(data)}");
                }
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, apiUrl))
                {
                    // The HTTP status code is not checked: the body is parsed whatever the status,
                    // and only its "success" flag decides the outcome.
                    request.Content = new StringContent(data.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                    using (HttpResponseMessage response = httpClient.Send(request))
                    {
                        // The response body is read synchronously by blocking on the async read,
                        // which matches the synchronous Send above.
                        JObject result = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                        if (log)
                        {
                            Log($"Response: {ToLog(result)}");
                        }
                        if (!result.getBool("success"))
                        {
                            // A reply with success=false is turned into an exception carrying the
                            // service's "error" text, so the catch below handles it the same way
                            // as network or parse errors.
                            throw new Exception(result.getString("error"));
                        }
                        return result;
                    }
                }
            }
            catch (Exception e)
            {
                if (log)
                {
                    Log(e);
                }
                // Parse errors, HTTP failures and service errors all end up as a PAYMENT_ERROR,
                // with the raw message kept in errorMessage.
                errorMessage = e.Message;
                throw new FiscalCoreException(FiscalErrorEnum.PAYMENT_ERROR, errorMessage);
            }
        }

        /// <summary>
        /// Builds the log text for a request or reply. It replaces the invoice's bitmapQr and the
        /// whole config with "---". The replacement is done on a deep clone, because ExecuteRequest
        /// logs the request before sending it, and changing the original would change the body that
        /// is sent.
        /// </summary>
        private string ToLog(JObject data)
        {
            bool hasQr = data.ContainsKey("invoice") && data.getObject("invoice").ContainsKey("bitmapQr");
            if (hasQr || data.ContainsKey("config"))
            {
                JObject newData = (JObject)data.DeepClone();
                if (hasQr)
                {
                    newData["invoice"]["bitmapQr"] = "---";
                }
                if (newData.ContainsKey("config"))
                {
                    newData["config"] = "---";
                }
                return newData.ToString(Newtonsoft.Json.Formatting.None);
            }
            else
            {
                return data.ToString(Newtonsoft.Json.Formatting.None);
            }
        }

        public override bool CanAbort()
        {
            return true;
        }

        protected override bool ExecutePaymentInternal(Invoice invoice)
        {
            try
            {
                JObject data = new JObject();
                data.put("type", Type);
                data.put("invoice", invoice.ToJSON(false));
                data.put("config", specificConfig);
                JObject result;
                try
                {
                    // If the first createQr fails, the invoice gets a new Guid and the request is
                    // sent once more. A second failure goes to the outer catch, which cancels and
                    // rethrows.
                    result = ExecuteRequest("createQr", data, true);
                }
                catch (Exception)
                {
                    invoice.Id = Guid.NewGuid();
                    data.put("invoice", invoice.ToJSON(false));
                    result = ExecuteRequest("createQr", data, true);
                }
                Invoice resultInvoice = Invoice.FromJSON(result.getObject("invoice"));
                // Only the first transaction of the returned invoice is used. An empty list makes
                // First throw, which goes to the outer catch.
                PaymentTransaction transaction = resultInvoice.Transactions.First();
                // The returned invoice is stored and its QR shown unless the service reported
                // ERROR. An invoice stored here is what the cancel in the outer catch acts on if
                // the payment later fails.
                if (transaction.Status != PaymentOperationStatus.ERROR)
                {
                    SetLastInvoice(resultInvoice);
                    SetPaymentQr(Title, resultInvoice.Qr, resultInvoice.BitmapQr, invoice.Amount);
                }
                while (transaction.Status == PaymentOperationStatus.EXECUTING)
                {
                    // Waits about two seconds between status requests, calling CheckAbort before
                    // each half-second sleep.
                    for (int i = 0; i < 4; i++)
                    {
                        CheckAbort();
                        Thread.Sleep(500);
                    }

                    data = new JObject();
                    data.put("transaction", transaction.ToJSON(false));
                    try
                    {
                        // Poll errors are only written to the console. The loop then continues
                        // with the last known transaction and waits again.
                        result = ExecuteRequest("getPaymentStatus", data, false);
                        transaction = PaymentTransaction.FromJSON(result.getObject("transaction"));
                        // A partial payment counts as still executing. For example, with an
                        // invoice of 100 and AmountPaid of 60, the status is reset to EXECUTING
                        // and polling continues.
                        if (transaction.Status == PaymentOperationStatus.SUCCESS && transaction.AmountPaid < invoice.Amount)
                        {
                            transaction.Status = PaymentOperationStatus.EXECUTING;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
                }
                // Logs the last reply, which the unlogged polls did not write. If the last poll
                // failed, this is an earlier reply.
                if (result != null)
                {
                    Log($"Response: {ToLog(result)}");
                }
                if (transaction.Status != PaymentOperationStatus.SUCCESS)
                {
                    string error = transaction.Reason;
                    if (string.IsNullOrEmpty(error))
                    {
                        // Fallback message used when the service gives no reason.
                        error = "Платеж не выполнен";
                    }
                    throw new FiscalCoreException(FiscalErrorEnum.PAYMENT_ERROR, error);
                }
                // After success the original invoice, not the service's copy, becomes the last
                // invoice. The transaction is added to it, with the full transaction JSON kept as
                // TransactionData.
                SetLastInvoice(invoice);
                invoice.AddTransaction(transaction.Id, Type, Id, transaction.Date, transaction.Receipt).TransactionData = transaction.ToJSON(true);
                return true;
            }
            catch (Exception e)
            {
                // Any failure, including a declined payment, first tries to cancel the QR of the
                // last stored invoice. The message is replaced when the service is being disposed.
                CancelLastPaymentInternal();
                throw new FiscalCoreException(FiscalErrorEnum.PAYMENT_ERROR, isDisposed ? "Платёжное ядро останавливается" : e.Message);
            }
        }

        protected override bool ExecuteRefundInternal(string sourceFmNumber, ulong sourceFdNumber, List<BillItem> billItems, List<PayItem> payItems)
        {
            return false;
        }
        protected override bool ExecuteRefundInternal(PaymentTransaction transaction, decimal amount)
        {
            return false;
        }
        protected override bool FinishPaymentInternal(ulong docId, List<PayItem> payItems)
        {
            return true;
        }

        /// <summary>
        /// Asks the service to cancel the first transaction of the last stored invoice. It returns
        /// false only when there is no invoice or no transaction. A failed cancel request is logged
        /// and swallowed, and the method still returns true.
        /// </summary>
        protected override bool CancelLastPaymentInternal()
        {
            Invoice invoice = GetLastInvoice();
            if (invoice == null || invoice.Transactions.Count == 0)
            {
                return false;
            }
            try
            {
                JObject data = new JObject();
                data.put("transaction", invoice.Transactions.First().ToJSON(false));
                ExecuteRequest("cancelQr", data, true);
            }
            catch (Exception e)
            {
                Log(e);
            }
            return true;
        }

        protected override string CloseShiftInternal()
        {
            return null;
        }
    }
}
