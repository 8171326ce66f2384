/*
 * Creates payment QR codes for invoices through an HTTP JSON API and polls their payment status.
 * The config picks one of two modes: with salePointCode, CreateQR sends sale point, cash and legal
 * party ids to the v2 endpoint; otherwise it sends an account id to v1. Every call goes through
 * ExecuteRequest, which adds the API key header, logs with the QR image masked, and turns an error
 * field or any exception into FiscalCoreException. CreateQR must run before GetQrStatus, which
 * polls the first transaction CreateQR records on the invoice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace Commons.Payments.Optima
{
    public class OptimaApi : BasePaymentApi
    {
        public const string CALLBACK_KEY = "CALLBACK_KEY_PLACEHOLDER";
        public const string CALLBACK_PWD = "CALLBACK_PWD_PLACEHOLDER";

        private readonly string apiKey;
        private readonly string accountId;
        /// <summary>
        /// A config apiUrl replaces this default, and ExecuteRequest appends "/" plus the action
        /// path to it.
        /// </summary>
        private readonly Uri apiUrl = new Uri("https://api.optimabusiness.kg/api");
        private readonly long salePointCode;
        private readonly long cashCode;
        private readonly long legalPartyId;

        public OptimaApi(JObject config, ILogger logger, HttpClient httpClient, IDateTimeSource dateTimeSource, string type, string id, string title)
            : base(logger, httpClient, dateTimeSource, type, id, title)
        {
            apiKey = Helper.getString(config, "apiKey");

            // The presence of salePointCode alone selects the mode, and cashCode and legalPartyId
            // are then read without their own check. In this mode accountId stays null, which is
            // what sends CreateQR to v2.
            if (config.ContainsKey("salePointCode"))
            {
                salePointCode = Helper.getLong(config, "salePointCode");
                cashCode = Helper.getLong(config, "cashCode");
                legalPartyId = Helper.getLong(config, "legalPartyId");
            }
            else
                accountId = Helper.getString(config, "accountId");

            if (config.ContainsKey("apiUrl"))
                apiUrl = new Uri(Helper.getString(config,"apiUrl"));

            // Setting Timeout throws if this HttpClient has already started a request, so that
            // failure is ignored and the existing timeout is kept.
            try
            {
                httpClient.Timeout = TimeSpan.FromSeconds(15);
            }
            catch
            {
                //let it be
            }
        }

        /// <summary>
        /// Sends a POST with the JSON body when request is given, and otherwise a GET with an empty
        /// JSON body. The HTTP status code is not checked; only an error property in the parsed
        /// body marks failure, and that throw is caught below, logged and rethrown like any other
        /// exception.
        /// </summary>
        private JObject ExecuteRequest(string action, JObject request, bool log)
        {
            try
            {
                if (log)
                {
                    if(request == null)
                        Log($"{action}");
                    else
                        Log($"{action}: {ToLog(request)}");
                }
                using (HttpRequestMessage req = new HttpRequestMessage(request == null ? HttpMethod.Get : HttpMethod.Post, $"{apiUrl}/{action}"))
                {
                    req.Headers.Add("X-API-KEY", apiKey);

                    if (request != null)
                        req.Content = new StringContent(request.ToString(), Encoding.UTF8, "application/json");
                    else
                        req.Content = new StringContent(string.Empty, Encoding.UTF8, "application/json");

                    // The send is synchronous and the body is read by blocking on Result; a
                    // non-JSON body makes JObject.Parse throw.
                    using (var resp = httpClient.Send(req))
                    {
                        var res = JObject.Parse(resp.Content.ReadAsStringAsync().Result);
                        if (log)
                            Log("Response: " + ToLog(res));

                        if (res.TryGetValue("error", out var value))
                            throw new FiscalCoreException(FiscalErrorEnum.FISCAL_CORE_ERROR, value.ToString());
                        return res;
                    }
                }
            }
            catch (Exception exception)
            {
                exception = Helper.WalkError(exception);
                Log(exception);
                // HttpClient reports a timeout as TaskCanceledException, which gets a fixed
                // message; other exceptions keep their own.
                string message = exception is System.Threading.Tasks.TaskCanceledException
                    ? "Платёжный сервис не отвечает"
                    : exception.Message;
                throw new FiscalCoreException(FiscalErrorEnum.FISCAL_CORE_ERROR, message);
            }
        }

        public string ToLog(JObject data)
        {
            if (data != null)
            {
                // The clone keeps the masking from altering the object the caller still uses, such
                // as the response CreateQR reads the image from.
                data = (JObject)data.DeepClone();
                FilterLog(data);
            }
            return data?.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Recurses into nested objects only, not arrays, replacing each qrBase64 value with
        /// dashes.
        /// </summary>
        public void FilterLog(JObject data)
        {
            foreach (var prop in data.Properties())
            {
                if (prop.Value is JObject nested)
                    FilterLog(nested);
                else if (prop.Name == "qrBase64")
                    data[prop.Name] = "----";
            }
        }

        public override void CreateQR(Invoice invoice)
        {
            try
            {
                // The note falls back from the first item's name to the description to a text with
                // the invoice id, and is passed through Helper.truncate with 130.
                if (!string.IsNullOrEmpty(accountId))
                {
                    JObject requestInit = new JObject
                    {
                        ["account"] = accountId,
                        ["sum"] = invoice.Amount,
                        ["note"] = Helper.truncate(invoice.Items.FirstOrDefault()?.Name ?? invoice.Description ?? $"Инвойс {invoice.Id}", 130),
                        ["qrType"] = "png",
                        ["qrSize"] = 300
                    };

                    var res = ExecuteRequest("v1/generate/qr", requestInit, true);

                    invoice.Qr = Helper.getString(res, "qrUrl");
                    invoice.BitmapQr = Helper.getString(res, "qrBase64");

                    // GetQrStatus later polls this transaction id as the invoice's first
                    // transaction.
                    invoice.AddTransaction(Helper.getString(res, "transactionId"), Type, Type, dateTimeSource.Now);
                }
                else
                {
                    var request = new JObject()
                    {
                        ["requisite"] = new JObject()
                        {
                            ["legalPartyId"] = legalPartyId,
                            ["salePointCode"] = salePointCode,
                            ["cashCode"] = cashCode,
                        },
                        ["sum"] = invoice.Amount,
                        ["note"] = Helper.truncate(invoice.Items.FirstOrDefault()?.Name ?? invoice.Description ?? $"Инвойс {invoice.Id}", 130),
                        ["qrGenerateType"] = "PLATFORM_PARTNER_BY_SALE_POINT",
                        ["transactionCount"] = 1,
                        ["qrType"] = "png",
                        ["qrSize"] = 300
                    };

                    var res = ExecuteRequest("v2/generate/qr", request, true);

                    invoice.Qr = Helper.getString(res, "qrUrl");
                    invoice.BitmapQr = Helper.getString(res, "qrBase64");

                    invoice.AddTransaction(Helper.getString(res, "transactionId"), Type, Type, dateTimeSource.Now);
                }
            }
            catch (Exception exception)
            {
                throw new FiscalCoreException(FiscalErrorEnum.FISCAL_CORE_ERROR, exception.Message);
            }
        }

        /// <summary>
        /// Waits 1.5 seconds, then fetches the first transaction's info with an unlogged GET.
        /// Success needs status PROCESSED in any case and a sum of at least the invoice amount. For
        /// example, a sum of 100 against an invoice of 100 succeeds, while 99.50 stays Pending.
        /// ERROR gives Failed. Any other status, an empty transaction list or any exception leaves
        /// Pending with no payments.
        /// </summary>
        public override PaymentOperationStatus GetQrStatus(Invoice invoice, out List<PaymentTransaction> payments, out JObject statusResponse)
        {
            Thread.Sleep(1500);
            statusResponse = null;
            payments = new List<PaymentTransaction>();
            var status = PaymentOperationStatus.Pending;
            try
            {
                var transaction = invoice.Transactions[0];
                statusResponse = ExecuteRequest("v1/get-qr-transaction-info/" + transaction.Id, null, false);

                var amount = Helper.getDecimal(statusResponse, "sum");
                var txStatus = Helper.getString(statusResponse, "status");

                if (txStatus.Equals("PROCESSED", StringComparison.InvariantCultureIgnoreCase) && amount >= invoice.Amount)
                {
                    transaction.Status = PaymentOperationStatus.Success;
                    transaction.AmountPaid = amount;
                    payments = new List<PaymentTransaction> { transaction };

                    status = PaymentOperationStatus.Success;
                }
                else if (txStatus.Equals("ERROR", StringComparison.InvariantCultureIgnoreCase))
                    status = PaymentOperationStatus.Failed;
            }
            catch
            {
            }
            return status;
        }

        /// <summary>
        /// Cancellation sends nothing to the service and leaves the invoice unchanged.
        /// </summary>
        public override void ExecuteCancelRequest(Invoice invoice)
        {
        }
    }
}
