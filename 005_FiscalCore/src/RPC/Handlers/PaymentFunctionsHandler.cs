/*
 * Runs payments and refunds through a payment service taken from the fiscal module's payment
 * manager, either inline or on a background task that is not awaited. Only background operations
 * are registered, in two in-memory dictionaries keyed by operation id and capped at 100 entries
 * each, so getPaymentStatus and getRefundStatus can poll them later. Inline operations cannot be
 * found there. paymentLock guards every add, trim and read on both dictionaries. The internal
 * executors catch their own exceptions, log them and record them with Finish(Failed, message), and
 * the RPC methods then report the status they see.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Text;
using FiscalCore.Core;
using Commons.Payments;
using FiscalCore.Core.DTO;
using FiscalCore.RPC.Handlers.Internal;

namespace FiscalCore.RPC.Handlers
{
    public class PaymentFunctionsHandler : BaseFunctionsHandler
    {
        private readonly IFiscalService mainFiscalService;

        /// <summary>
        /// This single lock is shared by both dictionaries and is taken by the register methods and
        /// both status lookups.
        /// </summary>
        private readonly object paymentLock = new object();

        private readonly IDictionary<Guid, Invoice> invoices = new Dictionary<Guid, Invoice>();

        private readonly IDictionary<Guid, Core.Payment.RefundOperation> refundOperations = new Dictionary<Guid, Core.Payment.RefundOperation>();

        public PaymentFunctionsHandler(IFiscalService mainFiscalService, Core.FiscalCore core) : base(core)
        {
            this.mainFiscalService = mainFiscalService;
        }

        public override string Path
        {
            get
            {
                return "payments";
            }
        }

        public override bool RequiresLicense => false;

        public override bool RequiresStatusCheck => false;

        [RPCMethod(MethodName = "executePayment")]
        public void ExecutePayment(RPCRequest request)
        {
            try
            {
                var bfm = GetFiscalModule(true);
                var type = request.GetString("type");
                var amount = request.GetDecimal("amount");
                var description = request.IsProvided("description") ? request.GetString("description") : null;
                var externalId = request.IsProvided("externalId") ? request.GetString("externalId") : null;

                // A named type must match a service, or the call fails naming that type. An empty
                // or null type falls back to the active services. One service is used only if it
                // is flagged default, several lead to a tray chooser prompt, and none is an error.
                var paymentService = bfm.PaymentManager.GetPaymentService(type);
                if (paymentService == null)
                {
                    if (string.IsNullOrEmpty(type))
                    {
                        var paymentServices = bfm.PaymentManager.GetActiveServices();
                        if (paymentServices.Length == 1)
                        {
                            if (!paymentServices[0].IsDefault)
                            {
                                throw new Commons.Utils.FiscalCoreException(Commons.Utils.FiscalErrorEnum.PROCESS_ERROR, "Нет платёжной системы по умолчанию");
                            }
                            paymentService = paymentServices[0];
                        }
                        else if (paymentServices.Length > 1)
                        {
                            var paymentId = TrayHandler.RequestChooser(
                                "payment_systems", 
                                "Выберите платёжную систему", 
                                paymentServices.Select(t => new TrayHandler.ChooserOption(t.Id, t.Title, t.Icon)).ToArray()
                            );
                            if (string.IsNullOrEmpty(paymentId))
                            {
                                throw new Commons.Utils.FiscalCoreException(Commons.Utils.FiscalErrorEnum.PROCESS_ERROR, "Платёжная система не выбрана");
                            }
                            // First throws InvalidOperationException if the chosen id matches no
                            // service. Only FiscalCoreException is caught in this method, so that
                            // exception is not wrapped.
                            paymentService = paymentServices.First(t => t.Id == paymentId);
                        }
                        else
                        {
                            throw new Commons.Utils.FiscalCoreException(Commons.Utils.FiscalErrorEnum.PROCESS_ERROR, "Нет доступных платёжных систем");
                        }
                    } 
                    else
                    {
                        throw new Commons.Utils.FiscalCoreException(Commons.Utils.FiscalErrorEnum.PROCESS_ERROR, "Платёжная система '" + type + "' не найдена");
                    }
                }
                // The invoice records the resolved service's own type, not the requested string,
                // which may have been empty.
                type = paymentService.Type;

                // Without an "items" field the invoice gets one line whose price and total both
                // equal the amount; for example, an amount of 150 gives one item at 150 × 1 = 150.
                var items = new[]
                {
                    new InvoiceItem("Good", amount, 1, amount)
                };

                if (request.IsProvided("items"))
                {
                    // Supplied items replace that default line, with calcType defaulting to 0 and
                    // article to null. The invoice amount still comes from "amount", and nothing
                    // here compares it with the items' totals.
                    items = request.GetArray("items").Select(i => new InvoiceItem(
                        i.GetString("title"),
                        i.GetDecimal("price"),
                        i.GetInt("quantity"),
                        i.GetDecimal("total"),
                        i.IsProvided("calcType") ? i.GetInt("calcType") : 0,
                        i.IsProvided("article") ? i.GetString("article") : null
                    )).ToArray();
                }

                var background = request.IsProvided("background") && request.GetBool("background");

                var invoice = new Invoice(string.Empty, type, items, bfm.FiscalCore.Now, amount)
                {
                    Description = description,
                    ExternalId = externalId
                };

                // This runs on the calling thread before the payment is started in either mode.
                bfm.CheckLicenseBackground();

                if (background)
                {
                    // Registration has to happen before the task starts, so that the id returned
                    // in this reply can be polled at once, even while the payment is still
                    // running.
                    UpdateInvoiceStatus(invoice);

                    Task.Run(() => {
                        ExecutePaymentInternal(bfm, invoice, paymentService);
                    });
                }
                else
                {
                    ExecutePaymentInternal(bfm, invoice, paymentService);
                }

                // The status is captured now. In background mode it is whatever the invoice holds
                // at this instant, since the task is not awaited.
                request.Put("result", invoice.ToStatus());

                // The status is already stored on the request before this throw. A Failed invoice
                // becomes a PROCESS_ERROR carrying its reason, or a fixed fallback text when the
                // reason is null.
                if (invoice.Status == PaymentOperationStatus.Failed)
                {
                    throw new Commons.Utils.FiscalCoreException(Commons.Utils.FiscalErrorEnum.PROCESS_ERROR, invoice.Reason ?? "Ошибка оплаты");
                }
            }
            catch (Commons.Utils.FiscalCoreException fe)
            {
                throw new Utils.RPCException(fe);
            }
        }

        [RPCMethod(MethodName = "executeRefund")]
        public void ExecuteRefund(RPCRequest request)
        {
            try
            {
                var bfm = GetFiscalModule(true);
                var transaction = request.GetJObject("transaction");
                var paymentTransaction = PaymentTransaction.FromJSON(transaction);
                var description = request.IsProvided("description") ? request.GetString("description") : null;
                var externalId = request.IsProvided("externalId") ? request.GetString("externalId") : null;
                // The refund amount defaults to the full paid amount, and an explicit "amount"
                // overrides it; for example, paid 500 with amount 200 asks the service to refund
                // 200.
                var amount = paymentTransaction.AmountPaid;
                if (request.IsProvided("amount"))
                {
                    amount = request.GetDecimal("amount");
                }
                // An empty or missing externalId leaves the transaction's own value in place.
                if (!string.IsNullOrEmpty(externalId)) 
                {
                    paymentTransaction.ExternalId = externalId;
                }

                var operation = new Core.Payment.RefundOperation(paymentTransaction, bfm.FiscalCore.Now, amount)
                {
                    Description = description,
                };
                
                var background = request.IsProvided("background") && request.GetBool("background");

                bfm.CheckLicenseBackground();

                if (background)
                {
                    UpdateRefundStatus(operation);

                    Task.Run(() =>
                    {
                        ExecuteRefundInternal(bfm, operation);
                    });
                }
                else
                {
                    ExecuteRefundInternal(bfm, operation);
                }

                // Unlike executePayment, a Failed refund is not turned into an error here, so the
                // caller reads the outcome from the returned status.
                request.Put("result", operation.ToStatus());
            }
            catch (Commons.Utils.FiscalCoreException fe)
            {
                throw new Utils.RPCException(fe);
            }
        }

        /// <summary>
        /// Registers an invoice for polling and trims the store back to 100 entries by dropping the
        /// oldest by Date; with 101 entries, the single oldest is removed. Dictionary.Add throws on
        /// a duplicate id.
        /// </summary>
        private void UpdateInvoiceStatus(Invoice invoice)
        {
            lock (paymentLock)
            {
                invoices.Add(invoice.Id, invoice);
                if (invoices.Count > 100)
                {
                    // ToArray collects the entries to drop first, because removing from the
                    // dictionary while enumerating its Values would throw.
                    var extraInvoices = invoices.Values.OrderBy(i => i.Date).Take(invoices.Count - 100).ToArray();
                    foreach (var extraInvoice in extraInvoices)
                    {
                        invoices.Remove(extraInvoice.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same register-and-trim rule as UpdateInvoiceStatus, but to refund
        /// operations.
        /// </summary>
        private void UpdateRefundStatus(Core.Payment.RefundOperation operation)
        {
            lock (paymentLock)
            {
                refundOperations.Add(operation.Id, operation);
                if (refundOperations.Count > 100)
                {
                    var extraOperations = refundOperations.Values.OrderBy(i => i.Date).Take(refundOperations.Count - 100).ToArray();
                    foreach (var extraOperation in extraOperations)
                    {
                        refundOperations.Remove(extraOperation.Id);
                    }
                }
            }
        }

        private void ExecutePaymentInternal(BaseFiscalModuleWrapper bfm, Invoice invoice, Core.Payment.BasePaymentService paymentService)
        { 
            try
            {
                // A false return is turned into an exception so that it takes the same
                // log-and-fail path. On true, this method leaves the invoice status untouched.
                if (!paymentService.ExecutePayment(invoice))
                {
                    throw new Exception("Нет поддерживаемых платёжных систем для оплаты");
                }
            }
            catch (Exception ex)
            {
                bfm.Logger.Log("PaymentFunctionsHandler", ex);
                invoice.Finish(PaymentOperationStatus.Failed, ex.Message);
            }
        }

        private void ExecuteRefundInternal(BaseFiscalModuleWrapper bfm, Core.Payment.RefundOperation operation)
        { 
            try
            {
                // The ?? operator falls back to PaymentType only when PaymentSystemId is null, not
                // when it is empty.
                var id = operation.Transaction.PaymentSystemId ?? operation.Transaction.PaymentType;
                var paymentService = bfm.PaymentManager.GetPaymentService(id);
                if (paymentService == null)
                {
                    throw new Exception($"Платёжная система '{id}' не найдена");
                }
                if (!paymentService.ExecuteRefund(operation.Transaction, operation.Amount))
                {
                    throw new Exception("Возврат невозможен");
                }
                // Success is recorded here with an empty reason. Every failure, including a
                // missing service or a false result, goes to the catch and is recorded as Failed.
                operation.Finish(PaymentOperationStatus.Finished, "");
            }
            catch (Exception ex)
            {
                bfm.Logger.Log("PaymentFunctionsHandler", ex);
                operation.Finish(PaymentOperationStatus.Failed, ex.Message);
            }
        }

        [RPCMethod(MethodName = "getPaymentStatus")]
        public void GetPaymentStatus(RPCRequest request)
        {
            // Both the lookup and the status read happen inside the lock. The not-found case
            // throws RPCException directly, since this method has no FiscalCoreException wrapper.
            var id = Commons.Utils.Helper.parseGuid(request.GetString("id"));
            lock (paymentLock)
            {
                if (!invoices.ContainsKey(id))
                {
                    throw new Utils.RPCException(Commons.Utils.FiscalErrorEnum.PROCESS_ERROR, $"Операция {id} не найдена");
                }
                var invoice = invoices[id];
                request.Put("result", invoice.ToStatus());
            }
        }

        [RPCMethod(MethodName = "getRefundStatus")]
        public void GetRefundStatus(RPCRequest request)
        {
            // This mirrors getPaymentStatus, but for the refund store.
            var id = Commons.Utils.Helper.parseGuid(request.GetString("id"));
            lock (paymentLock)
            {
                if (!refundOperations.ContainsKey(id))
                {
                    throw new Utils.RPCException(Commons.Utils.FiscalErrorEnum.PROCESS_ERROR, $"Операция {id} не найдена");
                }
                var operation = refundOperations[id];
                request.Put("result", operation.ToStatus());
            }
        }

        [RPCMethod(MethodName = "cancelOperation")]
        public void CancelOperation(RPCRequest request)
        {
            // Asks the payment manager to abort its current POS action. No operation id is taken
            // and nothing is stored on the request.
            var bfm = GetFiscalModule(true);
            bfm.PaymentManager.AbortPosAction();
        }
    }
}
