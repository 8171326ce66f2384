/*
 * Runs payments on a Vendotek terminal through VtkTcpWrapper, which is built from the ipHost and
 * ipPort config values. A payment sends a title and the integer amount, then rewrites the
 * terminal's receipt text into labelled lines that are stored on the invoice transaction.
 * FinishPaymentInternal later sends the summed pay item amount, and for positive returns it also
 * sends the bill's fiscal type and QR. The isPaying flag links these calls, so
 * CancelLastPaymentInternal aborts the terminal only between a payment and its finish. Both refund
 * paths report false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using FiscalCore.Core.Bills;
using Commons.Payments;
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.Payment.Vendotek
{
    public class VendotekService : BasePaymentService, IQrDisplayService
    {
        private readonly VtkTcpWrapper vtkWrapper;
        private readonly string ipHost;
        private readonly int ipPort;
        /// <summary>
        /// Set once a payment is recorded, and cleared by FinishPaymentInternal or
        /// CancelLastPaymentInternal.
        /// </summary>
        private bool isPaying = false;
        /// <summary>
        /// Receipt fields that are kept from the terminal's text, keyed by upper-case name and
        /// mapped to the label written on the stored receipt. Lines with any other field name are
        /// dropped.
        /// </summary>
        private readonly IDictionary<string, string> receiptFields = new Dictionary<string, string>
        {
            { "INVOICE", "Инвойс" },
            { "CARD", "Карта" },
            { "RESULT", "Результат" },
            { "TERMINAL", "Терминал" },
            { "MERCHANT", "Мерчант" },
            { "PAN", "PAN" },
            { "RRN", "RRN" },
            { "AID", "AID" },
            { "TVR", "TVR" },
            { "KVR", "KVR" }
        };

        public VendotekService(BaseFiscalModuleWrapper fiscalModule, JObject serviceConfig, JObject specificConfig) : base(fiscalModule, serviceConfig, specificConfig, true)
        {
            // Without specific config no wrapper is created and vtkWrapper stays null.
            // DisposeInternal handles that case with ?.
            if (specificConfig == null)
                return;
            ipHost = specificConfig.getString(@"ipHost");
            ipPort = specificConfig.getInt(@"ipPort");
            vtkWrapper = new VtkTcpWrapper(fiscalModule.Logger, ipHost, ipPort);
        }

        protected override string DefaultTitle => @"Vendotek";

        public void ShowQr(string title, string qr, string bitmapQr)
        {
            // no internal QR display
        }

        public void HideQr()
        {
            // no internal QR display
        }

        public void ShowFiscalQr(string qr)
        {
            vtkWrapper.ShowFiscalQr(qr);
        }

        protected override bool ExecutePaymentInternal(Invoice invoice)
        {
            var amountInt = invoice.AmountInt;
            var amount = invoice.Amount;
            try
            {
                // The name of a single item becomes the title, while several items are sent under
                // the generic sale title.
                string title = invoice.Items.Length > 1 ? "Продажа" : invoice.Items[0].Name;
                fiscalModule.Logger.Log(logTag, $"Executing payment request: {title}, {amount}c");
                vtkWrapper.SendPayment(title, amountInt, paymentTimeoutInSeconds, out var receipt);
                if (!string.IsNullOrEmpty(receipt))
                {
                    string[] receiptLines = receipt.Split('\n');
                    StringBuilder sb = new StringBuilder();
                    foreach (string receiptLine in receiptLines)
                    {
                        // Splits on the first colon only, so values that contain colons stay
                        // whole. Example: "card: 1234" gives the field CARD and the untrimmed
                        // value " 1234", which is written as "Карта:\t 1234". A line with no colon
                        // or with an unlisted field is skipped.
                        string[] receiptFieldAndValue = receiptLine.Split(':', 2);
                        var field = receiptFieldAndValue[0].Trim().ToUpper();
                        if (receiptFieldAndValue.Length > 1 && receiptFields.ContainsKey(field))
                        {
                            if (sb.Length > 0)
                            {
                                sb.Append('\n');
                            }

                            sb.Append($"{receiptFields[field]}:\t{receiptFieldAndValue[1]}");
                        }
                    }

                    receipt = sb.ToString();
                }

                // The transaction gets a fresh GUID as its source id.
                invoice.AddTransaction(Guid.NewGuid().ToString(), Type, Id,
                    fiscalModule.FiscalCore.NowUnsafe, receipt);
                isPaying = true;
                return true;
            }
            catch (Exception error)
            {
                // Any failure, including an error raised by SendPayment, is rethrown as a
                // FiscalCoreException that carries the service title and the original message.
                throw new FiscalCoreException(FiscalErrorEnum.DocumentApplyErrorUnknown,
                    @"Ответ " + Title + @": " + error.Message);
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
            isPaying=false;
            // The bill of the first pay item decides the branch. Only positive returns pass the
            // fiscal receipt type and the QR to the terminal.
            var amount = (BigInteger)payItems.Sum(x => (long)x.Total);
            var bill = payItems.First().Bill;
            if (bill != null && bill.RecType == BillType.POSITIVE_RETURN)
            {
                vtkWrapper.FinishPayment(amount, paymentTimeoutInSeconds, bill.FiscalRecTypeString, bill.QR);
            }
            else
            {
                vtkWrapper.FinishPayment(amount, paymentTimeoutInSeconds, null, null);
            }

            return true;
        }

        protected override bool CancelLastPaymentInternal()
        {
            if (isPaying)
            {
                isPaying = false;
                // An abort is sent only while a payment is outstanding. Otherwise the method
                // returns false, meaning nothing was cancelled.
                vtkWrapper.Abort();
                return true;
            }

            return false;
        }

        public override bool CanAbort() => true;

        protected override void AbortInternal()
        {
            vtkWrapper.Abort();
        }

        protected override string CloseShiftInternal()
        {
            // a payment service may support a kind of shift like entities
            // this method is an interface method for closing such entities independently from
            // closing shift (instance data of this class) as a whole
            // return error info if any or null for success
            return null;
        }

        public override void DisposeInternal()
        {
            vtkWrapper?.Dispose();
        }
    }
}
