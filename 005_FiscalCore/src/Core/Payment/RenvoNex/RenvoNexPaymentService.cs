/*
 * Runs card payments and refunds through an external HTTP payment service, sending one JSON POST
 * per command. ExecuteRequest makes every call, returns the result object and turns any failure
 * into a payment error. Payments and refunds each start a background operation and then poll its
 * status until it leaves the processing state. A refund of a stored fiscal document looks up the
 * original transaction in the local database, while a refund of a known transaction copies the new
 * receipt onto it. Abort and shift closing are single commands whose result is ignored.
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
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FiscalCore.Core.Payment.RenvoNex
{
    public class RenvoNexPaymentService : BasePaymentService
    {
        private readonly Uri serviceAddress;
        private readonly string paymentType;

        public RenvoNexPaymentService(
            BaseFiscalModuleWrapper fiscalModule,
            JObject serviceConfig,
            JObject specificConfig
        ) : base(
            fiscalModule,
            serviceConfig,
            specificConfig,
            true
        )
        {
            if (specificConfig is not null)
            {
                // The base address is kept without a trailing slash. paymentType is sent as the
                // type of every payment request.
                serviceAddress = new Uri(specificConfig.getString("url").TrimEnd('/'));
                paymentType = specificConfig.getString("paymentType");
                Log($"Initializing at {serviceAddress}");
            }
        }

        protected override string DefaultTitle => "RenvoNex";

        /// <summary>
        /// Posts the request, or an empty object when it is null, and returns the response's result
        /// object. A nonzero status in the response body is raised as an error carrying the
        /// service's message and external codes. Logging is turned off for status polls, so only
        /// the start and the end of an operation are logged.
        /// </summary>
        private JObject ExecuteRequest(string command, JObject request = null, bool log = true)
        {
            try
            {
                request ??= new();
                if (log)
                    Log($"{command}: {request.ToString(Formatting.None)}");
                // The command path starts with a slash, so it replaces any path in the configured
                // address. A base address ending in /api still posts to /fiscal/payments/{command}
                // at the host root.
                using var httpRequest = new HttpRequestMessage(HttpMethod.Post, new Uri(serviceAddress, $"/fiscal/payments/{command}"));
                httpRequest.Content = new StringContent(request.ToString(Formatting.None), Encoding.UTF8, "application/json");
                // The call is synchronous and blocks the calling thread until the service answers
                // or the client times out.
                using var httpResponse = httpClient.Send(httpRequest);
                // A non-success HTTP status throws here and is reported through the general catch
                // below.
                httpResponse.EnsureSuccessStatusCode();
                var responseJSON = JObject.Parse(httpResponse.Content.ReadAsStringAsync().Result);

                var status = responseJSON.getInt("status");

                if (status != 0)
                {
                    Log(responseJSON.ToString(Formatting.None));
                    throw new FiscalCoreException(
                        FiscalErrorEnum.PAYMENT_ERROR,
                        responseJSON.getString("errorMessage"),
                        responseJSON.getInt("extCode"),
                        responseJSON.getInt("extCode2")
                    );
                }

                if (log)
                    Log(responseJSON.ToString(Formatting.None));

                return responseJSON.getObject("result", true);
            }
            catch (FiscalCoreException ex)
            {
                // Both catches store the message in errorMessage and add the service-title prefix
                // only if it is missing, so an error that already carries the prefix is not
                // prefixed twice. This catch also keeps the external codes.
                errorMessage = ex.Message;
                if (!errorMessage.StartsWith($"Ответ {Title}"))
                {
                    errorMessage = $"Ответ {Title}: {errorMessage}";
                }
                throw new FiscalCoreException(FiscalErrorEnum.PAYMENT_ERROR, errorMessage, ex.ExtCode, ex.ExtCode2);
            }
            catch (Exception ex)
            {
                ex = ex.WalkError();
                if (log)
                    Log(ex);

                // The HTTP client raises a TaskCanceledException on timeout, and that is replaced
                // by a fixed message saying the service is not responding.
                errorMessage = ex is TaskCanceledException
                    ? "Платёжный сервис не отвечает"
                    : ex.Message;
                if (!errorMessage.StartsWith($"Ответ {Title}"))
                {
                    errorMessage = $"Ответ {Title}: {errorMessage}";
                }
                throw new FiscalCoreException(FiscalErrorEnum.PAYMENT_ERROR, errorMessage);
            }
        }

        /// <summary>
        /// Starts a payment for the whole invoice amount with its item lines and polls until it
        /// finishes. On success, every returned transaction is appended to the invoice before the
        /// invoice is recorded as the last one.
        /// </summary>
        protected override bool ExecutePaymentInternal(Invoice invoice)
        {
            var request = new JObject()
            {
                ["type"] = paymentType,
                ["amount"] = invoice.Amount,
                ["background"] = true,
            };

            var items = new JArray();
            foreach (var item in invoice.Items)
            {
                var itemObj = new JObject()
                {
                    ["title"] = item.Name,
                    ["quantity"] = item.Quantity,
                    ["price"] = item.Price,
                    ["total"] = item.Total,
                };
                items.Add(itemObj);
            }
            request["items"] = items;

            var response = ExecuteRequest("executePayment", request);
            var operationId = response.getString("id");
            var status = response.getString("status").ToEnum<PaymentOperationStatus>();
            // Polls every 500 ms and calls CheckAbort on each cycle. A failed status request is
            // ignored and leaves the status at PROCESSING, so the loop tries again. Disposal also
            // ends the loop, which leaves the status unsuccessful and raises the shutdown error
            // below.
            while (!isDisposed && status == PaymentOperationStatus.PROCESSING)
            {
                request = new JObject() { ["id"] = operationId };
                try
                {
                    response = ExecuteRequest("getPaymentStatus", request, log: false);
                    status = response.getString("status").ToEnum<PaymentOperationStatus>();
                }
                catch { }
                CheckAbort();
                Thread.Sleep(500);
            }
            // Logs the last response received, because the polling responses were not logged.
            fiscalModule.Logger.Log(logTag, response?.ToString(Formatting.None));
            if (status != PaymentOperationStatus.SUCCESS)
            {
                var reason = response.getString("reason");
                throw new FiscalCoreException(
                    FiscalErrorEnum.PAYMENT_ERROR,
                    isDisposed
                        ? "Платёжное ядро останавливается"
                        : string.IsNullOrEmpty(reason)
                            ? "Ошибка возврата"
                            : reason
                );
            }
            var transactionsObjs = response
                .getArray("transactions")
                .OfType<JObject>()
                .ToArray();
            // A successful operation must return at least one transaction, so an empty array is
            // treated as a payment error.
            if (transactionsObjs.Length == 0)
            {
                throw new FiscalCoreException(
                    FiscalErrorEnum.PAYMENT_ERROR,
                    "Ответ не содержит транзакций"
                );
            }
            foreach (var transactionObj in transactionsObjs)
            {
                var transaction = PaymentTransaction.FromJSON(transactionObj);
                invoice.Transactions.Add(transaction);
            }
            SetLastInvoice(invoice);
            return true;
        }

        /// <summary>
        /// Refunds a document printed earlier. The amount is the money total of payItems, the
        /// fiscal memory number must match this module's, and the original transaction is read from
        /// the local database by fiscal document number.
        /// </summary>
        protected override bool ExecuteRefundInternal(string sourceFmNumber, ulong sourceFdNumber, List<BillItem> billItems, List<PayItem> payItems)
        {
            var amount = payItems.Sum(x => x.TotalMoney);

            if (!sourceFmNumber.Equals(fiscalModule.FiscalMemoryNumber))
            {
                throw new FiscalCoreException(
                    FiscalErrorEnum.PAYMENT_ERROR,
                    $"Ответ {Title}: неизвестный ФН {sourceFmNumber}"
                );
            }

            var rTransaction = Db.GetTransaction(sourceFdNumber);
            if (rTransaction is null)
            {
                throw new FiscalCoreException(
                    FiscalErrorEnum.PAYMENT_ERROR,
                    $"Ответ {Title}: не найдена транзакция для ФД {sourceFdNumber}"
                );
            }

            var transaction = RefundInternal(rTransaction, amount);
            // The refund receipt is attached to the pay items for printing.
            AddPrintReceiptData(payItems, transaction.Receipt);
            return true;
        }

        protected override bool ExecuteRefundInternal(PaymentTransaction transaction, decimal amount)
        {
            var rTransaction = RefundInternal(transaction, amount);
            // The refund receipt replaces the receipt on the transaction that was passed in.
            transaction.Receipt = rTransaction.Receipt;
            return true;
        }

        /// <summary>
        /// Sends the full original transaction and the amount to refund, and polls the same way a
        /// payment does. It returns the refund transaction taken from the final response.
        /// </summary>
        private PaymentTransaction RefundInternal(PaymentTransaction rTransaction, decimal amount)
        {
            var request = new JObject()
            {
                ["transaction"] = rTransaction.ToFullJSON(),
                ["amount"] = amount,
                ["background"] = true,
            };

            var response = ExecuteRequest("executeRefund", request);
            var operationId = response.getString("id");
            var status = response.getString("status").ToEnum<PaymentOperationStatus>();
            while (!isDisposed && status == PaymentOperationStatus.PROCESSING)
            {
                request = new JObject() { ["id"] = operationId };
                try
                {
                    response = ExecuteRequest("getRefundStatus", request, log: false);
                    status = response.getString("status").ToEnum<PaymentOperationStatus>();
                }
                catch { }
                CheckAbort();
                Thread.Sleep(500);
            }
            fiscalModule.Logger.Log(logTag, response?.ToString(Formatting.None));
            if (status != PaymentOperationStatus.SUCCESS)
            {
                var reason = response.getString("reason");
                throw new FiscalCoreException(
                    FiscalErrorEnum.PAYMENT_ERROR,
                    isDisposed
                        ? "Платёжное ядро останавливается"
                        : string.IsNullOrEmpty(reason)
                            ? "Ошибка возврата"
                            : reason
                );
            }
            return PaymentTransaction.FromJSON(response.getObject("transaction", true));
        }

        protected override bool FinishPaymentInternal(ulong docId, List<PayItem> payItems)
        {
            return FinishPaymentInternalWithDb(docId, payItems);
        }

        protected override bool CancelLastPaymentInternal()
        {
            // Cancelling the last payment is not supported and always reports false.
            return false;
        }

        public override bool CanAbort() => true;

        /// <summary>
        /// Abort is always allowed and sends a cancel command for the current operation.
        /// </summary>
        protected override void AbortInternal()
        {
            ExecuteRequest("cancelOperation");
        }

        protected override string CloseShiftInternal()
        {
            // The service's reply to closing the shift is discarded, and no report text is
            // returned.
            ExecuteRequest("closeShift");
            return null;
        }
    }
}
