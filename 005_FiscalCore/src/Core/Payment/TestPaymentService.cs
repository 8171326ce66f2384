using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using FiscalCore.Core.Bills;
using Commons.Payments;
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.Payment
{
    /// <summary>
    /// Simulated payment service with no external calls; it only waits, honours abort requests and
    /// records a transaction.
    /// </summary>
    public class TestPaymentService : BasePaymentService
    {
        public TestPaymentService(BaseFiscalModuleWrapper fiscalModule, JObject serviceConfig, JObject specificConfig) : base(fiscalModule, serviceConfig, specificConfig, true) {
        }

        protected override string DefaultTitle => @"Тест";

        protected override bool ExecutePaymentInternal(Invoice invoice)
        {
            // тестовый платёж
            string sourceId = Guid.NewGuid().ToString();
            // 100 waits of 100 ms make the payment take about 10 seconds, with an abort check
            // after each wait.
            for (int i = 0; i < 100; ++i)
            {
                System.Threading.Thread.Sleep(100);
                CheckAbort();
            }
            // The sourceId stored in TransactionData is what lets the refund by transaction
            // succeed later.
            invoice.AddTransaction(sourceId, Type, Id, fiscalModule.FiscalCore.Now, invoice.Amount, "Тестовый платёж\tДА!").TransactionData = new JObject
            {
                ["sourceId"] = sourceId
            };
            return true;
        }

        /// <summary>
        /// Refund by fiscal document is not supported, so it always reports failure.
        /// </summary>
        protected override bool ExecuteRefundInternal(string sourceFmNumber, ulong sourceFdNumber, List<BillItem> billItems, List<PayItem> payItems)
        {
            return false;
        }

        protected override bool ExecuteRefundInternal(PaymentTransaction transaction, decimal amount)
        {
            // Only transactions created by this service carry sourceId, so all others are refused.
            if (!transaction.TransactionData.ContainsKey("sourceId"))
            {
                return false;
            }
            transaction.Receipt = "Тестовый возврат\tДА!";
            return true;
        }

        public override bool CanAbort() => true;
        
        protected override bool CancelLastPaymentInternal()
        {
            return false;
        }

        protected override string CloseShiftInternal()
        {
            // a payment service may support a kind of shift like entities
            // this method is an interface method for closing such entities independently from
            // closing shift (instance data of this class) as a whole
            // return error info if any or null for success
            return null;
        }
    }
}
