/*
 * Drives a payment service through the base class's POS request channel; every request wraps its
 * data with the configured package id and password, and with a server id when one is set. A
 * payment's transaction is held in memory until FinishPaymentInternal stores it under the fiscal
 * document number and sends finishPayment, and CancelLastPaymentInternal sends that same pending
 * transaction to be cancelled. A refund looks the original up in PayMobDbHandler when it belongs
 * to this module's fiscal memory; otherwise it sends the source fiscal memory and document
 * numbers. An operation day kept in module preferences decides whether a shift close sends
 * closeShift.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Commons.Payments;
using Commons.Utils;
using FiscalCore.Core.Bills;
using FiscalCore.Utils;
using System.Numerics;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace FiscalCore.Core.Payment.PayMob
{
    public class PayMobService : BasePaymentService
    {
        private readonly PayMobDbHandler dbHandler;

        private readonly string service;
        private readonly string serverId;
        private readonly string password;
        private readonly bool fullRefunds;

        /// <summary>
        /// Payment made by ExecutePaymentInternal but not yet tied to a fiscal document; it is held
        /// only in memory, so it does not survive a restart.
        /// </summary>
        private PayMobTransaction lastTransaction;

        public PayMobService(
            BaseFiscalModuleWrapper fiscalModule,
            JObject serviceConfig,
            JObject specificConfig) : base(fiscalModule, serviceConfig, specificConfig, false)
        {
            // Without specific settings the fields and dbHandler stay null, so the service can
            // neither run requests nor store transactions.
            if (specificConfig == null)
                return;

            service = specificConfig.getString("service");
            serverId = specificConfig.getString("serverId");
            password = specificConfig.getString("password");
            // fullRefunds is false unless the key is present and set to true.
            fullRefunds = specificConfig.ContainsKey("fullRefunds") && specificConfig.getBool("fullRefunds");

            dbHandler = new PayMobDbHandler(fiscalModule);
        }

        protected override string DefaultTitle
        {
            get { return "ЦКТ"; }
        }

        private void SetLastTransaction(PayMobTransaction transaction)
        {
            lastTransaction = transaction;
            // Storing the operation day marks that a closeShift request is due at the next shift
            // close.
            SetLastOperationDay(transaction.OperationDay);
        }
        
        private void SetLastOperationDay(string operationDay)
        {
            // A null or empty day removes both the per-service key and the key without the service
            // id, so GetLastOperationDay then returns null.
            if (string.IsNullOrEmpty(operationDay))
            {
                fiscalModule.Preferences.Remove("payMobLastOperationDay");
                fiscalModule.Preferences.Remove($"payMobLastOperationDay_{id}");
            }
            else
            {
                fiscalModule.Preferences.Set($"payMobLastOperationDay_{id}", operationDay);
            }
        }

        private PayMobTransaction GetLastTransaction()
        {
            return lastTransaction;
        }
        
        private string GetLastOperationDay()
        {
            // Reads the per-service key first and falls back to the key without the service id;
            // the result is null when neither key is set.
            return fiscalModule.Preferences.GetString($"payMobLastOperationDay_{id}", fiscalModule.Preferences.GetString($"payMobLastOperationDay", null));
        }
        
        protected override bool ExecutePaymentInternal(Invoice invoice)
        {
            // The integer invoice amount is sent as a money decimal, while item prices are passed
            // as they are.
            BigInteger amount = invoice.AmountInt;
            var json = new JObject();
            var items = new JArray();
            foreach (var item in invoice.Items)
            {
                items.Add(new JObject()
                {
                    ["count"] = item.Quantity,
                    ["price"] = item.Price,
                    ["itemName"] = item.Name,
                    ["calcType"] = item.CalcType
                });
            }

            json["amount"] = amount.toMoneyDecimal();
            json["items"] = items;
            // The reply must contain a transaction object. Its receipt text and the transaction's
            // JSON are attached to the invoice, so the transaction can be rebuilt later.
            var jTransaction = ExecuteRequest("payment", json, paymentTimeoutInSeconds).getObject(
                "transaction", true);
            var transaction = PayMobTransaction.FromJson(jTransaction);
            var receiptData = jTransaction.Value<string>("receipt");
            invoice.AddTransaction(transaction.TransactionNumber, Type, Id, transaction.TransactionDate, receiptData).TransactionData =
                transaction.ToJson();
            // Held until the payment is finished or cancelled; this also records the operation day
            // for the shift close.
            this.SetLastTransaction(transaction);
            return true;
        }

        private JObject ExecuteRequest(string requestType, JObject data, int timeoutInSeconds)
        {
            var request =
                new JObject()
                {
                    ["packageId"] = service,
                    ["password"] = password,
                    ["data"] = data
                };

            if (!string.IsNullOrEmpty(serverId))
            {
                request["serverId"] = serverId;
            }

            return ExecutePOSPaymentRequest(requestType, request, timeoutInSeconds);
        }

        public override bool CanAbort()
        {
            return true;
        }
        
        protected override bool FinishPaymentInternal(ulong docId, List<PayItem> payItems)
        {
            // Returns false when no payment is pending, as on a second call after one that
            // succeeded.
            var transaction = GetLastTransaction();
            if (transaction != null)
            {
                // The row is written before finishPayment is sent, so the transaction stays
                // refundable by document even if that request throws.
                dbHandler.AddTransaction(docId, transaction);
                lastTransaction = null;
                ExecuteRequest("finishPayment", new JObject()
                {
                    ["docId"] = docId
                }, requestTimeoutInSeconds);
                return true;
            }

            return false;
        }

        protected override bool CancelLastPaymentInternal()
        {
            var transaction = GetLastTransaction();
            if (transaction != null)
            {
                // A cancellation also counts as activity for the shift close, so the operation day
                // is recorded again.
                SetLastOperationDay(transaction.OperationDay);
                ExecuteRequest("cancelLastPayment", new JObject()
                {
                    ["transaction"] = transaction.ToJson()
                }, requestTimeoutInSeconds);
                return true;
            }

            return false;
        }

        protected override bool ExecuteRefundInternal(string sourceFmNumber, ulong sourceFdNumber,
            List<BillItem> billItems, List<PayItem> payItems)
        {
            // Sum of the pay items' integer totals. For example, totals of 5000 and 2500 give
            // 7500, which must equal the stored amount when fullRefunds is on.
            BigInteger amount = payItems.Sum(t => (long)t.Total);

            var json = new JObject()
            {
                ["amount"] = amount.toMoneyDecimal(), 
                ["fullRefund"] = fullRefunds
            };
            // Only documents from this module's own fiscal memory are looked up locally; documents
            // from elsewhere, and those whose rows Cleanup has removed, go to the else branch.
            var transaction = fiscalModule.FiscalMemoryNumber.Equals(sourceFmNumber)
                ? dbHandler.GetTransaction(sourceFdNumber)
                : null;
            if (transaction != null)
            {
                SetLastOperationDay(transaction.OperationDay);
                json["transaction"] = transaction.ToJson();
                if (fullRefunds)
                {
                    if (amount != transaction.Amount)
                    {
                        throw new FiscalCoreException(FiscalErrorEnum.ERR_PAYMENT, 
                            "Для этого способа оплат доступна лишь полная отмена суммы, сумма для отмены должна быть " + transaction.Amount.toMoneyPrintable());
                    }
                }
            }
            else
            {
                // Without a stored transaction, the service receives the source fiscal memory and
                // document numbers instead.
                json["fmNumber"] = sourceFmNumber;
                json["fdNumber"] = sourceFdNumber;
            }
            
            var result = ExecuteRequest("refund", json, paymentTimeoutInSeconds);
            var receiptData = result.Value<string>("receipt");
            if (!string.IsNullOrEmpty(receiptData))
            {
                // The refund receipt text is attached to the pay items for printing; an empty or
                // missing receipt is skipped.
                AddPrintReceiptData(payItems, receiptData);
            }
            return true;
        }

        protected override bool ExecuteRefundInternal(PaymentTransaction transaction, decimal amount)
        {
            // Refunds by a stored PaymentTransaction are not handled by this service and report
            // false.
            return false;
        }

        protected override string CloseShiftInternal()
        {
            // A cleanup failure is only logged, so it never stops the shift close.
            try
            {
                dbHandler.Cleanup();
            }
            catch (Exception e)
            {
                fiscalModule.Logger.Log(e);
            }

            // No stored operation day means none was recorded since the last close, so closeShift
            // is not sent.
            if (string.IsNullOrEmpty(GetLastOperationDay()))
                return null;

            // The day is cleared before the request, so if closeShift throws, the next close finds
            // no day and does not send it again.
            SetLastOperationDay(null);
            ExecuteRequest("closeShift", new JObject(), requestTimeoutInSeconds);
            return null;
        }
    }

    /// <summary>
    /// Immutable record of one transaction, saved both in the invoice JSON and in the local table.
    /// </summary>
    public class PayMobTransaction
    {
        private readonly string terminalId;
        private readonly string operationDay;
        private readonly string transactionNumber;
        private readonly DateTime transactionDate;
        private readonly BigInteger amount;

        public PayMobTransaction(string terminalId, string operationDay, string transactionNumber,
            DateTime transactionDate, BigInteger amount)
        {
            this.terminalId = terminalId;
            this.operationDay = operationDay;
            this.transactionNumber = transactionNumber;
            this.transactionDate = transactionDate;
            this.amount = amount;
        }

        public string TerminalId => terminalId;
        public string OperationDay => operationDay;

        public string TransactionNumber => transactionNumber;

        public DateTime TransactionDate => transactionDate;
        public BigInteger Amount => amount;

        public JObject ToJson()
        {
            try
            {
                var json = new JObject();
                json.put("terminalId", terminalId);
                json.put("operationDay", operationDay);
                json.put("transactionNumber", transactionNumber);
                json.put("transactionDate", transactionDate.dateToString());
                // The amount is written as a long; a value outside the long range throws here and
                // is reported as ERR_FORMAT.
                json.put("amount", (long)amount);
                return json;
            }
            catch (Exception e)
            {
                throw new FiscalCoreException(FiscalErrorEnum.ERR_FORMAT, e.Message);
            }
        }

        /// <summary>
        /// Any exception while reading the keys that ToJson writes, such as a failure to parse the
        /// date, is reported as ERR_FORMAT.
        /// </summary>
        public static PayMobTransaction FromJson(JObject data)
        {
            try
            {
                return new PayMobTransaction(
                    data.getString("terminalId"),
                    data.getString("operationDay"),
                    data.getString("transactionNumber"),
                    data.getString("transactionDate").parseDate(),
                    (BigInteger)data.getLong("amount")
                );
            }
            catch (Exception e)
            {
                throw new FiscalCoreException(FiscalErrorEnum.ERR_FORMAT, e.Message);
            }
        }
    }
}
