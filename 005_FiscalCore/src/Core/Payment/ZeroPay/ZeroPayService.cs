/*
 * Takes payments through the Zero Pay HTTP API. It creates an order for the invoice, shows the
 * returned QR code, then polls the order status until the order is done, fails, or the service is
 * disposed. Every call goes through ExecuteRequest, which logs bodies with secrets masked, logs in
 * or refreshes tokens when none are held, retries once after a 401, and turns any failure into a
 * FiscalCoreException. The access and refresh tokens are instance state shared by these calls, so
 * tokens obtained for one request serve the following ones. Both refund paths report false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using FiscalCore.Core.Bills;
using Commons.Payments;
using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.Payment.ZeroPay
{
    public class ZeroPayService : BasePaymentService
    {
        private readonly string username;
        private readonly string password;
        private readonly string partnerId;
        private readonly string partnerTermId;
        private readonly string catalogPartnerId;
        private readonly int qrLifeTime;
        /// <summary>
        /// Default API base. A serviceUrl in the specific config replaces it, and command paths are
        /// resolved against it.
        /// </summary>
        private readonly Uri apiUrl = new Uri(@"https://pay.zero.kg/");
        /// <summary>
        /// Null until the first authenticated request, and cleared after a 401 so that the retry
        /// obtains new tokens.
        /// </summary>
        private string accessToken;
        private string refreshToken;
        
        public ZeroPayService(BaseFiscalModuleWrapper fiscalModule, JObject serviceConfig, JObject specificConfig) : base(fiscalModule, serviceConfig, specificConfig, true) {
            if (specificConfig == null) return;
            username = specificConfig.getString(@"username");
            password = specificConfig.getString(@"password");
            partnerId = specificConfig.getString(@"partnerId");
            partnerTermId = specificConfig.getString(@"partnerTermId");
            catalogPartnerId = specificConfig.getString(@"catalogPartnerId");
            if (specificConfig.ContainsKey(@"serviceUrl"))
                apiUrl = new Uri(specificConfig.getString(@"serviceUrl"));
            // Integer division plus one, so for example a 90-second timeout gives 2, 120 seconds
            // gives 3, and 0 seconds gives 1.
            qrLifeTime = paymentTimeoutInSeconds / 60 + 1;
        }

        protected override string DefaultTitle => @"Zero Pay";

        /// <summary>
        /// Sends a GET when request is null and a POST with a JSON body otherwise, and returns the
        /// parsed response for status 200. doNotAuth skips both obtaining tokens and the
        /// Authorization header, which lets Login and RefreshToken call this without recursing into
        /// themselves. The body is parsed before the status is checked, so a non-JSON body throws
        /// from JObject.Parse.
        /// </summary>
        private JObject ExecuteRequest(string command, JObject request, bool doNotAuth = false, bool log = true)
        {
            try
            {
                var freshAuth = false;
                // Tokens are fetched only when no access token is held. A refresh is tried first
                // if a refresh token exists, and RefreshToken itself falls back to Login.
                if (!doNotAuth)
                    if (string.IsNullOrEmpty(accessToken))
                    {
                        freshAuth = true;
                        if(string.IsNullOrEmpty(refreshToken))
                            Login();
                        else
                            RefreshToken();
                    }
                var uri = new Uri(apiUrl, command);
                // Bodies go through ToLog, so the password and token fields are masked in the log.
                if(log) Log(request != null ? $"{uri}: {ToLog(request)}" : $"{uri}");
                using var httpRequest = new HttpRequestMessage(request == null ? HttpMethod.Get : HttpMethod.Post, uri);
                if(!doNotAuth)
                    httpRequest.Headers.Add(@"Authorization", @"Bearer " + accessToken);
                if(request != null) 
                    httpRequest.Content = new StringContent(request.ToString(), Encoding.UTF8, @"application/json");
                using var httpResponse = httpClient.Send(httpRequest);
                var res = JObject.Parse(httpResponse.Content.ReadAsStringAsync().Result);
                // Bodies of GET responses are not logged here.
                if (request != null && log)
                    Log(ToLog(res));
                switch (httpResponse.StatusCode)
                {
                    case System.Net.HttpStatusCode.OK:
                        return res;
                    case System.Net.HttpStatusCode.Unauthorized:
                        // A 401 on login or refresh, or with tokens fetched in this call, is final.
                        // Retrying would only repeat the same credentials.
                        if (doNotAuth || freshAuth) throw new Exception(@"ошибка авторизации");
                        accessToken = null;// forcing new login
                        // The retry runs with accessToken null, so it obtains tokens and sets
                        // freshAuth. A second 401 then throws, which limits this to one retry.
                        return ExecuteRequest(command, request, false, log);
                    default:
                        // The error text comes from detail. A plain string is used as it is, and
                        // an array has the msg of each object joined with "; ", so
                        // [{"msg":"a"},{"msg":"b"}] gives "a; b". In any other case the message is
                        // the numeric status code.
                        if (res.ContainsKey(@"detail"))
                        {
                            var obj = res.getAny(@"detail");
                            if (obj is string s)
                                throw new Exception(s);
                            var details = res.getArray(@"detail");
                            var sb = new StringBuilder();
                            foreach (var detail in details.OfType<JObject>())
                            {
                                if (detail.ContainsKey(@"msg"))
                                {
                                    if (sb.Length > 0)
                                        sb.Append(@"; ");
                                    sb.Append(detail.getString(@"msg"));
                                }
                            }
                            if (sb.Length > 0)
                                throw new Exception(sb.ToString());
                        }
                        throw new Exception($"код {(int)httpResponse.StatusCode}");
                }
            }
            catch (Exception error)
            {
                error = error.WalkError();
                Log(error);
                // A timed-out or cancelled HTTP call surfaces as TaskCanceledException and gets a
                // fixed message saying the service is not responding. The text is also kept in
                // errorMessage.
                errorMessage = error is TaskCanceledException ? @"Платёжный сервис не отвечает" : error.Message;
                throw new FiscalCoreException(FiscalErrorEnum.DocumentApplyErrorUnknown, @"Ответ " + Title + @": " + errorMessage);
            }
        }

        private string ToLog(JObject data)
        {
            // Masks a deep copy, so the object used after logging keeps its real values. Only
            // top-level keys are checked.
            var safeData = (JObject)data.DeepClone();
            if (safeData.ContainsKey("password"))// may never happen
                safeData["password"] = "****";
            if (safeData.ContainsKey("refresh_token"))// may never happen
                safeData["refresh_token"] = "****";
            if (safeData.ContainsKey("access_token"))
                safeData["access_token"] = "****";
            return safeData.ToString(Formatting.None);
        }

        /// <summary>
        /// Stores both tokens from the login response. ExecuteRequest calls this when no refresh
        /// token is held.
        /// </summary>
        public void Login()
        {
            var request = new JObject
            {
                ["name"] = username,
                ["password"] = password,
            };
            var response = ExecuteRequest(@"/auth/login", request, doNotAuth: true);
            accessToken = response.getString(@"access_token");
            refreshToken = response.getString(@"refresh_token");
        }

        private void RefreshToken()
        {
            var request = new JObject
            {
                ["refresh_token"] = refreshToken,
            };
            try
            {
                var response = ExecuteRequest(@"/auth/refresh", request, doNotAuth: true);
                accessToken = response.getString(@"access_token");
                refreshToken = response.getString(@"refresh_token");
            }
            catch (Exception)
            {
                // Any refresh failure, which ExecuteRequest has already logged, falls back to a
                // full login with the configured credentials.
                Login();
            }
        }

        /// <summary>
        /// Creates the order, publishes its QR code through SetPaymentQr, then blocks while polling
        /// the order status. Once the status is DONE or FINAL_DONE it adds a transaction keyed by
        /// the order id and returns true; in every other case it throws.
        /// </summary>
        protected override bool ExecutePaymentInternal(Invoice invoice)
        {
            var uri = new Uri(apiUrl, @"/partner/" + partnerId + @"/order");
            var items = invoice.Items;
            var purchases = new JArray();
            int position = 1;
            foreach (var item in items)
            {
                // Positions count from 1 in invoice order. A numeric article is sent as a number
                // sku and anything else as a string. The price is the unit price times 100,
                // truncated to long: for example a total of 25.50 over quantity 3 gives 850, and
                // quantity 0 gives price 0.
                purchases.Add(new JObject
                {
                    ["position"] = position,
                    ["sku"] = ulong.TryParse(item.Article, out var sku) ? (JToken)sku : item.Article,
                    ["name"] = item.Name,
                    ["price"] = (long)(100 * (item.Quantity > 0 ? item.Total / item.Quantity : 0)),
                    ["quantity"] = item.Quantity,
                    ["item_url"] = @"https://test.kg/",
                    ["thumbnail_url"] = @"https://test.kg/img.jpg",
                });
                position++;
            }
            
            // A partnerTermId in the invoice's source data overrides the configured terminal id,
            // and the amount sent is the invoice's integer amount.
            var request = new JObject
            {
                ["partner_term_id"] = invoice.SourceData.ContainsKey(@"partnerTermId") ? invoice.SourceData.getString(@"partnerTermId") : partnerTermId,
                ["partner_order_id"] = invoice.OrderId,
                ["partner_id"] = partnerId,
                ["mode"] = @"API",
                ["amount"] = (long)invoice.AmountInt,
                ["qr_lifetime"] = qrLifeTime,
                ["success_url"] = @"https://cashdesk.example",
                ["failure_url"] = @"https://cashdesk.example",
                ["callback_fast_url"] = null,
                ["callback_final_url"] = null,
                ["purchases"] = purchases,
            };
            // catalog_partner_id is added only when it is configured.
            if (!string.IsNullOrEmpty(catalogPartnerId))
            {
                request[@"catalog_partner_id"] = catalogPartnerId;
            }
            var response = ExecuteRequest(@"/partner/" + partnerId + @"/order", request);
            var orderId = response.getString(@"order_id");
            var paymentUrl = response.getString(@"qr_code");
            SetPaymentQr(Title, null, paymentUrl, invoice.Amount);
            SetLastInvoice(invoice);
            var status = PaymentOperationStatus.Working;
            // Polling stops once the status leaves Working or the service is disposed, and
            // CheckAbort runs before each poll.
            while (!isDisposed && status == PaymentOperationStatus.Working)
            {
                CheckAbort();
                // A failed poll is swallowed and leaves the status at Working, so the loop simply
                // polls again.
                try
                {
                    // Status polls are sent with logging off, so the wait does not fill the log.
                    response = ExecuteRequest($"/partner/{partnerId}/order/{orderId}/status", null, log: false);
                    //"DRAFT","IN_PROGRESS","DONE"
                    switch (response.getString(@"status"))
                    {
                        case "DRAFT":
                        case "IN_PROGRESS":
                            status = PaymentOperationStatus.Working;
                            break;
                        case "DONE":
                        case "FINAL_DONE":
                            status = PaymentOperationStatus.Done;
                            break;
                        default:
                            // Any status not listed above ends polling as Error, which makes the
                            // method throw.
                            status = PaymentOperationStatus.Error;
                            break;
                    }
                }
                catch
                {
                    // ignored
                }
            }
            if (status == PaymentOperationStatus.Done)
            {
                // The order id serves as the transaction source id and is written into the receipt
                // after the service title and a tab.
                invoice.Transactions.Add(new PaymentTransaction(invoice, orderId, Type, Id, fiscalModule.FiscalCore.NowUnsafe, invoice.Amount) { Receipt = @"ID " + Title + "\t" + orderId });
                return true;
            }
            // If the service was disposed while waiting, the message says the payment core is
            // stopping. Otherwise it names the final status.
            throw new FiscalCoreException(FiscalErrorEnum.DocumentApplyErrorUnknown, isDisposed
                ? @"Платёжное ядро останавливается"
                : $@"{Title} вернул статус {status}");
        }

        protected override bool ExecuteRefundInternal(string sourceFmNumber, ulong sourceFdNumber1, List<BillItem> billItems, List<PayItem> payItems)
        {
            return false;
        }

        protected override bool ExecuteRefundInternal(PaymentTransaction transaction, decimal amount)
        {
            return false;
        }
        
        protected override bool CancelLastPaymentInternal()
        {
            return true;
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
