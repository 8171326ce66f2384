/*
 * Runs card payments, refunds, reversals and cash withdrawals through a COM payment driver. Each
 * operation creates a fresh driver object with GetCPOS and releases it with FinishCPOS in a
 * finally block. CheckError turns a nonzero driver result into a logged FiscalCoreException. A
 * successful payment or refund is held in lastTransaction. FinishPaymentInternal then either saves
 * it in the database under the fiscal document id, or CancelLastPaymentInternal reverses it.
 * Refunds by fiscal document look up that saved transaction, and closing a shift clears the stored
 * transactions.
 */
using Commons.Payments;
using Commons.Utils;
using FiscalCore.Core.Bills;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace FiscalCore.Core.Payment.CPos
{
    public class CPosService : BasePaymentService
    {
        /// <summary>
        /// Null when the key is absent; otherwise it always ends in exactly one backslash.
        /// </summary>
        private readonly string customConfigFolder;
        private readonly bool usePayouts;

        private readonly CPosDbHandler dbHandler;

        /// <summary>
        /// Holds the driver instance between GetCPOS and FinishCPOS; CheckError reads its error
        /// message, so it must still be live when CheckError runs.
        /// </summary>
        private dynamic cPosObject;

        /// <summary>
        /// A pending payment or refund, kept until FinishPaymentInternal saves it or
        /// CancelLastPaymentInternal reverses it; both then reset it to null.
        /// </summary>
        private CPosTransaction lastTransaction;

        public CPosService(BaseFiscalModuleWrapper fiscalModule, JObject serviceConfig, JObject specificConfig) : base(fiscalModule, serviceConfig, specificConfig, true)
        {
            this.dbHandler = new CPosDbHandler(fiscalModule);

            // Without a specific config usePayouts stays false, so withdrawals are refused.
            if (specificConfig == null)
            {
                return;
            }

            // TrimEnd removes every trailing backslash before one is appended, so "C:\cfg\\" and
            // "C:\cfg" both become "C:\cfg\".
            this.customConfigFolder = specificConfig.ContainsKey("customConfigFolder") ? Helper.getString(specificConfig, "customConfigFolder").TrimEnd('\\') + "\\" : null;
            this.usePayouts = Helper.getBool(specificConfig, "usePayouts");
        }

        protected override string DefaultTitle => "CPos";

        /// <summary>
        /// Creates a new driver object from the COM ProgID and applies the config path before Init.
        /// The caller must call FinishCPOS once this returns.
        /// </summary>
        private dynamic GetCPOS()
        {
            Type cPosType = System.Type.GetTypeFromProgID("cft.wincpos.1");

            if (cPosType == null)
            {
                throw new FiscalCoreException(FiscalErrorEnum.INIT_ERROR, "Драйвер CPOS не установлен");
            }

            this.cPosObject = Activator.CreateInstance(cPosType);

            if (this.cPosObject == null)
            {
                throw new FiscalCoreException(FiscalErrorEnum.INIT_ERROR, "Драйвер CPOS не запускается");
            }

            try
            {
                if (!string.IsNullOrEmpty(this.customConfigFolder))
                {
                    this.cPosObject.CPOS_CONFIG_PATH = this.customConfigFolder;
                }

                this.CheckError(this.cPosObject.Init());

                return this.cPosObject;
            }
            catch (Exception)
            {
                // Callers invoke GetCPOS before their own try block, so their finally is never
                // reached here; the object is released here instead before rethrowing.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(this.cPosObject);

                throw;
            }
        }

        /// <summary>
        /// Pairs with each successful GetCPOS: it runs the driver's Finalize and then releases the
        /// COM reference.
        /// </summary>
        private void FinishCPOS()
        {
            this.cPosObject.Finalize();
            System.Runtime.InteropServices.Marshal.ReleaseComObject(this.cPosObject);
        }

        /// <summary>
        /// A zero result passes. Any other value reads the driver's message and reformats it, so
        /// "a\n;b\nc" becomes "a; b.c". It then logs the message and throws.
        /// </summary>
        private void CheckError(dynamic result)
        {
            if (result != 0)
            {
                dynamic ex = this.cPosObject.GetErrorMessage().ToString().Replace("\n;", "; ").Replace("\n", ".");
                this.fiscalModule.Logger.LogError(this.logTag, ex);

                throw new FiscalCoreException(FiscalErrorEnum.INIT_ERROR, ex);
            }
        }

        private void SetLastTransaction(CPosTransaction transaction)
        {
            this.lastTransaction = transaction;
        }

        private CPosTransaction GetLastTransaction()
        {
            return this.lastTransaction;
        }

        protected override bool ExecutePaymentInternal(Invoice invoice)
        {
            // The integer amount is sent to the driver as a decimal string.
            long amount = (long)invoice.AmountInt;

            dynamic cPOS = this.GetCPOS();

            try
            {
                dynamic paymentInData = cPOS.CreatePaymentInData();
                dynamic paymentOutData = cPOS.CreatePaymentOutData();

                // WithdrawCash uses the same Payment call with OperType 1; 0 is the value used for
                // payments.
                paymentInData.OperType = 0;
                paymentInData.Amount = amount.ToString();
                paymentInData.Currency = "417";

                this.fiscalModule.Logger.Log(this.logTag, $"Starting payment {invoice.Amount}");

                this.CheckError(cPOS.Payment(paymentInData, paymentOutData, 0));

                this.fiscalModule.Logger.Log(this.logTag, string.Format("Resulting transactionId: {0}", paymentOutData.TransactionId));

                // Kept as the last transaction so the next FinishPaymentInternal can save it
                // against the fiscal document, or CancelLastPaymentInternal can reverse it.
                CPosTransaction transaction = new CPosTransaction(paymentOutData.TransactionID, this.fiscalModule.FiscalCore.NowUnsafe, amount);
                this.SetLastTransaction(transaction);

                // The invoice stores the transaction id, the unescaped cheque text as its receipt
                // and a JSON copy of the transaction.
                invoice.AddTransaction(paymentOutData.TransactionId, this.Type, this.Id, transaction.TransactionDate, receipt: this.ProcessCheque(paymentOutData.Cheque)).TransactionData = transaction.ToJson();

                return true;
            }
            finally
            {
                this.FinishCPOS();
            }
        }

        /// <summary>
        /// Turns escaped sequences into real characters: "\r" is dropped, "\n" becomes a newline
        /// and "\t" a tab, so "A\r\nB" becomes "A", newline, "B".
        /// </summary>
        private string ProcessCheque(dynamic cheque)
        {
            return cheque.ToString().Replace("\\r", "").Replace("\\n", "\n").Replace("\\t", "\t");
        }

        protected override bool ExecuteRefundInternal(string sourceFmNumber, ulong sourceFdNumber, List<BillItem> billItems, List<Core.Bills.PayItem> payItems)
        {
            // Refund amount is the sum of the pay item totals; a payItems list with no items gives
            // zero.
            BigInteger amount = payItems.Sum(x => (long)x.Total);
            // Only documents from this module's own fiscal memory can be refunded, because the
            // transaction lookup is keyed by document number alone.
            if (!sourceFmNumber.Equals(this.fiscalModule.FiscalMemoryNumber))
            {
                throw new FiscalCoreException(FiscalErrorEnum.INIT_ERROR, "Ответ " + this.Title + ": неизвестный ФН " + sourceFmNumber);
            }

            // Returns what FinishPaymentInternal saved for that document; it is null if nothing
            // was saved or the shift cleanup removed it.
            CPosTransaction transaction = this.dbHandler.GetTransaction(sourceFdNumber);

            if (transaction == null)
            {
                throw new FiscalCoreException(FiscalErrorEnum.INIT_ERROR, $"Ответ {this.Title}: не найдена транзакция для ФД {sourceFdNumber}");
            }

            this.RefundInternal(amount, transaction.TransactionId, out string cheque);

            this.AddPrintReceiptData(payItems, cheque);

            return true;
        }

        protected override bool ExecuteRefundInternal(PaymentTransaction transaction, decimal amount)
        {
            // Helper.createMoney turns the decimal amount into the BigInteger unit amount that
            // RefundInternal sends.
            this.RefundInternal(Helper.createMoney(amount), transaction.Id, out string cheque);

            transaction.Receipt = cheque;

            return true;
        }

        /// <summary>
        /// Refunds the whole given amount: Amount and OrigAmount are both set to the same value.
        /// The printable cheque is returned through chequeData.
        /// </summary>
        private void RefundInternal(BigInteger amount, string transactionId, out string chequeData)
        {
            dynamic cPOS = this.GetCPOS();

            try
            {
                dynamic reverseInData = cPOS.CreateRefundInData();
                dynamic reverseOutData = cPOS.CreateRefundOutData();

                reverseInData.Amount = amount.ToString();
                reverseInData.OrigAmount = amount.ToString();
                reverseInData.TransactionID = transactionId;

                this.fiscalModule.Logger.Log(this.logTag, "Starting refund " + Helper.toMoneyPrintable(amount) + ", original transactionId: " + transactionId);

                this.CheckError(cPOS.Refund(reverseInData, reverseOutData, 0));

                this.fiscalModule.Logger.Log(this.logTag, string.Format("Resulting transactionId: {0}", reverseOutData.TransactionId));

                // A refund also becomes the pending transaction, so it can be saved or reversed
                // like a payment.
                this.SetLastTransaction(new CPosTransaction(reverseOutData.TransactionID, this.fiscalModule.FiscalCore.NowUnsafe, amount));

                chequeData = this.ProcessCheque(reverseOutData.Cheque);
            }
            finally
            {
                this.FinishCPOS();
            }
        }

        /// <summary>
        /// Saves the pending transaction under docId and clears it. With nothing pending it does
        /// nothing; it returns true either way.
        /// </summary>
        protected override bool FinishPaymentInternal(ulong docId, List<Core.Bills.PayItem> payItems)
        {
            CPosTransaction tr = this.GetLastTransaction();
            if (tr != null)
            {
                this.dbHandler.AddTransaction(docId, tr);
                this.SetLastTransaction(null);
            }

            return true;
        }

        /// <summary>
        /// Returns false when nothing is pending. The finally block clears the pending transaction
        /// even if the reversal throws, so a failed reversal cannot be attempted again.
        /// </summary>
        protected override bool CancelLastPaymentInternal()
        {
            CPosTransaction transaction = this.GetLastTransaction();
            if (transaction != null)
            {
                dynamic cPOS = this.GetCPOS();

                try
                {
                    dynamic reverseInData = cPOS.CreateReverseInData();
                    dynamic reverseOutData = cPOS.CreateRefundOutData();

                    reverseInData.Amount = transaction.Amount.ToString();
                    reverseInData.TransactionID = transaction.TransactionId;

                    this.fiscalModule.Logger.Log(this.logTag, $"Reverting transaction {transaction.TransactionId}, amount: {Helper.toMoneyDecimal(transaction.Amount)}");

                    this.CheckError(cPOS.Reversal(reverseInData, reverseOutData, 0));

                    this.fiscalModule.Logger.Log(this.logTag, "OK");

                    return true;
                }
                finally
                {
                    this.SetLastTransaction(null);

                    this.FinishCPOS();
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// False when the specific config is missing or usePayouts is not set.
        /// </summary>
        public override bool IsWithdrawalSupported()
        {
            return this.usePayouts;
        }

        /// <summary>
        /// A withdrawal is not stored as the pending transaction, so it cannot be saved by
        /// FinishPaymentInternal or reversed by CancelLastPaymentInternal. printData stays null
        /// when payouts are disabled.
        /// </summary>
        public override bool WithdrawCash(BigInteger amount, out string printData)
        {
            printData = null;

            if (!this.usePayouts)
            {
                return false;
            }

            dynamic cPOS = this.GetCPOS();

            try
            {
                dynamic paymentInData = cPOS.CreatePaymentInData();
                dynamic paymentOutData = cPOS.CreatePaymentOutData();

                paymentInData.OperType = 1;
                paymentInData.Amount = amount.ToString();
                paymentInData.Currency = "417";

                this.fiscalModule.Logger.Log(this.logTag, $"Starting withdraw {Helper.toMoneyDecimal(amount)}");

                this.CheckError(cPOS.Payment(paymentInData, paymentOutData, 0));

                printData = this.ProcessCheque(paymentOutData.Cheque);

                this.fiscalModule.Logger.Log(this.logTag, string.Format("Resulting transactionId: {0}", paymentOutData.TransactionId));

                return true;
            }
            finally
            {
                this.FinishCPOS();
            }
        }

        /// <summary>
        /// A cleanup failure is only logged, so closing the shift goes ahead; no report text is
        /// returned.
        /// </summary>
        protected override string CloseShiftInternal()
        {
            try
            {
                this.dbHandler.Cleanup();
            }
            catch (Exception ex)
            {
                this.fiscalModule.Logger.Log(ex);
            }

            return null;
        }
    }
}
