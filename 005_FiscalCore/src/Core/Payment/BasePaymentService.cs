/*
 * Provides the shared machinery for payment providers: settings read from configuration, payments
 * and refunds run through abstract hooks, and background invoices kept in memory and in two SQLite
 * tables per service. A foreground payment sets a request timer and the tray status, then calls
 * the provider hook. When it ends, the QR code, the tray status, the timer and the abort flag are
 * all reset. Background invoices go in through InitiateInvoice and are polled by
 * CheckPaymentTransactions. That method turns the provider's status answers into transactions and
 * hands finished ones to OnTransactionFinished. ExecutePOSPaymentRequest creates a request on an
 * external terminal over USB or HTTP, then polls it until it finishes or times out. AbortAction,
 * CheckAbort, the timer and Dispose share requestAborted, hasActiveOperation and isDisposed, while
 * transactionsLock guards the invoice and transaction lists.
 */
using Commons.Payments;
using Commons.Utils;
using Commons.Utils.Graphics;
using FiscalCore.Core.Bills;
using FiscalCore.RPC.Handlers.Internal;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Numerics;

namespace FiscalCore.Core.Payment {
    /// <summary>
    /// Subclasses supply the title and the payment, refund, cancel and shift-closing hooks. They
    /// can also override the invoice hooks InitiateInvoiceInternal, GetQrStatus,
    /// CheckInvoiceInternal and CancelInvoiceInternal, whose defaults either throw or do nothing.
    /// </summary>
    public abstract class BasePaymentService : IDisposable {
        protected readonly BaseFiscalModuleWrapper fiscalModule;
        /// <summary>
        /// Created on first access through Db, so CloseShift cleans it up only if something has
        /// touched Db before.
        /// </summary>
        private PaymentDbHandler db;
        /// <summary>
        /// Replaced by ExecuteWebRequest whenever a request needs a different timeout, so
        /// subclasses must read the field each time rather than keep their own reference.
        /// </summary>
        protected HttpClient httpClient;
        /// <summary>
        /// Lets only one ExecutePOSPaymentRequest run at a time per service, so two callers never
        /// poll the terminal at once.
        /// </summary>
        private readonly object requestLock = new object();
        /// <summary>
        /// Guards requestTimer and hasActiveOperation together, so the remaining-time figure and
        /// the abort check always see a consistent pair.
        /// </summary>
        private readonly object timerLock = new object();
        protected readonly string id;
        private readonly string customTitle;
        private readonly string customIcon;

        protected readonly JObject specificConfig;
        /// <summary>
        /// Holds the trimmed entries of a comma-separated list. "Card, ,QR" or "Card," yields an
        /// empty entry, and an empty entry makes IsDefault true.
        /// </summary>
        protected readonly List<string> filteredPaymentNames = new();
        /// <summary>
        /// These transport settings are read only for non-external services; for external ones they
        /// keep their defaults of false, null and 0.
        /// </summary>
        protected readonly bool useUSB;
        protected readonly bool useWeb;
        protected readonly string usbDeviceId;
        protected readonly string webAddress;
        protected readonly int requestTimeoutInSeconds;
        protected readonly int paymentTimeoutInSeconds;
        /// <summary>
        /// Copied onto every invoice in InitiateInvoice; the default is 86400 seconds.
        /// </summary>
        protected readonly int invoiceTtlInSeconds;
        private readonly string invoiceTableName;
        private readonly string paymentTableName;
        /// <summary>
        /// In-memory copies of the invoice and history tables; read and change them only while
        /// holding transactionsLock.
        /// </summary>
        private readonly List<Invoice> invoices = new();
        private readonly List<PaymentTransaction> transactions = new();
        private readonly object transactionsLock = new();
        /// <summary>
        /// Minimum gap between two real checks in CheckPaymentTransactions; the default is 30
        /// seconds.
        /// </summary>
        private readonly int transactionCheckPeriodInSeconds;
        private bool hasInvoices;
        private readonly bool useCachedTransactions;
        private Invoice lastInvoice;
        private BitmapWrapper iconBitmap;
        /// <summary>
        /// Stored in Environment.TickCount64 milliseconds, the same clock the throttle compares
        /// against.
        /// </summary>
        private long lastTransactionsCheckTime;
        /// <summary>
        /// Counts the calls to CheckPaymentTransactions that get past the hasInvoices check.
        /// Counting from 0, the cleanup first runs on the 102nd such call and then once every 101
        /// calls.
        /// </summary>
        private int cleanupCounter;
        protected readonly string logTag;
        private readonly bool refundsDisabled;
        /// <summary>
        /// Null when no operation is running; SetPosRequestStatus derives the remaining seconds
        /// from it.
        /// </summary>
        private Stopwatch requestTimer;
        protected UsbAndroidDevice usbDevice;
        /// <summary>
        /// Holds the last transport failure text. ExecutePOSPaymentRequest uses it as the exception
        /// message when the terminal stays unreachable.
        /// </summary>
        protected string errorMessage;
        /// <summary>
        /// Set by AbortAction and read by the polling loops and the catch blocks. The catch blocks
        /// then replace the original error with a cancellation error.
        /// </summary>
        protected bool requestAborted;
        private readonly bool useIconInQr;
        /// <summary>
        /// True only between StartRequestTimer and StopRequestTimer; AbortAction refuses to act
        /// while it is false.
        /// </summary>
        private bool hasActiveOperation;
        /// <summary>
        /// Polling loops read this to stop after Dispose; it is never reset.
        /// </summary>
        protected bool isDisposed;

        /// <summary>
        /// isExternal skips the USB and web transport settings. A null specificConfig stops the
        /// constructor after the identity fields.
        /// </summary>
        protected BasePaymentService(BaseFiscalModuleWrapper fiscalModule, JObject serviceConfig, JObject specificConfig, bool isExternal) {
            this.fiscalModule = fiscalModule;
            id = serviceConfig.getString("id");
            Type = serviceConfig.getString("type");
            customTitle = serviceConfig.ContainsKey("title") ? serviceConfig.getString("title") : null;
            customIcon = serviceConfig.ContainsKey("icon") ? serviceConfig.getString("icon") : null;
            this.specificConfig = specificConfig;
            logTag = id.ToUpper();

            // On this early return, filteredPaymentNames stays empty and the timeouts stay 0.
            // httpClient and the table names stay null, so the invoice and request methods cannot
            // work for such an instance.
            if (specificConfig == null) {
                return;
            }

            // "paymentNames" takes priority over "filteredPaymentNames"; if neither key is
            // present, the list stays empty and the service counts as default.
            var filteredPaymentNames = serviceConfig.ContainsKey("paymentNames") ? serviceConfig.getString("paymentNames") : serviceConfig.ContainsKey("filteredPaymentNames") ? serviceConfig.getString("filteredPaymentNames") : null;
            if (!string.IsNullOrEmpty(filteredPaymentNames?.Trim())) {
                filteredPaymentNames.Trim().Split(',').ToList().ForEach(t => this.filteredPaymentNames.Add(t.Trim()));
            }

            if (!isExternal) {
                useUSB = specificConfig.getBool("useUSB");
                useWeb = specificConfig.getBool("useWeb");
                usbDeviceId = specificConfig.getString("usbDevice");
                webAddress = specificConfig.getString("webAddress");
                // Limits how long the terminal may go without a status answer in
                // ExecutePOSPaymentRequest; the default is 60 seconds.
                requestTimeoutInSeconds = specificConfig.ContainsKey("requestTimeoutInSeconds") ? specificConfig.getInt("requestTimeoutInSeconds") : 60;
            }

            // Caps the foreground payment timer checked by CheckAbort and shown through
            // SetPosRequestStatus; the default is 300 seconds.
            paymentTimeoutInSeconds = serviceConfig.ContainsKey("paymentTimeoutInSeconds") ? serviceConfig.getInt("paymentTimeoutInSeconds") : 300;
            invoiceTtlInSeconds = serviceConfig.ContainsKey("invoiceTtlInSeconds") ? serviceConfig.getInt("invoiceTtlInSeconds") : 86400;
            transactionCheckPeriodInSeconds = serviceConfig.ContainsKey("transactionCheckPeriodInSeconds") ? serviceConfig.getInt("transactionCheckPeriodInSeconds") : 30;
            refundsDisabled = serviceConfig.ContainsKey("refundsDisabled") && serviceConfig.getBool("refundsDisabled");
            useIconInQr = serviceConfig.ContainsKey("useIconInQr") && serviceConfig.getBool("useIconInQr");
            // Cached transaction ids are on unless specificConfig explicitly sets the flag to
            // false.
            useCachedTransactions = !specificConfig.ContainsKey("useCachedTransactions") || specificConfig.getBool("useCachedTransactions");
            httpClient = Helper.CreateHttpClient(false);

            // Each service id gets its own pair of tables, so services never share invoice or
            // history rows.
            invoiceTableName = "PAYMENT_INVOICES_" + Helper.ToTableName(id);
            paymentTableName = "PAYMENT_HISTORY_" + Helper.ToTableName(id);

            // This starting timeout applies until the first web request, which swaps in a client
            // with its own per-request timeout.
            httpClient.Timeout = TimeSpan.FromSeconds(paymentTimeoutInSeconds);
            // The state is reloaded only when the invoice table exists; the history table is
            // expected to exist alongside it.
            var tableName = fiscalModule.SQLite.ExecuteScalar<string>("SELECT name FROM sqlite_master WHERE type='table' AND name=@name", new Dictionary<string, object>() { { "name", invoiceTableName } });
            if (!string.IsNullOrEmpty(tableName)) {
                // hasInvoices is set here, from whether the invoice table existed at construction,
                // and by AddInvoice. CheckPaymentTransactions and ClearInvoices do nothing while it
                // is false.
                hasInvoices = true;
                // Each row is parsed separately, so a corrupt row is logged and skipped rather
                // than stopping the load. If the history query throws, the invoices already loaded
                // are kept.
                lock (transactionsLock) {
                    try {
                        var records = fiscalModule.SQLite.ExecuteQuery("SELECT * FROM [" + invoiceTableName + "]");
                        foreach (var record in records) {
                            try {
                                invoices.Add(Invoice.FromJSON(Helper.parseJson(record["DATA"].ToString())));
                            } catch (Exception e) {
                                Log(e);
                            }
                        }

                        records = fiscalModule.SQLite.ExecuteQuery("SELECT * FROM [" + paymentTableName + "]");
                        foreach (var record in records) {
                            try {
                                transactions.Add(PaymentTransaction.FromJSON(Helper.parseJson(record["DATA"].ToString())));
                            } catch (Exception e) {
                                Log(e);
                            }
                        }
                    } catch (Exception e) {
                        Log(e);
                    }
                }
            }
        }

        /// <summary>
        /// A true return means the transaction was handled, and it is then deleted. False or no
        /// subscriber leaves it for the next check, with CallbackAttempts raised by one. With
        /// several subscribers, only the last one's return value counts.
        /// </summary>
        public event Func<PaymentTransaction, bool> OnTransactionFinished;

        public string Type { get; private set; }
        public string Id => id;
        public BaseFiscalModuleWrapper FiscalModule => fiscalModule;
        /// <summary>
        /// Lazily created on first access and kept for the lifetime of the service.
        /// </summary>
        public PaymentDbHandler Db => db ??= new PaymentDbHandler(this);
        protected abstract string DefaultTitle { get; }
        protected virtual string DefaultIcon => null;
        /// <summary>
        /// An empty custom title also falls back to DefaultTitle.
        /// </summary>
        public string Title => string.IsNullOrEmpty(customTitle) ? DefaultTitle : customTitle;
        /// <summary>
        /// Only a null custom icon falls back; an empty string is kept as the icon.
        /// </summary>
        public string Icon => customIcon ?? DefaultIcon;
        public BitmapWrapper IconBitmap {
            get {
                // Decoded once and cached; when Icon is null the result stays null and is worked
                // out again on every access.
                iconBitmap ??= Icon is { } icon ? Helper.base64ToBitmap(icon) : null;
                return iconBitmap;
            }
        }

        /// <summary>
        /// A service with no names, or with an empty name entry, accepts every pay item in default
        /// mode of GetFilteredPayments.
        /// </summary>
        public bool IsDefault => FilteredPaymentNames.Length == 0 || FilteredPaymentNames.Any(string.IsNullOrEmpty);
        public int PaymentTimeoutInSeconds => paymentTimeoutInSeconds;
        /// <summary>
        /// Returns a copy, so callers cannot change the filter list.
        /// </summary>
        public string[] FilteredPaymentNames => filteredPaymentNames.ToArray();

        protected abstract bool ExecutePaymentInternal(Invoice invoice);

        /// <summary>
        /// The default only forgets the last invoice; FinishPaymentInternalWithDb also records it
        /// against the document.
        /// </summary>
        protected virtual bool FinishPaymentInternal(ulong docId, List<PayItem> payItems) {
            var invoice = GetLastInvoice();
            if (invoice != null) {
                SetLastInvoice(null);
            }

            return true;
        }

        /// <summary>
        /// Stores the first transaction of the last invoice under docId, so the last invoice must
        /// hold at least one transaction.
        /// </summary>
        protected bool FinishPaymentInternalWithDb(ulong docId, List<PayItem> payItems) {
            Invoice invoice = GetLastInvoice();
            if (invoice != null) {
                Db.AddTransaction(docId, invoice.Transactions[0]);
                SetLastInvoice(null);
            }

            return true;
        }

        protected abstract bool ExecuteRefundInternal(string sourceFmNumber, ulong sourceFdNumber1, List<BillItem> billItems, List<PayItem> payItems);
        protected abstract bool ExecuteRefundInternal(PaymentTransaction transaction, decimal amount);

        /// <summary>
        /// Reported to the tray with every status update, so an abort control is offered only when
        /// a subclass returns true.
        /// </summary>
        public virtual bool CanAbort() {
            return false;
        }

        protected void Log(string message) {
            fiscalModule.Logger.Log(logTag, message);
        }

        protected void Log(Exception e) {
            fiscalModule.Logger.Log(logTag, e);
        }

        /// <summary>
        /// Returns false when nothing is running. A second call during the same operation returns
        /// true without cancelling again, because requestAborted is already set.
        /// </summary>
        public bool AbortAction() {
            if (!hasActiveOperation) {
                return false;
            }

            if (!requestAborted) {
                Log("Aborting request");
                requestAborted = true;
                // Cancels in-flight HTTP calls first, then lets the subclass stop its own channel;
                // a failure in the hook is only logged.
                httpClient?.CancelPendingRequests();
                try {
                    AbortInternal();
                } catch (Exception e) {
                    Log(e);
                }
            }

            return true;
        }

        protected virtual void AbortInternal() {
        }

        protected abstract bool CancelLastPaymentInternal();

        /// <summary>
        /// A cleanup failure is logged so that the provider's shift close still runs; the
        /// provider's result string is returned.
        /// </summary>
        public string CloseShift() {
            try {
                db?.Cleanup();
            } catch (Exception e) {
                Log(e);
            }

            return CloseShiftInternal();
        }

        protected abstract string CloseShiftInternal();

        /// <summary>
        /// In default mode, every item is taken only when this service is itself default. Otherwise
        /// items are matched by ItemText or section name, ignoring case. With names ["Card"], an
        /// item "card " of 500 and "Cash" of 300 give an amount of 500 and one item. Without names,
        /// nothing matches and the amount is 0.
        /// </summary>
        private List<PayItem> GetFilteredPayments(List<PayItem> payItems, bool isDefault, out BigInteger amount) {
            List<PayItem> filteredPaymentItems = new List<PayItem>();
            amount = BigInteger.Zero;
            foreach (var billPayItem in payItems) {
                if (isDefault) {
                    if (IsDefault) {
                        amount += billPayItem.Total;
                        filteredPaymentItems.Add(billPayItem);
                    }
                } else if (filteredPaymentNames.Count > 0) {
                    // A null ItemText is compared as an empty string; the section name is tried
                    // only when the text does not match.
                    if (filteredPaymentNames.Any(t => t.Equals(billPayItem.ItemText?.Trim() ?? string.Empty, StringComparison.InvariantCultureIgnoreCase))) {
                        amount += billPayItem.Total;
                        filteredPaymentItems.Add(billPayItem);
                    } else if (billPayItem.SectionCounter != null && filteredPaymentNames.Any(t => t.Equals(billPayItem.SectionCounter.Name.Trim(), StringComparison.InvariantCultureIgnoreCase))) {
                        amount += billPayItem.Total;
                        filteredPaymentItems.Add(billPayItem);
                    }
                }
            }

            return filteredPaymentItems;
        }

        protected void SetLastInvoice(Invoice invoice) {
            lastInvoice = invoice;
        }

        protected Invoice GetLastInvoice() {
            return lastInvoice;
        }

        /// <summary>
        /// Keeps one cache slot per service in Preferences. The stored transaction id is returned
        /// only when cacheId matches the stored key, and null is returned otherwise or when caching
        /// is off.
        /// </summary>
        protected string GetCachedTransactionId(string cacheId) {
            if (!useCachedTransactions) {
                return null;
            }

            var prefCacheId = fiscalModule.Preferences.GetString("PMT_data_" + id + "_cacheId");
            if (cacheId.Equals(prefCacheId)) {
                return fiscalModule.Preferences.GetString("PMT_data_" + id + "_transactionId");
            }

            return null;
        }

        /// <summary>
        /// Overwrites the single slot, so only the latest cacheId can be matched later.
        /// </summary>
        protected void SetCachedTransactionId(string cacheId, string transactionId) {
            Log("Setting cached transaction: " + transactionId);
            fiscalModule.Preferences.Set("PMT_data_" + id + "_cacheId", cacheId);
            fiscalModule.Preferences.Set("PMT_data_" + id + "_transactionId", transactionId);
        }

        /// <summary>
        /// Changes the bill's AdditionalData in place, putting the receipt above any existing
        /// middleText. An empty receipt changes nothing, and at least one pay item is required.
        /// </summary>
        protected void AddPrintReceiptData(List<PayItem> payItems, string receipt) {
            if (string.IsNullOrEmpty(receipt)) {
                return;
            }

            JObject additionalData = payItems.First().Bill.AdditionalData;
            if (additionalData.ContainsKey("middleText")) {
                additionalData["middleText"] = $"{receipt}\n{additionalData["middleText"]}";
            } else {
                additionalData["middleText"] = receipt.ToString();
            }
        }

        /// <summary>
        /// When the filtered amount is zero or negative, it returns false without calling the
        /// provider, and the transaction list is empty.
        /// </summary>
        public bool ExecutePayment(List<BillItem> billItems, List<PayItem> payItems, bool isDefault, out List<PaymentTransaction> transactions) {
            transactions = new();
            List<PayItem> filteredPaymentItems = GetFilteredPayments(payItems, isDefault, out BigInteger amount);
            if (amount <= BigInteger.Zero) {
                return false;
            }

            return ExecutePaymentFiltered(billItems, filteredPaymentItems, out transactions);
        }

        /// <summary>
        /// Builds the invoice from the bill items and from the first pay item's bill date and
        /// additional data, with the amount summed from TotalMoney. It needs at least one pay item.
        /// </summary>
        public bool ExecutePaymentFiltered(List<BillItem> billItems, List<PayItem> payItems, out List<PaymentTransaction> transactions) {
            transactions = new List<PaymentTransaction>();
            Invoice invoice = new(null, Id, billItems.Select(t => t.ToInvoiceItem()).ToArray(), payItems[0].Bill.Date, payItems.Sum(i => i.TotalMoney), FilterItems(payItems[0].Bill.AdditionalData));
            // Ties the payment to the next fiscal document: with LastFdNumber 41, ExternalId
            // becomes "42".
            invoice.ExternalId = $"{fiscalModule.LastFdNumber + 1}";
            bool result = ExecutePayment(invoice);
            if (invoice.Transactions != null) {
                transactions.AddRange(invoice.Transactions);
            }

            return result;
        }

        /// <summary>
        /// Drops every property whose name contains "text" in any case, such as middleText. It
        /// returns null when the input is null or nothing remains.
        /// </summary>
        private JObject FilterItems(JObject additionalData) {
            if (additionalData is { }) {
                var invoiceProps = additionalData.Properties().Where(p => !p.Name.Contains("text", StringComparison.InvariantCultureIgnoreCase)).ToList();
                if (invoiceProps.Count > 0) {
                    var jObject = new JObject();
                    foreach (var prop in invoiceProps) {
                        jObject[prop.Name] = prop.Value;
                    }

                    return jObject;
                }
            }

            return null;
        }

        /// <summary>
        /// Each foreground payment gets a fresh requestId built from the fiscal memory number, a
        /// GUID and the current ticks. The abort flag and the timer are reset before the hook runs.
        /// </summary>
        public bool ExecutePayment(Invoice invoice) {
            string monitoringEventName = Id + "-Payment";
            string requestId = $"{fiscalModule.FiscalMemoryNumber}_{Guid.NewGuid()}_{fiscalModule.FiscalCore.NowUnsafe.Ticks}";

            try {
                requestAborted = false;
                StartRequestTimer();
                SetPosRequestStatus(requestId, true, true, null);
                bool result = ExecutePaymentInternal(invoice);
                // The title is stamped on every transaction even when the hook failed, so failed
                // attempts still show which service they came from.
                foreach (PaymentTransaction transaction in invoice.Transactions) {
                    transaction.Title = Title;
                }

                if (result) {
                    SetHadOperations(true);
                    // Only invoices with an ExternalId register their transactions with
                    // PaymentManager. Each transaction first gets the same ExternalId.
                    if (!string.IsNullOrEmpty(invoice.ExternalId)) {
                        foreach (PaymentTransaction transaction in invoice.Transactions) {
                            transaction.ExternalId = invoice.ExternalId;
                            fiscalModule.PaymentManager.AddToExternalTransaction(PaymentTransactionType.PAYMENT, transaction);
                        }
                    }

                    invoice.Finish(PaymentOperationStatus.SUCCESS, null);
                } else {
                    invoice.Finish(PaymentOperationStatus.FAILED, "Ошибка платежа");
                }

                // Any earlier monitoring warning for this service's payments is cleared after a
                // normal return, whether it succeeded or not.
                fiscalModule.MonitoringFacade?.ClearEvents("Payment", monitoringEventName);
                return result;
            } catch (Exception e) {
                // After an abort, the original error is replaced by a cancellation
                // FiscalCoreException and no monitoring warning is raised.
                if (requestAborted) {
                    e = new FiscalCoreException(FiscalErrorEnum.INCORRECT_FISCAL_REQUEST, "Операция отменена");
                } else {
                    fiscalModule.MonitoringFacade?.AddWarningEvent("Payment", monitoringEventName, e.Message);
                }

                // The invoice is marked FAILED with the message before the error goes up to the
                // caller.
                invoice?.Finish(PaymentOperationStatus.FAILED, e.Message);
                throw e;
            } finally {
                // These cleanup steps run on every exit: the tray QR is cleared, the POS status is
                // set to idle, and the timer stops. The abort flag is reset so the next operation
                // starts clean.
                TrayHandler.SetPaymentQr(fiscalModule, Title, null, null, 0, fiscalModule.Logger);
                SetPosRequestStatus(requestId, false, false, null);
                StopRequestTimer();
                requestAborted = false;
            }
        }

        /// <summary>
        /// Refunds a single transaction and registers it as REFUND when the hook succeeds.
        /// Monitoring and abort handling match ExecutePayment.
        /// </summary>
        public bool ExecuteRefund(PaymentTransaction transaction, decimal amount) {
            string monitoringEventName = Id + "-Refund";
            string requestId = $"{fiscalModule.FiscalMemoryNumber}_{Guid.NewGuid()}_{fiscalModule.FiscalCore.NowUnsafe.Ticks}";

            try {
                requestAborted = false;
                StartRequestTimer();
                SetPosRequestStatus(requestId, true, true, null);
                bool result = ExecuteRefundInternal(transaction, amount);
                transaction.Title = Title;
                if (result) {
                    fiscalModule.PaymentManager.AddToExternalTransaction(PaymentTransactionType.REFUND, transaction);
                }

                fiscalModule.MonitoringFacade?.ClearEvents("Payment", monitoringEventName);
                return result;
            } catch (Exception e) {
                if (requestAborted) {
                    e = new FiscalCoreException(FiscalErrorEnum.INCORRECT_FISCAL_REQUEST, "Операция отменена");
                } else {
                    fiscalModule.MonitoringFacade?.AddWarningEvent("Payment", monitoringEventName, e.Message);
                }

                throw e;
            } finally {
                TrayHandler.SetPaymentQr(fiscalModule, Title, null, null, 0, fiscalModule.Logger);
                SetPosRequestStatus(requestId, false, false, null);
                StopRequestTimer();
                // The operations flag is set even when the refund failed or threw.
                SetHadOperations(true);
                requestAborted = false;
            }
        }

        /// <summary>
        /// When useIconInQr is on and no image is supplied, it builds a QR image from textQr with
        /// the icon bitmap and sends it as base64. Otherwise the given values go straight to the
        /// tray.
        /// </summary>
        protected void SetPaymentQr(string title, string textQr, string graphicQr, decimal invoiceAmount) {
            if (useIconInQr && string.IsNullOrEmpty(graphicQr)) {
                BitmapWrapper bitmap = IconBitmap;
                if (bitmap != null) {
                    using BitmapWrapper qrBitmap = Helper.CreateQrCode(textQr, 500, null, 0, bitmap);
                    graphicQr = Helper.bitmapToBase64(qrBitmap);
                }
            }

            TrayHandler.SetPaymentQr(fiscalModule, title, textQr, graphicQr, invoiceAmount, fiscalModule.Logger);
        }

        /// <summary>
        /// Returns a snapshot, so callers can iterate while CheckPaymentTransactions changes the
        /// list.
        /// </summary>
        public Invoice[] GetInvoices() {
            lock (transactionsLock) {
                return invoices.ToArray();
            }
        }

        /// <summary>
        /// Holds transactionsLock across the provider call, so CheckPaymentTransactions and
        /// ClearInvoices wait until the invoice is created. The invoice is stored only if the hook
        /// returns without throwing.
        /// </summary>
        public Invoice InitiateInvoice(Invoice invoice) {
            string monitoringEventName = Id + "-QR-Payment";
            try {
                lock (transactionsLock) {
                    invoice.TtlInSeconds = invoiceTtlInSeconds;
                    Log("Initiating invoice: " + invoice.ToJSON().ToString(Newtonsoft.Json.Formatting.None));

                    InitiateInvoiceInternal(invoice);
                    SetHadOperations(true);
                    fiscalModule.MonitoringFacade?.ClearEvents("Payment", monitoringEventName);
                    AddInvoice(invoice);
                    return invoice;
                }
            } catch (Exception e) {
                fiscalModule.MonitoringFacade?.AddWarningEvent("Payment", monitoringEventName, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Services without background payment keep this default, so InitiateInvoice throws and a
        /// monitoring warning is raised.
        /// </summary>
        protected virtual void InitiateInvoiceInternal(Invoice invoice) {
            throw new FiscalCoreException(FiscalErrorEnum.INCORRECT_FISCAL_REQUEST, "Платёжная система не поддерживет фоновую оплату");
        }

        /// <summary>
        /// The caller must hold transactionsLock. An equal invoice already in the list is replaced,
        /// and its row is replaced by a delete followed by an insert keyed by DbId.
        /// </summary>
        private void AddInvoice(Invoice invoice) {
            if (invoices.Contains(invoice)) {
                invoices.Remove(invoice);
            }

            invoices.Add(invoice);
            // The table is created on first use, and hasInvoices is set right after, which enables
            // polling and clearing.
            fiscalModule.SQLite.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS [" + invoiceTableName + "] (ID TEXT PRIMARY KEY, DATE INTEGER NOT NULL, DATA TEXT)");
            hasInvoices = true;
            fiscalModule.SQLite.ExecuteNonQuery("DELETE FROM [" + invoiceTableName + "] WHERE ID=@id", new Dictionary<string, object>() { { "id", invoice.DbId } });
            fiscalModule.SQLite.ExecuteNonQuery("INSERT INTO [" + invoiceTableName + "] (ID, DATE, DATA) VALUES (@id, @date, @data)",
                new Dictionary<string, object>() { { "id", invoice.DbId }, { "date", invoice.Date.toUnixTimestamp() }, { "data", invoice.ToJSON().ToString(Newtonsoft.Json.Formatting.None) } });
        }

        /// <summary>
        /// The caller must hold transactionsLock. A transaction already in the list is ignored, so
        /// repeated status answers do not add duplicate rows.
        /// </summary>
        private void AddPayment(PaymentTransaction transaction) {
            if (transactions.Contains(transaction)) {
                return;
            }

            transactions.Add(transaction);
            fiscalModule.SQLite.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS [" + paymentTableName + "] (ID TEXT PRIMARY KEY, DATE INTEGER NOT NULL, DATA TEXT)");
            fiscalModule.SQLite.ExecuteNonQuery("INSERT INTO [" + paymentTableName + "] (ID, DATE, DATA) VALUES (@id, @date, @data)",
                new Dictionary<string, object>() { { "id", transaction.Id.ToString() }, { "date", transaction.Date.toUnixTimestamp() }, { "data", transaction.ToJSON(true).ToString(Newtonsoft.Json.Formatting.None) } });
        }

        /// <summary>
        /// Runs in three phases: cleanup and throttling under the lock, provider status checks
        /// outside it, and removal under the lock again. Provider calls therefore do not block
        /// InitiateInvoice for the whole pass.
        /// </summary>
        public void CheckPaymentTransactions() {
            if (!hasInvoices) {
                return;
            }

            Invoice[] invoices;
            PaymentTransaction[] transactions;
            DateTime now;
            List<Invoice> expiredInvoices = new();
            List<PaymentTransaction> expiredTransactions = new();

            lock (transactionsLock) {
                try {
                    // Deletes rows older than seven days from both tables. It touches only the
                    // database; the in-memory lists keep those entries until they expire or are
                    // handled.
                    if (cleanupCounter > 100) {
                        cleanupCounter = 0;
                        fiscalModule.SQLite.ExecuteNonQuery("DELETE FROM [" + invoiceTableName + "] WHERE DATE < @date", new Dictionary<string, object>() { { "date", fiscalModule.FiscalCore.Now.AddDays(-7).toUnixTimestamp() } });
                        fiscalModule.SQLite.ExecuteNonQuery("DELETE FROM [" + paymentTableName + "] WHERE DATE < @date", new Dictionary<string, object>() { { "date", fiscalModule.FiscalCore.Now.AddDays(-7).toUnixTimestamp() } });
                    }

                    cleanupCounter++;
                } catch (Exception e) {
                    Log(e);
                }

                // Cleanup is counted before this throttle, so throttled calls still count toward
                // it. With a period of 30 and a last check at tick 100000, calls are skipped until
                // TickCount64 passes 130000.
                if (lastTransactionsCheckTime >= Environment.TickCount64 - transactionCheckPeriodInSeconds * 1000) {
                    return;
                }

                lastTransactionsCheckTime = Environment.TickCount64;
                invoices = this.invoices.ToArray();
            }

            now = fiscalModule.FiscalCore.Now;
            foreach (Invoice invoice in invoices) {
                // After Dispose, the loop stops at once and leaves the removal phase undone.
                if (isDisposed) {
                    return;
                }

                // Expired invoices are queued for removal without a status check; finished ones
                // are kept but not checked again.
                if (invoice.IsExpired(now)) {
                    Log("Removing expired invoice: " + invoice.LogId);
                    expiredInvoices.Add(invoice);
                } else {
                    try {
                        if (!invoice.IsFinished) {
                            // Each invoice is checked outside the lock; only storing its
                            // transactions takes the lock.
                            var arr = CheckInvoiceInternal(invoice);
                            lock (transactionsLock) {
                                foreach (var transaction in arr) {
                                    AddPayment(transaction);
                                }
                            }
                        }
                    } catch (Exception e) {
                        Log(e);
                        // A failed status check also queues the invoice for removal, so one error
                        // ends its polling.
                        expiredInvoices.Add(invoice);
                    }
                }
            }

            lock (transactionsLock) {
                // The snapshot already includes the transactions stored in this pass, so their
                // callback can fire right away.
                transactions = this.transactions.ToArray();
            }

            foreach (PaymentTransaction transaction in transactions) {
                // Expired transactions are dropped without a callback.
                if (transaction.IsExpired()) {
                    Log($"Removing expired payment {transaction.Id} for invoice {transaction.Invoice.Id}");
                    expiredTransactions.Add(transaction);
                } else {
                    // Transactions of finished invoices are offered to OnTransactionFinished on
                    // every unthrottled check until a handler returns true.
                    if (transaction.Invoice.IsFinished) {
                        transaction.CallbackAttempts++;
                        Log($"Invoice {transaction.Invoice.LogId} finished with payment {transaction.Id}, {transaction.AmountPaid.toMoneyPrintable()}, status: {transaction.Invoice.Status}, callback attempt {transaction.CallbackAttempts}");
                        if (OnTransactionFinished?.Invoke(transaction) ?? false) {
                            Log("Removing payment " + transaction.Id + " for invoice " + transaction.Invoice.LogId);
                            expiredTransactions.Add(transaction);
                        }
                    }
                }
            }

            // Removals are applied to the list and the table together, so a restart does not
            // reload entries that were already handled.
            lock (transactionsLock) {
                foreach (var invoice in expiredInvoices) {
                    this.invoices.Remove(invoice);
                    fiscalModule.SQLite.ExecuteNonQuery("DELETE FROM [" + invoiceTableName + "] WHERE ID=@id", new Dictionary<string, object>() { { "id", invoice.DbId } });
                }

                foreach (var transaction in expiredTransactions) {
                    this.transactions.Remove(transaction);
                    fiscalModule.SQLite.ExecuteNonQuery("DELETE FROM [" + paymentTableName + "] WHERE ID=@id", new Dictionary<string, object>() { { "id", transaction.Id.ToString() } });
                }
            }
        }

        /// <summary>
        /// PENDING gives no transactions. SUCCESS finishes the invoice, and any other status marks
        /// it FAILED. While disposing, that FAILED mark is skipped. The payments reported by
        /// GetQrStatus are returned in every non-pending case.
        /// </summary>
        protected virtual PaymentTransaction[] CheckInvoiceInternal(Invoice invoice) {
            PaymentOperationStatus status = GetQrStatus(invoice, out List<PaymentTransaction> payments, out JObject statusResponse);
            if (status == PaymentOperationStatus.PENDING) {
                return new PaymentTransaction[0];
            }

            if (status == PaymentOperationStatus.SUCCESS) {
                fiscalModule.Logger.Log(logTag, statusResponse?.ToString(Newtonsoft.Json.Formatting.None));
                invoice.Finish(PaymentOperationStatus.SUCCESS, null);
            } else if (!isDisposed) {
                fiscalModule.Logger.Log(logTag, statusResponse?.ToString(Newtonsoft.Json.Formatting.None));
                invoice.Finish(PaymentOperationStatus.FAILED, "Ошибка платежа");
            }

            return payments.ToArray();
        }

        /// <summary>
        /// Subclasses that poll invoices override this; the default throws, and
        /// CheckPaymentTransactions then drops the invoice.
        /// </summary>
        protected virtual PaymentOperationStatus GetQrStatus(Invoice invoice, out List<PaymentTransaction> payments, out JObject statusResponse) {
            throw new FiscalCoreException(FiscalErrorEnum.INCORRECT_FISCAL_REQUEST, "Платёжная система не поддерживет фоновую оплату");
        }

        /// <summary>
        /// The provider is asked to cancel each invoice, and a failure there is only logged. The
        /// list and the whole table are then emptied, while the transaction history is left alone.
        /// </summary>
        public void ClearInvoices() {
            lock (transactionsLock) {
                if (hasInvoices) {
                    foreach (var invoice in invoices) {
                        try {
                            CancelInvoiceInternal(invoice);
                        } catch (Exception e) {
                            Log(e);
                        }
                    }

                    invoices.Clear();
                    fiscalModule.SQLite.ExecuteNonQuery("DELETE FROM [" + invoiceTableName + "]");
                }
            }
        }

        protected virtual void CancelInvoiceInternal(Invoice invoice) {
        }

        /// <summary>
        /// Returns false when refunds are disabled or nothing matches the filter. The abort flag is
        /// reset before the provider is called.
        /// </summary>
        public bool ExecuteRefund(string sourceFmNumber, ulong sourceFdNumber, List<BillItem> billItems, List<PayItem> payItems, bool isDefault) {
            if (refundsDisabled) {
                return false;
            }

            requestAborted = false;
            List<PayItem> filteredPaymentItems = GetFilteredPayments(payItems, isDefault, out BigInteger amount);
            if (amount <= BigInteger.Zero) {
                return false;
            }

            return ExecuteRefundFiltered(sourceFmNumber, sourceFdNumber, billItems, filteredPaymentItems);
        }

        /// <summary>
        /// The monitoring event and the exception replacement after an abort work as in
        /// ExecuteRefund; the requestId here is used only for the final idle status.
        /// </summary>
        public bool ExecuteRefundFiltered(string sourceFmNumber, ulong sourceFdNumber, List<BillItem> billItems, List<PayItem> payItems) {
            string monitoringEventName = Id + "-Refund";
            string requestId = $"{fiscalModule.FiscalMemoryNumber}_{Guid.NewGuid()}_{fiscalModule.FiscalCore.NowUnsafe.Ticks}";

            try {
                bool result = ExecuteRefundInternal(sourceFmNumber, sourceFdNumber, billItems, payItems);
                fiscalModule.MonitoringFacade?.ClearEvents("Payment", monitoringEventName);
                return result;
            } catch (Exception e) {
                if (requestAborted) {
                    e = new FiscalCoreException(FiscalErrorEnum.INCORRECT_FISCAL_REQUEST, "Операция отменена");
                } else {
                    fiscalModule.MonitoringFacade?.AddWarningEvent("Payment", monitoringEventName, e.Message);
                }

                throw e;
            } finally {
                StopRequestTimer();
                SetPosRequestStatus(requestId, false, false, null);
                requestAborted = false;
                SetHadOperations(true);
            }
        }

        /// <summary>
        /// When the filtered amount is zero or negative, the finish hook is not called and false is
        /// returned.
        /// </summary>
        public bool FinishPayment(ulong docId, List<PayItem> payItems, bool isDefault) {
            List<PayItem> filteredPaymentItems = GetFilteredPayments(payItems, isDefault, out BigInteger amount);
            if (amount <= BigInteger.Zero) {
                return false;
            }

            return FinishPaymentInternal(docId, filteredPaymentItems);
        }

        /// <summary>
        /// Marks that operations happened even when the cancel hook throws.
        /// </summary>
        public bool CancelLastPayment() {
            try {
                return CancelLastPaymentInternal();
            } finally {
                SetHadOperations(true);
            }
        }

        public virtual bool IsWithdrawalSupported() {
            return false;
        }

        /// <summary>
        /// Services without withdrawal keep this default: printData is null and false is returned.
        /// </summary>
        public virtual bool WithdrawCash(BigInteger amount, out string printData) {
            printData = null;
            return false;
        }

        /// <summary>
        /// Creates the request with three attempts of 2000 ms each, then polls its status every 500
        /// ms. It returns the terminal's response once the request finishes successfully and throws
        /// on failure, abort, dispose or timeout.
        /// </summary>
        protected JObject ExecutePOSPaymentRequest(string requestType, JObject data, int totalTimeoutInSeconds) {
            lock (requestLock) {
                if (isDisposed) {
                    throw new FiscalCoreException(FiscalErrorEnum.INCORRECT_FISCAL_REQUEST, "Сервис останавливается");
                }

                requestAborted = false;
                JObject json = new JObject() { ["fmNumber"] = fiscalModule.FiscalMemoryNumber, ["registrationNumber"] = fiscalModule.RegistrationData.RegistrationNumber, ["serviceId"] = id, ["requestType"] = requestType, ["requestParameters"] = data };
                string requestId = $"{fiscalModule.FiscalMemoryNumber}_{Guid.NewGuid()}_{fiscalModule.FiscalCore.NowUnsafe.Ticks}";
                try {
                    StartRequestTimer();
                    SetPosRequestStatus(requestId, true, false, null);

                    json["requestId"] = requestId;

                    JObject response = null;
                    // ExecuteSinglePOSRequest returns null when every transport failed, so only
                    // those failures are retried. A non-zero status throws straight out of the
                    // loop.
                    for (int i = 0; i < 3; i++) {
                        response = ExecuteSinglePOSRequest(requestId, "payments/createRequest", json, 2000);
                        if (response != null) {
                            break;
                        }
                    }

                    if (response == null) {
                        throw new FiscalCoreException(FiscalErrorEnum.INCORRECT_FISCAL_REQUEST, string.IsNullOrEmpty(errorMessage) ? "Нет связи с терминалом оплаты" : errorMessage);
                    }

                    // Both marks are in Stopwatch ticks; they are compared with seconds multiplied
                    // by Stopwatch.Frequency.
                    long lastUpdate = Stopwatch.GetTimestamp();
                    long totalTime = Stopwatch.GetTimestamp();

                    while (!isDisposed) {
                        try {
                            json = new JObject() { ["requestId"] = requestId };
                            var statusResponse = ExecuteSinglePOSRequest(requestId, "payments/getRequestStatus", json, 1000);
                            if (statusResponse != null) {
                                // Only a received status answer resets the silence timer; answers
                                // that are not finished still count as contact.
                                lastUpdate = Stopwatch.GetTimestamp();
                                errorMessage = null;
                                bool finished = statusResponse.getBool("requestFinished");
                                bool success = statusResponse.getBool("requestIsSuccess");
                                string message = statusResponse.getString("requestMessage");
                                JObject requestResponse = statusResponse.getObject("requestResponse");
                                if (finished) {
                                    if (!success) {
                                        throw new FiscalCoreException(FiscalErrorEnum.INCORRECT_FISCAL_REQUEST, string.IsNullOrEmpty(message) ? "Общая ошибка оплаты" : message);
                                    }

                                    return requestResponse;
                                }
                            }

                            long elapsedTimeSinceLastUpdate = Stopwatch.GetTimestamp() - lastUpdate;
                            long elapsedTime = Stopwatch.GetTimestamp() - totalTime;

                            // Two limits apply. With requestTimeoutInSeconds at 60, the terminal
                            // may stay silent for up to 60 s. With totalTimeoutInSeconds at 300,
                            // the request fails after 300 s even if the terminal keeps answering.
                            if (elapsedTimeSinceLastUpdate > requestTimeoutInSeconds * Stopwatch.Frequency) {
                                throw new FiscalCoreException(FiscalErrorEnum.INCORRECT_FISCAL_REQUEST, string.IsNullOrEmpty(errorMessage) ? $"Платёжный терминал не ответил вовремя ({requestTimeoutInSeconds} сек.)" : errorMessage);
                            }

                            if (elapsedTime > totalTimeoutInSeconds * Stopwatch.Frequency) {
                                throw new FiscalCoreException(FiscalErrorEnum.INCORRECT_FISCAL_REQUEST, $"Запрос не успел пройти за {totalTimeoutInSeconds} сек., попробуйте ещё раз");
                            }

                            if (requestAborted) {
                                throw new FiscalCoreException(FiscalErrorEnum.INCORRECT_FISCAL_REQUEST, "Операция отменена");
                            }
                        } catch (Exception e) {
                            if (isDisposed) {
                                throw new FiscalCoreException(FiscalErrorEnum.INCORRECT_FISCAL_REQUEST, "Сервис останавливается");
                            }

                            throw new FiscalCoreException(FiscalErrorEnum.INCORRECT_FISCAL_REQUEST, e.Message);
                        } finally {
                            // The sleep also runs on return and on throw, so each result comes at
                            // least 500 ms after the last status answer.
                            Thread.Sleep(500);
                        }
                    }
                } finally {
                    // The USB connection is closed after every request, but the device object is
                    // kept and reused by ExecuteUsbRequest.
                    usbDevice?.Close();
                    SetPosRequestStatus(requestId, false, false, null);
                    StopRequestTimer();
                }

                if (isDisposed) {
                    throw new FiscalCoreException(FiscalErrorEnum.INCORRECT_FISCAL_REQUEST, "Сервис останавливается");
                }

                return null;
            }
        }

        /// <summary>
        /// Reports the remaining seconds, counted against paymentTimeoutInSeconds. With 300 s and
        /// 12345 ms elapsed, that is 300 - 12 = 288. It is 0 with no timer or once the timeout has
        /// passed.
        /// </summary>
        protected void SetPosRequestStatus(string id, bool inUse, bool isConnected, string errorMessage) {
            int timeoutLeft = 0;
            lock (timerLock) {
                if (requestTimer != null) {
                    var elapsed = (int)requestTimer.ElapsedMilliseconds;
                    if (elapsed < (paymentTimeoutInSeconds * 1000)) {
                        timeoutLeft = paymentTimeoutInSeconds - elapsed / 1000;
                    }
                }
            }

            TrayHandler.SetPosRequestStatus(fiscalModule, id, inUse, isConnected, errorMessage, CanAbort(), timeoutLeft);
        }

        /// <summary>
        /// A timer that is already running is replaced, so the countdown always restarts from the
        /// newest operation.
        /// </summary>
        private void StartRequestTimer() {
            lock (timerLock) {
                hasActiveOperation = true;
                if (requestTimer != null) {
                    requestTimer.Stop();
                }

                requestTimer = new Stopwatch();
                requestTimer.Start();
            }
        }

        /// <summary>
        /// Subclasses call this inside their own wait loops. An abort is reported even without a
        /// timer, but the timeout and dispose are checked only while a timer runs. The 1 ms sleep
        /// keeps a tight loop from spinning.
        /// </summary>
        protected void CheckAbort() {
            lock (timerLock) {
                if (requestAborted) {
                    throw new FiscalCoreException(FiscalErrorEnum.INCORRECT_FISCAL_REQUEST, "Оплата отменена");
                }

                if (requestTimer == null) {
                    return;
                }

                if (requestTimer.ElapsedMilliseconds > paymentTimeoutInSeconds * 1000) {
                    throw new FiscalCoreException(FiscalErrorEnum.INCORRECT_FISCAL_REQUEST, "Таймаут ожидания оплаты");
                }

                if (isDisposed) {
                    throw new FiscalCoreException(FiscalErrorEnum.INCORRECT_FISCAL_REQUEST, "Сервис останавливается");
                }

                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Clearing hasActiveOperation here makes AbortAction return false until the next operation
        /// starts.
        /// </summary>
        private void StopRequestTimer() {
            lock (timerLock) {
                hasActiveOperation = false;
                requestTimer?.Stop();
                requestTimer = null;
            }
        }

        /// <summary>
        /// USB is tried first; web is tried only when USB is off or failed. The result is null when
        /// both fail, and errorMessage then holds the last transport's error.
        /// </summary>
        private JObject ExecuteSinglePOSRequest(string id, string request, JObject data, int timeout) {
            errorMessage = null;
            JObject response = null;
            if (useUSB && ExecuteUsbRequest(id, request, data, timeout, out response)) {
                // Nothing to do
            } else if (useWeb && ExecuteWebRequest(id, request, data, timeout, out response)) {
                // Nothing to do
            }

            // A non-zero status is thrown as a FiscalCoreException whose code is that status cast
            // to FiscalErrorEnum; status 0 is the only success.
            if (response != null && response.getInt("status") != 0) {
                throw new FiscalCoreException((FiscalErrorEnum)response.getInt("status"), response.getString("errorMessage"));
            }

            return response;
        }

        /// <summary>
        /// The device is created once with usbDeviceId and reused. A failed call stores the
        /// device's error text and shows a disconnected status on the tray.
        /// </summary>
        private bool ExecuteUsbRequest(string id, string request, JObject data, int timeout, out JObject response) {
            response = null;
            usbDevice ??= new UsbAndroidDevice(fiscalModule.Logger, usbDeviceId, usbDeviceId, fiscalModule.Mode);

            bool result = usbDevice.ExecuteUsbRequest(request, data, timeout, out response);
            if (!result) {
                errorMessage = usbDevice.ErrorMessage;
                SetPosRequestStatus(id, true, false, errorMessage);
            } else {
                SetPosRequestStatus(id, true, true, null);
            }

            return result;
        }

        /// <summary>
        /// The client is rebuilt whenever the timeout differs, since HttpClient does not allow its
        /// timeout to change after use. Creating a request at 2000 ms and then polling at 1000 ms
        /// causes one rebuild between the two phases.
        /// </summary>
        private bool ExecuteWebRequest(string id, string request, JObject data, int timeout, out JObject response) {
            response = null;
            try {
                TimeSpan i = TimeSpan.FromMilliseconds(timeout);
                if (httpClient.Timeout != i) {
                    httpClient?.Dispose();
                    httpClient = Helper.CreateHttpClient(false);
                    httpClient.Timeout = i;
                }

                if (string.IsNullOrEmpty(webAddress)) {
                    return false;
                }

                var address = new Uri(webAddress);
                address = new Uri("http://" + address.Authority + "/fiscal/");
                address = new Uri(address, request);
                Log(request + ": " + data.ToString(Newtonsoft.Json.Formatting.None));
                using var httpRequest = new HttpRequestMessage(HttpMethod.Post, address);
                httpRequest.Content = new StringContent(data.ToString(Newtonsoft.Json.Formatting.None), System.Text.Encoding.UTF8, "application/json");
                // Sends synchronously; a non-success HTTP status throws and ends up in the catch
                // below.
                using var httpResponse = httpClient.Send(httpRequest);
                httpResponse.EnsureSuccessStatusCode();
                response = Helper.parseJson(httpResponse.Content.ReadAsStringAsync().Result);
                Log(response.ToString(Newtonsoft.Json.Formatting.None));
                SetPosRequestStatus(id, true, true, null);
                return true;
            } catch (Exception e) {
                // A TaskCanceledException, which is what HttpClient throws when its timeout runs
                // out, is reported with a fixed no-answer message. Other errors keep their own
                // message.
                e = Helper.WalkError(e);
                Log(e.Message);
                errorMessage = e is TaskCanceledException ? "Платёжный терминал не отвечает" : e.Message;
                SetPosRequestStatus(id, true, false, errorMessage);
            }

            return false;
        }

        protected virtual void PrintXReportInternal() {
        }

        /// <summary>
        /// Errors from the subclass report are only logged, so callers never see them.
        /// </summary>
        public void PrintXReport() {
            try {
                PrintXReportInternal();
            } catch (Exception e) {
                Log(e);
            }
        }

        /// <summary>
        /// The flag is kept in Preferences per service id, so it survives restarts until
        /// SetHadOperations(false) removes it.
        /// </summary>
        public bool HadOperations() {
            string key = "payment_" + id + "_hadOperations";
            return fiscalModule.Preferences.GetBool(key);
        }

        public void SetHadOperations(bool value) {
            string key = "payment_" + id + "_hadOperations";
            if (value) {
                fiscalModule.Preferences.Set(key, value);
            } else {
                fiscalModule.Preferences.Remove(key);
            }
        }

        public virtual void DisposeInternal() {
        }

        /// <summary>
        /// isDisposed is set first so that the polling loops and CheckAbort stop. The subclass hook
        /// runs next, and after that the USB device and the HTTP client are released.
        /// </summary>
        public void Dispose() {
            isDisposed = true;
            DisposeInternal();
            usbDevice?.Dispose();
            httpClient?.CancelPendingRequests();
            httpClient?.Dispose();
        }
    }
}
