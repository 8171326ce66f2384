/*
 * Builds the payment services enabled in the fiscal module's settings and fans each payment
 * request out to them, running the locked operations one at a time. Payments, refunds and finishes
 * first offer the request to every service with the flag false. If none accepts, they either ask
 * the operator to pick a service through the tray or retry all services with the flag true. A
 * background thread, started only when at least one service exists, prunes the
 * EXTERNAL_TRANSACTIONS table and lets each service check its pending transactions. Shift close
 * and X-reports run on all services in parallel, and Dispose stops the thread after disposing the
 * services.
 */
using Commons;
using Commons.Payments;
using Commons.Utils;
using FiscalCore.Integrations;
using FiscalCore.RPC.Handlers.Internal;
using FiscalCore.Core.Payment.CPos;
using FiscalCore.Core.Payment.Kicb;
using FiscalCore.Core.Payment.PayMob;
using FiscalCore.Core.Payment.PayMob_Web;
using FiscalCore.Core.Payment.PosSoft;
using FiscalCore.Core.Payment.Mkassa;
using FiscalCore.Core.Payment.MkassaQR;
using FiscalCore.Core.Payment.Optima;
using FiscalCore.Core.Payment.OptimaQR;
using FiscalCore.Core.Payment.OptimaQR2;
using FiscalCore.Core.Payment.ODengi;
using FiscalCore.Core.Payment.Vendotek;
using FiscalCore.Core.Payment.DemirQR;
using FiscalCore.Core.Payment.RenvoNex;
using FiscalCore.Core.Payment.Finik;
using FiscalCore.Core.Payment.ZeroPay;
using FiscalCore.Core.Payment.Slk;
using FiscalCore.Core.Payment.Kozen;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Numerics;
using System.Threading.Tasks;

namespace FiscalCore.Core.Payment {
    public class PaymentManager : IDisposable {
        /// <summary>
        /// This value is used twice: as the number of 500 ms sleeps between background passes (10 ×
        /// 500 ms ≈ 5 s), and as the retention in days for EXTERNAL_TRANSACTIONS rows.
        /// </summary>
        private const int CLEANUP_DAYS = 10;
        /// <summary>
        /// Guards paymentServices and makes the locked public operations run one at a time.
        /// </summary>
        private readonly object paymentLock = new();
        private readonly BaseFiscalModuleWrapper fiscalModule;
        private readonly List<BasePaymentService> paymentServices = new();
        /// <summary>
        /// Stays null when no service is configured, which is why Dispose uses ?. on it.
        /// </summary>
        private readonly Thread transactionsThread;
        /// <summary>
        /// Set by Dispose and polled by the background loop between sleeps.
        /// </summary>
        private bool isDisposed;

        public PaymentManager(BaseFiscalModuleWrapper fiscalModule) {
            this.fiscalModule = fiscalModule;

            // Module settings win; the global settings are read only when the module has no
            // paymentSystems object.
            var paymentSystems = fiscalModule.Preferences.GetJObject("paymentSystems") ?? fiscalModule.FiscalCore.GlobalPreferences.GetJObject("paymentSystems");
            if (paymentSystems != null) {
                var systems = paymentSystems.getArray("paymentSystems").OfType<JObject>();
                foreach (var systemPreferences in systems) {
                    // Disabled entries are skipped, and a type that matches no case below is
                    // ignored without error.
                    if (!systemPreferences.getBool("enabled")) continue;

                    // Types are compared lower-cased, and the paymob/cct and paymob_web/cct_web
                    // pairs map to the same service classes.
                    switch (systemPreferences.getString("type").ToLower()) {
                        case "paymob":
                        case "cct": paymentServices.Add(new PayMobService(fiscalModule, systemPreferences, systemPreferences.getObject("config", true))); break;
                        case "paymob_web":
                        case "cct_web": paymentServices.Add(new PayMobWebService(fiscalModule, systemPreferences, systemPreferences.getObject("config", true))); break;
                        case "mkassa": paymentServices.Add(new MkassaService(fiscalModule, systemPreferences, systemPreferences.getObject("config", true))); break;
                        case "mkassa_qr": paymentServices.Add(new MkassaQRService(fiscalModule, systemPreferences, systemPreferences.getObject("config", true))); break;
                        case "cpos": paymentServices.Add(new CPosService(fiscalModule, systemPreferences, systemPreferences.getObject("config", true))); break;
                        case "possoft": paymentServices.Add(new PosSoftService(fiscalModule, systemPreferences, systemPreferences.getObject("config", true))); break;
                        case "optima": paymentServices.Add(new OptimaService(fiscalModule, systemPreferences, systemPreferences.getObject("config", true))); break;
                        case "optima_qr": paymentServices.Add(new OptimaQrService(fiscalModule, systemPreferences, systemPreferences.getObject("config", true))); break;
                        case "optima_qr2": paymentServices.Add(new OptimaQr2Service(fiscalModule, systemPreferences, systemPreferences.getObject("config", true))); break;
                        case "odengi": paymentServices.Add(new ODengiService(fiscalModule, systemPreferences, systemPreferences.getObject("config", true))); break;
                        case "vendotek": paymentServices.Add(new VendotekService(fiscalModule, systemPreferences, systemPreferences.getObject("config", true))); break;
                        case "kicb": paymentServices.Add(new KicbService(fiscalModule, systemPreferences, systemPreferences.getObject("config", true))); break;
                        case "demir_qr": paymentServices.Add(new DemirQRService(fiscalModule, systemPreferences, systemPreferences.getObject("config", true))); break;
                        case "renvonex": paymentServices.Add(new RenvoNexPaymentService(fiscalModule, systemPreferences, systemPreferences.getObject("config", true))); break;
                        case "finik": paymentServices.Add(new FinikService(fiscalModule, systemPreferences, systemPreferences.getObject("config", true))); break;
                        case "zeropay": paymentServices.Add(new ZeroPayService(fiscalModule, systemPreferences, systemPreferences.getObject("config", true))); break;
                        case "slk": paymentServices.Add(new SlkPaymentService(fiscalModule, systemPreferences, systemPreferences.getObject("config", true))); break;
                        case "kozen": paymentServices.Add(new KozenPaymentService(fiscalModule, systemPreferences, systemPreferences.getObject("config", true))); break;
                    }
                }

                if (paymentServices.Count > 0) {
                    foreach (var paymentService in paymentServices) {
                        // When a service finishes a transaction, the web integration named by the
                        // invoice's Source is told. If no such integration exists, the handler
                        // returns false.
                        paymentService.OnTransactionFinished += (transaction) => fiscalModule.IntegrationManager.GetWebIntegration(transaction.Invoice.Source!)?.FinishPayment(transaction) ?? false;
                    }
                }
            }

            if (paymentServices.Count > 0) {
                 // The shared external transactions table and its indexes are created only when at
                 // least one service exists. AddToExternalTransaction and GetExternalTransactions
                 // use this table and log any database error.
                 fiscalModule.SQLite.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS EXTERNAL_TRANSACTIONS(ID INTEGER PRIMARY KEY AUTOINCREMENT, TYPE INTEGER, EXTERNAL_ID TEXT, DATE INTEGER, DATA TEXT)");
                 fiscalModule.SQLite.ExecuteNonQuery("CREATE INDEX IF NOT EXISTS EXTERNAL_TRANSACTIONS_EXTERNAL_ID ON EXTERNAL_TRANSACTIONS(EXTERNAL_ID)");
                 fiscalModule.SQLite.ExecuteNonQuery("CREATE INDEX IF NOT EXISTS EXTERNAL_TRANSACTIONS_DATE ON EXTERNAL_TRANSACTIONS(DATE)");

                // The thread is not marked as a background thread, so the process keeps running
                // until Dispose stops it and joins it.
                transactionsThread = new Thread(CheckPaymentTransactions) { Name = "Background payment thread for " + fiscalModule.LogTag };
                transactionsThread.Start();
            }
        }

        public BasePaymentService[] GetActiveServices() {
            lock (paymentLock) return paymentServices.ToArray();
        }

        /// <summary>
        /// Lookup order is Id, then Type, then the service's filtered payment names, each compared
        /// case-insensitively. The first stage that matches wins, so one service's Id beats another
        /// service's Type. A blank or whitespace id skips the name stage.
        /// </summary>
        public BasePaymentService? GetPaymentService(string id) {
            lock (paymentLock)
                return paymentServices.FirstOrDefault(x => x.Id.Equals(id, StringComparison.InvariantCultureIgnoreCase)) ??
                       paymentServices.FirstOrDefault(x => x.Type.Equals(id, StringComparison.InvariantCultureIgnoreCase)) ??
                       paymentServices.FirstOrDefault(x => !string.IsNullOrEmpty(id.Trim()) && x.FilteredPaymentNames.Any(f => f.Equals(id.Trim(), StringComparison.InvariantCultureIgnoreCase)));
        }

        /// <summary>
        /// Each pass sleeps about 5 s in 500 ms steps, so Dispose is noticed within half a second.
        /// It then deletes external transactions older than CLEANUP_DAYS days and asks each service
        /// to check its transactions. Errors are logged for each step and each service, so one
        /// failure does not end the loop.
        /// </summary>
        private void CheckPaymentTransactions() {
            while (!isDisposed) {
                // Wait in 0.5 second blocks so we can respond to Dispose
                for (var i = 0; i < CLEANUP_DAYS; i++) {
                    Thread.Sleep(500);
                    if (isDisposed) return;
                }

                try {
                    var parameters = new Dictionary<string, object>
                    {
                        { "date", fiscalModule.FiscalCore.Now.AddDays(-CLEANUP_DAYS).toUnixTimestamp() }
                    };
                     fiscalModule.SQLite.ExecuteNonQuery("DELETE FROM EXTERNAL_TRANSACTIONS WHERE DATE < @date", parameters);
                }
                catch (Exception e) {
                    fiscalModule.Logger.Log(e);
                }

                BasePaymentService[] paymentServiceLookup;
                lock (paymentLock) {
                    // The services are copied under the lock and called outside it, so a slow
                    // check does not hold up payment calls waiting on paymentLock.
                    paymentServiceLookup = paymentServices.ToArray();
                }

                foreach (var ps in paymentServiceLookup) {
                    try {
                        ps.CheckPaymentTransactions();
                    }
                    catch (Exception e) {
                        fiscalModule.Logger.Log(ps.Id, e);
                    }
                }
            }
        }

        /// <summary>
        /// Here only an exact Id match (case-insensitive) selects the service, unlike
        /// GetPaymentService, which also tries Type and names. The invoice is stamped with the
        /// module's current time. A non-empty dbId is prefixed with the source id: source "shop"
        /// and dbId "42" give DbId "shop_42". An empty orderId or dbId leaves that property unset.
        /// </summary>
        public Invoice InitiateInvoice(BaseWebServiceIntegration source, string paymentId, string orderId, string dbId, List<InvoiceItem> items, decimal amount, JObject sourceData) {
            lock (paymentLock) {
                var preparedPayment = paymentServices.FirstOrDefault(x => x.Id.Equals(paymentId, StringComparison.InvariantCultureIgnoreCase));
                if (preparedPayment == null) {
                    throw new FiscalCoreException(FiscalErrorEnum.UNKNOWN_PAYMENT_SYSTEM,
                        $"Неизвестная платежная система {paymentId}");
                }

                var invoice = new Invoice(source.Id, paymentId, items.ToArray(), fiscalModule.FiscalCore.Now, amount, sourceData);
                if (!string.IsNullOrEmpty(orderId)) {
                    invoice.OrderId = orderId;
                }

                if (!string.IsNullOrEmpty(dbId)) {
                    invoice.DbId = source.Id + "_" + dbId;
                }
                preparedPayment.InitiateInvoice(invoice);
                return invoice;
            }
        }

        /// <summary>
        /// A null or empty id clears every service; otherwise the id must equal a service Id
        /// exactly, including case.
        /// </summary>
        public void ClearInvoices(string? paymentSystemId) {
            lock (paymentLock) {
                foreach (var paymentService in paymentServices) {
                    if (string.IsNullOrEmpty(paymentSystemId) || paymentService.Id.Equals(paymentSystemId))
                        paymentService.ClearInvoices();
                }
            }
        }

        /// <summary>
        /// Returns true when any service handled the payment. Every transaction produced along the
        /// way is collected and attached to the bill, even when the result is false.
        /// </summary>
        public bool ExecutePayment(List<Bills.BillItem> billItems, List<Bills.PayItem> payItems) {
            lock (paymentLock) {
                List<PaymentTransaction> transactions = new();
                var result = false;

                // In the first pass, with the flag false, every service gets the call, and more
                // than one service may accept.
                foreach (var service in paymentServices) {
                    if (service.ExecutePayment(billItems, payItems, false, out var processedTransactions))
                        result = true;

                    transactions.AddRange(processedTransactions!);
                }

                if (!result) {
                    // The operator is asked to choose only when there are several services, none
                    // is the default, and no pay item has OriginalItemText or a SectionCounter.
                    // Otherwise all services get a second pass with the flag true.
                    if (paymentServices.Count > 1 && !paymentServices.Any(p => p.IsDefault) && payItems.All(p => string.IsNullOrEmpty(p.OriginalItemText) && payItems.All(a => a.SectionCounter == null))) {
                        var chosenPaymentId = TrayHandler.RequestChooser("payment_systems_internal", "Выберите платёжную систему", paymentServices.Select(t => new TrayHandler.ChooserOption(t.Id, t.Title, t.Icon)).ToArray(), false);
                        // An empty choice aborts the whole payment with an exception, so nothing
                        // is attached to the bill.
                        if (string.IsNullOrEmpty(chosenPaymentId))
                            throw new Exception("Платёжная система не выбрана");

                        // First throws if the chooser returns an Id that no service has.
                        var service = paymentServices.First(t => t.Id == chosenPaymentId);
                        if (service.ExecutePaymentFiltered(billItems, payItems, out var chosenTransactions))
                            result = true;
                        transactions.AddRange(chosenTransactions);
                    } else {
                        foreach (var service in paymentServices) {
                            if (service.ExecutePayment(billItems, payItems, true, out var processedTransactions))
                                result = true;

                            transactions.AddRange(processedTransactions!);
                        }
                    }
                }

                ProcessTransactions(payItems, transactions);

                return result;
            }
        }

        /// <summary>
        /// Attaches the transactions to the bill of the first pay item and puts their non-empty
        /// receipts, joined by newlines, in front of the bill's middleText. For example, receipts
        /// "A" and "B" with middleText "M" give "A\nB\nM". With no pay items, nothing is attached.
        /// </summary>
        private void ProcessTransactions(List<Bills.PayItem> payItems, List<PaymentTransaction> transactions) {
            if (payItems.Count == 0) return;

            var bill = payItems.First().Bill;

            // Replaces any transactions already on the bill.
            bill.PaymentTransactions = transactions;

            StringBuilder sb = new();
            foreach (var transaction in transactions) {
                if (!string.IsNullOrEmpty(transaction.Receipt)) {
                    if (sb.Length > 0) sb.Append('\n');
                    sb.Append(transaction.Receipt);
                }
            }

            if (sb.Length > 0) {
                var additional = bill.AdditionalData;
                if (additional.ContainsKey("middleText"))
                    additional["middleText"] = $"{sb}\n{additional["middleText"]}";
                else
                    additional["middleText"] = sb.ToString();
            }

        }

        /// <summary>
        /// Follows the same two-stage flow as ExecutePayment, but refunds return no transactions
        /// and the bill is not updated.
        /// </summary>
        public bool ExecuteRefund(string sourceFmNumber, ulong sourceFdNumber, List<Bills.BillItem> billItems, List<Bills.PayItem> payItems) {
            lock (paymentLock) {
                var result = false;

                foreach (var service in paymentServices) {
                    if (service.ExecuteRefund(sourceFmNumber, sourceFdNumber, billItems, payItems, false))
                        result = true;
                }

                if (!result) {
                    if (paymentServices.Count > 1 && !paymentServices.Any(p => p.IsDefault) && payItems.All(p => string.IsNullOrEmpty(p.OriginalItemText) && payItems.All(a => a.SectionCounter == null))) {
                        var chosenPaymentId = TrayHandler.RequestChooser("payment_systems_internal", "Выберите платёжную систему", paymentServices.Select(t => new TrayHandler.ChooserOption(t.Id, t.Title, t.Icon)).ToArray(), false);
                        if (string.IsNullOrEmpty(chosenPaymentId))
                            throw new Exception("Платёжная система не выбрана");

                        var service = paymentServices.First(t => t.Id == chosenPaymentId);

                        if (service.ExecuteRefundFiltered(sourceFmNumber, sourceFdNumber, billItems, payItems))
                            result = true;
                    } else {
                        foreach (var service in paymentServices) {
                            if (service.ExecuteRefund(sourceFmNumber, sourceFdNumber, billItems, payItems, true))
                                result = true;
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Writes one row per call. A transaction with no ExternalId is not stored. Database errors
        /// are logged instead of thrown, so callers cannot tell whether the row was saved.
        /// </summary>
        public void AddToExternalTransaction(PaymentTransactionType type, PaymentTransaction transaction) {
            try {
                if (!string.IsNullOrEmpty(transaction.ExternalId)) {
                    var parameters = new Dictionary<string, object>
                    {
                        { "type", (int)type },
                        { "externalId", transaction.ExternalId },
                        { "date", fiscalModule.FiscalCore.Now.toUnixTimestamp() },
                        { "data", transaction.ToFullJSON().ToString(Formatting.None) }
                    };
                     fiscalModule.SQLite.ExecuteNonQuery("INSERT INTO EXTERNAL_TRANSACTIONS(TYPE, EXTERNAL_ID, DATE, DATA) VALUES(@type, @externalId, @date, @data)", parameters);
                }
            }
            catch (Exception e) {
                fiscalModule.Logger.Log(e);
            }
        }

        /// <summary>
        /// Returns every stored transaction of the given type for that external id, dropping rows
        /// for which FromJSON returns null. On any error it logs and returns an empty array.
        /// </summary>
        public PaymentTransaction[] GetExternalTransactions(PaymentTransactionType type, string externalId) {
            try {
                 var parameters = new Dictionary<string, object>
                 {
                     { "type", (int)type },
                     { "externalId", externalId }
                 };
                 var results = fiscalModule.SQLite.ExecuteQuery("SELECT DATA FROM EXTERNAL_TRANSACTIONS WHERE EXTERNAL_ID = @externalId AND TYPE = @type", parameters);
                return results.Select(x => PaymentTransaction.FromJSON(Helper.parseJson(x["DATA"]!.ToString()!)!)).Where(t => t != null).ToArray()!;
            }
            catch (Exception e) {
                fiscalModule.Logger.Log(e);
                return Array.Empty<PaymentTransaction>();
            }
        }

        /// <summary>
        /// The second pass, with the flag true, runs only when no service accepted the first; there
        /// is no chooser step here.
        /// </summary>
        public bool FinishPayment(ulong docId, List<Bills.PayItem> payItems) {
            lock (paymentLock) {
                var result = false;

                foreach (var service in paymentServices) {
                    if (service.FinishPayment(docId, payItems, false))
                        result = true;
                }

                if (!result) {
                    foreach (var service in paymentServices) {
                        if (service.FinishPayment(docId, payItems, true))
                            result = true;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Runs without paymentLock, so it can be called while a payment that holds the lock is
        /// waiting. It then cancels pending tray requests whose names start with "payment_", and
        /// always returns true.
        /// </summary>
        public bool AbortPosAction() {
            var ps = paymentServices.ToArray();
            foreach (var service in ps) {
                service.AbortAction();
            }

            TrayHandler.AbortRequests("payment_");
            return true;
        }

        /// <summary>
        /// Every service is asked, and the result is true if any of them cancelled.
        /// </summary>
        public bool CancelLastPayment() {
            lock (paymentLock) {
                var result = false;
                foreach (var service in paymentServices) {
                    if (service.CancelLastPayment())
                        result = true;
                }

                return result;
            }
        }

        /// <summary>
        /// Stops at the first service that supports withdrawal.
        /// </summary>
        public bool IsWithdrawalSupported() {
            lock (paymentLock) {
                foreach (var service in paymentServices) {
                    if (service.IsWithdrawalSupported())
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Automatic calls do nothing and return false with printData null. Otherwise the first
        /// service whose withdrawal succeeds wins and is marked as having had operations; later
        /// services are not tried.
        /// </summary>
        public bool WithdrawCash(bool isAuto, BigInteger amount, out string? printData) {
            printData = null;

            if (!isAuto) {
                lock (paymentLock) {
                    foreach (var service in paymentServices) {
                        if (service.WithdrawCash(amount, out printData)) {
                            service.SetHadOperations(true);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        public void PrintXReport() {
            lock (paymentLock) {
                // Services print in parallel while paymentLock is held. An exception from any
                // service surfaces as an AggregateException from Parallel.ForEach.
                Parallel.ForEach(paymentServices, (service) => {
                    service.PrintXReport();
                });
            }
        }

        public void ShowFiscalQr(string qr) {
            lock (paymentLock) {
                // Only the first service that can display QR codes is used; if there is none, the
                // call does nothing.
                var qrService = paymentServices.OfType<IQrDisplayService>().FirstOrDefault();
                if (qrService == null) return;

                qrService.ShowFiscalQr(qr);
            }
        }

        public string CloseShift() {
            StringBuilder messages = new();
            lock(paymentLock) {
                // Services close in parallel, so appends to the shared StringBuilder are locked. A
                // failing service adds its error text instead of its data, and the other services
                // still close.
                Parallel.ForEach(paymentServices, (service) => {
                    try {
                        var message = service.CloseShift()?.Trim('\n');
                        if (!string.IsNullOrEmpty(message))
                            lock (messages) messages.AppendLine($"Данные {service.Id}\n{message}");
                        // Cleared only when the shift closed, so a failed close is tried again at
                        // the next one.
                        service.SetHadOperations(false);
                    }
                    catch (Exception e) {
                        lock (messages) messages.AppendLine($"{service.Id}: {e.Message}");
                    }
                });
            }

            return messages.ToString();
        }

        /// <summary>
        /// The flag is set first so the background loop returns at its next check. Join then blocks
        /// until it does, which can take up to 500 ms plus any pass already running.
        /// </summary>
        public void Dispose() {
            isDisposed = true;

            foreach (var service in paymentServices) {
                service.Dispose();
            }

            transactionsThread?.Join();
        }
    }

    /// <summary>
    /// Tracks one refund of a paid transaction. A fresh Guid identifies it, and Status and Reason
    /// keep their defaults until Finish records the outcome.
    /// </summary>
    public class RefundOperation {
        public RefundOperation(PaymentTransaction transaction, DateTime date, decimal amount) {
            Transaction = transaction;
            Id = Guid.NewGuid();
            Date = date;
            Amount = amount;
        }

        public Guid Id { get; }
        public DateTime Date { get; set; }

        public PaymentTransaction Transaction { get; }
        public decimal Amount { get; }

        public string? Description { get; set; }
        public PaymentOperationStatus Status { get; private set; }
        public string? Reason { get; private set; }

        /// <summary>
        /// Can be called more than once, and the last call wins. Reason defaults to an empty
        /// string, not null.
        /// </summary>
        public void Finish(PaymentOperationStatus status, string reason = "") {
            Status = status;
            Reason = reason;
        }

        /// <summary>
        /// Transaction is read through ?., so a null transaction gives a null "transaction" field.
        /// </summary>
        public JObject ToStatus() {
            return new JObject {
                ["id"] = Id,
                ["status"] = Status.ToString(),
                ["reason"] = Reason,
                ["amount"] = Amount,
                ["transaction"] = Transaction?.ToStatus()
            };
        }
    }
}
