/*
 * Provides QR-code payment through the bank, passing the actual service calls to MkassaApi, which
 * shares this service's HttpClient, logger and title. A payment creates a QR for the invoice,
 * shows it through SetPaymentQr and polls the API until the status leaves Wait. On success the
 * API's transactions are added to the invoice. The invoice is remembered so that a failure or
 * cancellation can cancel it on the service side.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Commons.Payments.MKassa;
using Commons.Utils;
using Commons.Utils.Graphics;
using FiscalCore.Core.Bills;
using Newtonsoft.Json.Linq;
using Commons.Payments;
using System.Numerics;

namespace FiscalCore.Core.Payment.MkassaQR
{
    public class MkassaQRService : BasePaymentService
    {
        /// <summary>
        /// Stays null when the service is built without specificConfig; DisposeInternal allows for
        /// that.
        /// </summary>
        private readonly MkassaApi api;

        private static readonly string defaultIcon;

        static MkassaQRService()
        {
            using (var bitmap = Helper.getResourceImage(Assembly.GetExecutingAssembly(), "Resources.Images.mbank.png"))
            {
                defaultIcon = Helper.bitmapToBase64(bitmap, true);
            }
        }

        public MkassaQRService(BaseFiscalModuleWrapper fiscalModule, JObject serviceConfig, JObject specificConfig) : base(fiscalModule, serviceConfig, specificConfig, true)
        {
            if (specificConfig == null)
            {
                return;
            }

            this.api = new MkassaApi(specificConfig, fiscalModule.Logger, this.httpClient, fiscalModule.FiscalCore, Type, logTag, Title);
        }

        protected override string DefaultTitle { get => "МБанк QR"; }
        protected override string DefaultIcon { get => defaultIcon; }

        /// <summary>
        /// Runs the whole QR payment and returns true on success. Any exception, including a
        /// non-success status or shutdown, first tries to cancel the last invoice. Errors from that
        /// cancellation are only logged, and the original exception is rethrown.
        /// </summary>
        protected override bool ExecutePaymentInternal(Invoice invoice)
        {
            decimal amount = invoice.Amount;
            try
            {
                api.CreateQR(invoice);
                SetLastInvoice(invoice);
                SetPaymentQr(Title, invoice.Qr, null, amount);

                PaymentOperationStatus status = PaymentOperationStatus.Wait;
                //запуск цикла операции
                JObject statusResponse = null;
                List<PaymentTransaction> paymentsResult = null;
                // CheckAbort runs before each status request, so an abort is seen even before the
                // first poll.
                while (!isDisposed && status == PaymentOperationStatus.Wait)
                {
                    CheckAbort();
                    status = api.GetQrStatus(invoice, out paymentsResult, out statusResponse);
                }

                // Only the final status response is logged, not each poll.
                if (statusResponse != null)
                {
                    fiscalModule.Logger.Log(logTag, statusResponse.ToString(Newtonsoft.Json.Formatting.None));
                }
                if (status == PaymentOperationStatus.Success)
                {
                    invoice.Transactions.AddRange(paymentsResult);
                    return true;
                }
                throw new FiscalCoreException(FiscalErrorEnum.FR_FAIL, isDisposed ? "Платёжное ядро останавливается" : $"{Title} вернул статус {status}");
            }
            catch (Exception)
            {
                try
                {
                    CancelLastPaymentInternal();
                }
                catch (Exception exception)
                {
                    Log(exception);
                }
                throw;
            }
        }

        /// <summary>
        /// Creates the QR for an invoice without waiting for payment; GetQrStatus below lets the
        /// caller poll it separately.
        /// </summary>
        protected override void InitiateInvoiceInternal(Invoice invoice)
        {
            api.CreateQR(invoice);
        }

        protected override PaymentOperationStatus GetQrStatus(Invoice invoice, out List<PaymentTransaction> payments, out JObject statusResponse)
        {
            return api.GetQrStatus(invoice, out payments, out statusResponse);
        }

        protected override bool ExecuteRefundInternal(string sourceFmNumber, ulong sourceFdNumber, List<BillItem> billItems, List<PayItem> payItems)
        {
            return true;
        }

        protected override bool ExecuteRefundInternal(PaymentTransaction transaction, decimal amount)
        {
            return false;
        }

        protected override void CancelInvoiceInternal(Invoice invoice)
        {
            api.ExecuteCancelRequest(invoice);
        }

        /// <summary>
        /// Cancels the remembered invoice on the service and forgets it; returns false when no
        /// invoice is pending.
        /// </summary>
        protected override bool CancelLastPaymentInternal()
        {
            Invoice invoice = GetLastInvoice();
            if (invoice != null)
            {
                CancelInvoiceInternal(invoice);
                SetLastInvoice(null);
                return true;
            }
            return false;
        }

        public override bool CanAbort()
        {
            return true;
        }

        protected override string CloseShiftInternal()
        {
            return null;
        }

        /// <summary>
        /// The null check covers services built without specificConfig, where api was never
        /// created.
        /// </summary>
        public override void DisposeInternal()
        {
            api?.Dispose();
        }
    }
}
