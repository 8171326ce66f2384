/*
 * Takes payments through the O-Dengi QR service: each payment builds an invoice, has ODengiApi
 * create a QR code, shows it through SetPaymentQr and polls the status until it leaves CREATED.
 * The invoice is stored with SetLastInvoice before polling, so CancelLastPaymentInternal can
 * cancel it remotely and clear it; the failure path and the base class both call that method. The
 * base-class hooks for invoicing, status checks and invoice cancellation forward straight to the
 * ODengiApi instance built in the constructor and released in DisposeInternal. Refunds and shift
 * close do no remote work here.
 */
using Commons.Payments.ODengi;
using Commons.Utils;
using Commons.Utils.Graphics;
using FiscalCore.Core.Bills;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Reflection;

namespace FiscalCore.Core.Payment.ODengi;

/// <summary>
/// Доступ к системе платежей О-Деньги
/// </summary>
public class ODengiService : BasePaymentService
{
    /// <summary>
    /// Base64 icon built once per type by the static constructor from an embedded image and
    /// returned as DefaultIcon.
    /// </summary>
    protected static readonly string defaultIcon;
    private readonly ODengiApi api;

    static ODengiService()
    {
        defaultIcon = null;
        using BitmapWrapper icon = Helper.getResourceImage(Assembly.GetExecutingAssembly(), "Resources.Images.odengi.png");
        defaultIcon = icon.bitmapToBase64();
    }

    public ODengiService(BaseFiscalModuleWrapper fiscalModule, JObject serviceConfig, JObject specificConfig) : base(fiscalModule, serviceConfig, specificConfig, true)
    {
        // Without specific settings api stays null; DisposeInternal copes with that through its
        // null-conditional call.
        if (specificConfig == null)
            return;

        api = new ODengiApi(specificConfig, fiscalModule.Logger, httpClient, fiscalModule.FiscalCore, Type, logTag, Title);
    }

    protected override string DefaultTitle => "О-Деньги";
    protected override string DefaultIcon => defaultIcon;

    protected override bool ExecutePaymentInternal(global::Commons.Payments.Invoice invoice)
    {
        try
        {
            var registrationData = fiscalModule.RegistrationData;
            invoice.TtlInSeconds = paymentTimeoutInSeconds;
            // The order id joins the registration number, the next fiscal document number and a
            // timestamp to the second. With LastFdNumber 41 it reads "<reg>_42_<yyyyMMddHHmmss>",
            // and ExternalId below is "42".
            invoice.OrderId = $"{registrationData.RegistrationNumber}_{fiscalModule.LastFdNumber + 1}_{fiscalModule.FiscalCore.Now:yyyyMMddHHmmss}";
            invoice.ExternalId = $"{fiscalModule.LastFdNumber + 1}";
            invoice.Description = registrationData.Place + ", " + registrationData.Address;
            
            api.CreateQR(invoice);
            // The invoice is recorded only after CreateQR succeeds, so a creation failure leaves
            // this invoice out of the cancel in the catch block.
            SetLastInvoice(invoice);
            SetPaymentQr(Title, invoice.Qr, null, invoice.Amount);

            global::Commons.Payments.PaymentOperationStatus status = global::Commons.Payments.PaymentOperationStatus.CREATED;
            JObject statusResponse = null;
            // Polls until the status changes or the service is disposed; the loop adds no delay of
            // its own and runs CheckAbort before each request. Only the last response is kept for
            // the log.
            while (!isDisposed && status == global::Commons.Payments.PaymentOperationStatus.CREATED)
            {
                CheckAbort();
                status = api.GetQrStatus(invoice, out _, out statusResponse);
            }
            if (statusResponse != null)
            {
                fiscalModule.Logger.Log(logTag, statusResponse.ToString(Formatting.None));
            }

            if (status == global::Commons.Payments.PaymentOperationStatus.SUCCESS)
            {
                // The O-Dengi invoice id from the status data becomes the transaction id and is
                // also written on the receipt line after a tab.
                invoice.AddTransaction(invoice.SourceData["invoiceId"].ToString(), Type, Id, fiscalModule.FiscalCore.NowUnsafe,
                    "Идентификатор О-Деньги" + "\t" + invoice.SourceData["invoiceId"]);
                return true;
            }

            // Reached on any final status other than SUCCESS, or with the status still CREATED
            // after disposal stopped the loop; the message tells those two cases apart.
            throw new FiscalCoreException(FiscalErrorEnum.CLIENT_ERROR, isDisposed
                                    ? "Платёжное ядро останавливается"
                                    : $"{Title} вернул статус {status}");
        }
        catch (Exception)
        {
            // Any failure, including the exception thrown just above, cancels the stored invoice.
            // A failing cancel is only logged, so that throw; rethrows the original error with its
            // stack.
            try
            {
                CancelLastPaymentInternal();
            }
            catch (Exception e)
            {
                fiscalModule.Logger.Log(logTag, e);
            }

            throw;
        }
    }

    protected override void InitiateInvoiceInternal(global::Commons.Payments.Invoice invoice)
    {
        var registrationData = fiscalModule.RegistrationData;
        invoice.Description = registrationData.Place + ", " + registrationData.Address;
        api.CreateQR(invoice);
    }

    protected override global::Commons.Payments.PaymentOperationStatus GetQrStatus(global::Commons.Payments.Invoice invoice, out List<global::Commons.Payments.PaymentTransaction> payments, out JObject statusResponse)
    {
        return api.GetQrStatus(invoice, out payments, out statusResponse);
    }

    protected override void CancelInvoiceInternal(global::Commons.Payments.Invoice invoice)
    {
        api.ExecuteCancelRequest(invoice);
    }

    protected override bool ExecuteRefundInternal(string sourceFmNumber, ulong sourceFdNumber, List<BillItem> billItems, List<PayItem> payItems)
    {
        return true;
    }

    protected override bool ExecuteRefundInternal(global::Commons.Payments.PaymentTransaction transaction, decimal amount)
    {
        return true;
    }

    protected override bool CancelLastPaymentInternal()
    {
        // Returns false when no invoice is pending; otherwise cancels it remotely and clears it,
        // so a second call does nothing.
        global::Commons.Payments.Invoice invoice = GetLastInvoice();
        if (invoice != null)
        {
            api.ExecuteCancelRequest(invoice);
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

    public override void DisposeInternal()
    {
        api?.Dispose();
    }
}
