/*
 * Takes payment by bank QR code through a JSON-over-HTTP service. A generate request creates the
 * QR for an invoice, then checkstatus requests repeat until the service reports success or another
 * status. Every request goes through ExecuteRequest, which turns HTTP, parse and service-level
 * errors into a PAYMENT_ERROR prefixed with the service title. The id returned by generate is kept
 * in the invoice's SourceData, and later status checks send it back. ExecutePaymentInternal drives
 * the whole cycle itself, while InitiateInvoiceInternal only creates the QR and leaves polling to
 * GetQrStatus.
 */
using Commons.Utils;
using FiscalCore.Core;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using Commons.Payments;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using FiscalCore.Core.Payment;
using static Commons.Utils.Helper;
using System.Threading.Tasks;

namespace FiscalCore.Core.Payment.Slk {
    public class SlkPaymentService: BasePaymentService {
        Uri apiUrl = new Uri("https://bankqr.example/BankQR/hs/BankQR/");
        readonly string accountId;
        readonly string bank;

        public SlkPaymentService(BaseFiscalModuleWrapper fiscalModule, JObject serviceConfig, JObject specificConfig) : base(fiscalModule, serviceConfig, specificConfig, true) {
            // With no specific config the account, bank and title stay null and the default
            // endpoint is kept.
            if(specificConfig == null) return;
            accountId = getString(specificConfig, "accountId");
            bank = getString(specificConfig, "bank");
            // Command names are resolved against this URI as relative URIs, so without a trailing
            // slash its last path segment is replaced by the command.
            if(specificConfig.ContainsKey("serviceUrl")) apiUrl = new Uri(getString(specificConfig, "serviceUrl"));
        }

        protected override string DefaultTitle => bank;

        /// <summary>
        /// Posts the request as JSON and returns the parsed reply only for HTTP 200 with no
        /// non-blank message field. The body is parsed before the status is checked, so a non-JSON
        /// body fails even on an error status. Every failure, including the FiscalCoreException
        /// thrown inside the try, ends in the outer catch, which also stores the text in
        /// errorMessage. With log false, raw error bodies go to the console instead.
        /// </summary>
        private JObject ExecuteRequest(string command, JObject request, bool log = true) {
            try {
                var uri = new Uri(apiUrl, command);
                if (log) Log(uri + ": " + ToLog(request));
                using (var proxyRequest = new HttpRequestMessage(HttpMethod.Post, uri)) {
                    proxyRequest.Content = new StringContent(request.ToString(Formatting.None), Encoding.UTF8, "application/json");
                    using (var responseMessage = httpClient.Send(proxyRequest)) {
                        var strResp = responseMessage.Content.ReadAsStringAsync().Result;
                        JObject response;
                        try {
                            response = JObject.Parse(strResp);
                        }
                        catch (Exception) {
                            if (log) Log(strResp);
                            throw;
                        }
                        switch (responseMessage.StatusCode) {
                        case System.Net.HttpStatusCode.OK: {
                                if (log) Log(ToLog(response));
                                // A 200 reply can still carry an error: any non-blank message is
                                // raised as a payment error.
                                if (response.TryGetValue("message", out JToken message)) {
                                    var msg = message?.ToString().Trim();
                                    if (!string.IsNullOrEmpty(msg)) throw new FiscalCoreException(FiscalErrorEnum.PAYMENT_ERROR, msg);
                                }
                            }
                            break;
                        case System.Net.HttpStatusCode.Unauthorized:
                        case System.Net.HttpStatusCode.Forbidden:
                            if (log) Log(strResp); else Console.WriteLine(strResp);
                            throw new FiscalCoreException(FiscalErrorEnum.PAYMENT_ERROR, "Ошибка авторизации");
                        default:
                            if (log) Log(strResp); else Console.WriteLine(strResp);
                            throw new FiscalCoreException(FiscalErrorEnum.PAYMENT_ERROR, strResp);
                        }
                        return response;
                    }
                }
            }
            catch (Exception ex) {
                ex = ex.WalkError();
                if (log) Log(ex);
                // A TaskCanceledException, which HttpClient raises on timeout, gets a fixed
                // not-responding text. Other messages get the title prefix once. With title X, Bad
                // account becomes Ответ X: Bad account, and text already starting that way is left
                // as is.
                errorMessage = ex is TaskCanceledException ? "Платёжный сервис не отвечает" : ex.Message;
                if (string.IsNullOrEmpty(errorMessage)) errorMessage = "Ошибка сервера";
                else if (!errorMessage.StartsWith("Ответ " + Title)) errorMessage = "Ответ " + Title + ": " + errorMessage;
                throw new FiscalCoreException(FiscalErrorEnum.PAYMENT_ERROR, errorMessage);
            }
        }

        private string ToLog(JObject response) {
            return response.ToString(Formatting.None);
        }

        private string CreateQR(Invoice invoice) {
            try {
                var reg = fiscalModule.RegistrationData;
                var request = new JObject {
                    ["LS"] = accountId,
                    ["amount"] = invoice.Amount,
                    ["RNM"] = reg.RegistrationNumber,
                    ["bank"] = bank
                };
                JObject response;
                // A failed generate is retried once after 1.5 seconds; a second failure
                // propagates.
                try {
                    response = ExecuteRequest("generate", request);
                }
                catch (Exception) {
                    System.Threading.Thread.Sleep(1500);
                    response = ExecuteRequest("generate", request);
                }
                string id = getString(response, "qrTransactionId");
                string url = getString(response, "urlLink");
                // Every later status check sends this id back.
                invoice.SourceData["invoiceId"] = id;
                // A value with data: but no scheme separator is taken as inline image data for
                // BitmapQr; anything else is treated as a link for Qr.
                if (url.Contains("data:") && !url.Contains("://")) {
                    invoice.BitmapQr = url;
                }
                else invoice.Qr = url;

                return url;
            }
            catch (Exception ex) {
                throw new FiscalCoreException(FiscalErrorEnum.PAYMENT_ERROR, ex.Message);
            }
        }

        /// <summary>
        /// Each call first waits 1.5 seconds, which paces the loop in ExecutePaymentInternal.
        /// Request failures are swallowed and the status stays PENDING, so a transient error just
        /// means another poll. NEW and PENDING give Pending, SUCCESS gives Completed, and anything
        /// else gives Error.
        /// </summary>
        PaymentOperationStatus GetQrStatusInternal(Invoice invoice, out List<PaymentTransaction> payments, out JObject statusResponse) {
            statusResponse = null;
            var status = "PENDING";

            var request = new JObject {
                ["transactionId"] = invoice.SourceData["invoiceId"].ToString(),
                ["LS"] = accountId,
                ["bank"] = bank
            };
            try {
                System.Threading.Thread.Sleep(1500);
                statusResponse = ExecuteRequest("checkstatus", request, false);
                status = getString(statusResponse, "status").ToUpper();
            }
            catch {
            }

            payments = null;
            switch (status) {
            case "NEW":
            case "PENDING": return PaymentOperationStatus.Pending;
            case "SUCCESS":
                // A reported amount must equal the invoice amount exactly: a paid 99.00 against an
                // invoice of 100.00 raises an error instead of completing.
                if (statusResponse.ContainsKey("amount")) {
                    decimal amount = parseDecimal(getString(statusResponse, "amount"));
                    if (!invoice.Amount.Equals(amount)) throw new FiscalCoreException(FiscalErrorEnum.PAYMENT_ERROR, "Сумма оплаты " + decimalToMoneyString(amount) + " не совпадает с суммой счёта " + decimalToMoneyString(invoice.Amount));
                }
                // The transaction carries the service id, the current module time and the invoice
                // amount.
                payments = new List<PaymentTransaction> {
                    new PaymentTransaction(invoice, invoice.SourceData["invoiceId"].ToString(), Type, Id, fiscalModule.FiscalCore.NowUnsafe, invoice.Amount) {
                        Receipt = $"ID {Title}\t{invoice.SourceData["invoiceId"]}",
                    }
                };
                return PaymentOperationStatus.Completed;
            default: return PaymentOperationStatus.Error;
            }
        }

        protected override bool ExecutePaymentInternal(Invoice invoice) {
            JObject response = null;
            try {
                CreateQR(invoice);
                SetLastInvoice(invoice);
                SetPaymentQr(Title, invoice.Qr, invoice.BitmapQr, invoice.Amount);
                var invoiceStatus = PaymentOperationStatus.Pending;
                List<PaymentTransaction> transactions = null;
                response = null;
                // Polls until the status leaves Pending or the service is disposed, calling
                // CheckAbort before each status request.
                while (!isDisposed && invoiceStatus == PaymentOperationStatus.Pending) {
                    CheckAbort();
                    invoiceStatus = GetQrStatusInternal(invoice, out transactions, out response);
                }
                if (invoiceStatus == PaymentOperationStatus.Completed) {
                    invoice.Transactions.AddRange(transactions);
                    return true;
                }
                throw new FiscalCoreException(FiscalErrorEnum.PAYMENT_ERROR, isDisposed ?
                    "Платёжное ядро останавливается" :
                    $"{Title} вернул статус {invoiceStatus}");
            }
            catch (Exception) {
                if(response != null) Log(response.ToString(Formatting.None));
                try {
                    CancelLastPaymentInternal();
                }
                catch(Exception ex2) {
                    Log(ex2);
                }
                throw;
            }
        }

        protected override void InitiateInvoiceInternal(Invoice invoice) {
            //Создаём QR
            CreateQR(invoice);
        }

        protected override PaymentOperationStatus GetQrStatus(Invoice invoice, out List<PaymentTransaction> payments, out JObject statusResponse) {
            return GetQrStatusInternal(invoice, out payments, out statusResponse);
        }

        public override bool CanAbort() {
            return true;
        }

        /// <summary>
        /// Refunds by bill report success without contacting the service.
        /// </summary>
        protected override bool ExecuteRefundInternal(string sourceFmNumber, ulong sourceFdNumber, List<Core.Bills.BillItem> billItems, List<Core.Bills.PayItem> payItems) {
            return true;
        }

        protected override bool ExecuteRefundInternal(PaymentTransaction transaction, decimal amount) {
            //Видимо не поддерживается
            return false;
        }
        /// <summary>
        /// Returns true without any request, so the cancel in ExecutePaymentInternal's catch does
        /// nothing here.
        /// </summary>
        protected override bool CancelLastPaymentInternal() {
            return true;
        }
        protected override string CloseShiftInternal() {
            return null;
        }
    }
}
