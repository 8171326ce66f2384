/*
 * Takes QR payments through OptimaApi. The invoice gets its timeout and description, a QR is
 * created with one retry, shown through SetPaymentQr and polled until its status leaves CREATED.
 * The pending invoice is kept with SetLastInvoice so that any failure, and the base class, can
 * cancel it through CancelLastPaymentInternal. The invoicing, status and cancel hooks forward
 * directly to the api built in the constructor and disposed in DisposeInternal. Refunds and shift
 * close do no remote work.
 */
using Commons.Payments;
using Commons.Payments.Optima;
using Commons.Utils;
using Commons.Utils.Graphics;
using FiscalCore.Core.Bills;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Numerics;
using System.Reflection;
using System.Threading;

namespace FiscalCore.Core.Payment.OptimaQR2;

public class OptimaQr2Service : BasePaymentService
{
    /// <summary>
    /// Base64 icon loaded once per type from an embedded image and returned as DefaultIcon.
    /// </summary>
    protected static readonly string defaultIcon;
    private readonly OptimaApi api;

    static OptimaQr2Service()
    {
        defaultIcon = null;
        using BitmapWrapper icon = Helper.getResourceImage(Assembly.GetExecutingAssembly(), "Resources.Images.optima.png");
        defaultIcon = icon.bitmapToBase64();
    }

    public OptimaQr2Service(BaseFiscalModuleWrapper fiscalModule, JObject serviceConfig, JObject specificConfig) : base(fiscalModule, serviceConfig, specificConfig, true)
    {
        if (specificConfig == null)
            return;

        api = new OptimaApi(specificConfig, fiscalModule.Logger, httpClient, fiscalModule.FiscalCore, Type, logTag, Title);
    }

    protected override string DefaultTitle => "Optima";
    protected override string DefaultIcon => defaultIcon;

    protected override bool ExecutePaymentInternal(global::Commons.Payments.Invoice invoice)
    {
        try
        {
            var registrationData = fiscalModule.RegistrationData;
            invoice.TtlInSeconds = paymentTimeoutInSeconds;
            invoice.Description = registrationData.Place + ", " + registrationData.Address;

            // A failed QR creation is retried once after 1.5 seconds. A second failure goes to the
            // outer catch, where no invoice from this call has been stored yet.
            try
            {
                api.CreateQR(invoice);
            }
            catch
            {
                Thread.Sleep(1500);
                api.CreateQR(invoice);
            }

            SetLastInvoice(invoice);
            // Unlike the O-Dengi flow, this call also passes the bitmap form of the QR.
            SetPaymentQr(Title, invoice.Qr, invoice.BitmapQr, invoice.Amount);
            PaymentOperationStatus status = PaymentOperationStatus.CREATED;
            JObject statusResult = null;
            // Polls with no delay of its own, calling CheckAbort before each status request; the
            // loop stops early when the service is disposed.
            while (!isDisposed && status == PaymentOperationStatus.CREATED)
            {
                CheckAbort();
                status = api.GetQrStatus(invoice, out _, out statusResult);
            }
            if (statusResult != null)
            {
                Log(statusResult.ToString(Formatting.None));
            }

            if (status == PaymentOperationStatus.SUCCESS)
            {
                // The receipt line goes on the first transaction of the invoice, labelled with the
                // service title and the transaction id.
                PaymentTransaction transaction = invoice.Transactions[0];
                transaction.Receipt = "ID " + Title + "\t" + transaction.Id;
                return true;
            }

            // Also reached when disposal ended the loop while the status was still CREATED.
            throw new FiscalCoreException(FiscalErrorEnum.CLIENT_ERROR, $"{Title} вернул статус {status}");
        }
        catch (Exception)
        {
            try
            {
                CancelLastPaymentInternal();
            }
            catch (Exception e)
            {
                Log(e);
            }

            // While the service is disposing, any failure is replaced by the stopping message, so
            // the caller no longer sees the original exception.
            if (isDisposed)
            {
                throw new FiscalCoreException(FiscalErrorEnum.CLIENT_ERROR, "Платёжное ядро останавливается");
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

    protected override PaymentOperationStatus GetQrStatus(global::Commons.Payments.Invoice invoice, out List<PaymentTransaction> payments, out JObject statusResponse)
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

    protected override bool ExecuteRefundInternal(PaymentTransaction transaction, decimal amount)
    {
        return true;
    }

    protected override bool CancelLastPaymentInternal()
    {
        // Returns false when no invoice is pending; otherwise cancels it and clears it, so
        // repeated calls do nothing.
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
