/*
 * Creates payment QR codes on a payment service's REST API, polls their status and cancels them.
 * Every call goes through ExecuteRequest, which picks the HTTP verb, adds either a bearer token or
 * an api-key Authorization header, and turns any failure into a FiscalCoreException whose message
 * is prefixed with the provider title. authToken and refreshToken are mutable state shared by all
 * calls on one instance. A 401 clears the access token, tries a refresh, and falls back to a full
 * login when the refresh fails. isEmptyLogin is fixed to true in the constructor, so CreateQR,
 * GetQrStatus and ExecuteCancelRequest all ask for api-key authentication.
 */
using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Commons.Payments.MKassa
{
    public class MkassaApi : BasePaymentApi
    {
        private readonly long branchId;
        private readonly long cashierId;
        private readonly string apiKey;
        private readonly string login;
        private readonly string password;
        private readonly bool isEmptyLogin;
        /// <summary>
        /// Both tokens start null, so the first call that needs authentication logs in; after that
        /// they are reused until a 401 or a failed refresh replaces them.
        /// </summary>
        private string refreshToken;
        private string authToken;
        private readonly Uri apiUrl = new Uri("https://api.mkassa.kg/api/");

        public MkassaApi(JObject config, ILogger logger, HttpClient httpClient, IDateTimeSource dateTimeSource, string type, string id, string title) : base(logger, httpClient, dateTimeSource, type, id, title)
        {
            // Accepts either key name and prefers branchId. A missing cashier becomes 0, which
            // CreateQR treats as not set and leaves out of the request.
            branchId = config.ContainsKey("branchId") ? config.getLong("branchId") : config.getLong("branch");
            cashierId = config.ContainsKey("cashier") ? config.getLong("cashier") : 0;
            apiKey = config.getString("apiKey");
            login = config.getString("login");
            password = config.getString("password");
            if (config.ContainsKey("apiUrl"))
            {
                apiUrl = new Uri(config.getString("apiUrl"));
            }

            // HttpClient.Timeout throws once a shared client has already sent requests, so that
            // error is ignored and the client keeps its existing timeout.
            try
            {
                httpClient.Timeout = TimeSpan.FromSeconds(15);
            }
            catch
            {
            }

            isEmptyLogin = true;
        }

        /// <summary>
        /// Sends one request to command, resolved against apiUrl, and returns the parsed JSON body.
        /// doNotAuth skips the login step. canRetry allows one repeat after a 401. method matters
        /// only for requests without a body, where passing "PUT" selects PUT instead of GET.
        /// </summary>
        private JObject ExecuteRequest(string command, JObject request, bool canRetry = true, bool log = true, bool doNotAuth = false, string method = "")
        {
            try
            {
                // Lazy authentication tries a stored refresh token before a full login. Login and
                // RefreshToken call back into this method with doNotAuth, which keeps this step
                // from recursing.
                if (!doNotAuth && string.IsNullOrEmpty(authToken))
                {
                    if (string.IsNullOrEmpty(refreshToken))
                    {
                        Login();
                    }
                    else
                    {
                        RefreshToken();
                    }
                }

                Uri routeUri = new Uri(apiUrl, command);
                if (log)
                {
                    if (request == null)
                    {
                        Log(command);
                    }
                    else
                    {
                        Log(command + ": " + ToLog(request));
                    }
                }
                else
                {
                    // Requests that are not logged are still written to the console, without
                    // their body, which for login and refresh holds the password or token.
                    Console.WriteLine(command);
                }

                using HttpRequestMessage message = request == null
                    ? new HttpRequestMessage("PUT".Equals(method) ? HttpMethod.Put : HttpMethod.Get, routeUri)
                    : new HttpRequestMessage(HttpMethod.Post, routeUri);
                if (request != null)
                {
                    message.Content = new StringContent(request.ToString(), System.Text.Encoding.UTF8, "application/json");
                }

                // A held bearer token wins even on doNotAuth calls. The api-key header is used
                // only while no token is held, which is always so for the login and refresh calls,
                // since they run only while authToken is empty.
                if (!string.IsNullOrEmpty(authToken))
                {
                    message.Headers.Add("Authorization", "Bearer " + authToken);
                }
                else if (doNotAuth)
                {
                    message.Headers.Add("Authorization", "api-key " + apiKey);
                }

                using HttpResponseMessage response = httpClient.Send(message);
                // The body is parsed before the status code is checked. A reply that is not JSON
                // therefore fails here and reaches the catch block with the parser's message.
                JObject obj = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                switch ((int)response.StatusCode)
                {
                    case 200:
                    case 201:
                        if (log)
                        {
                            Log(ToLog(obj));
                        }

                        break;
                    // Clears the token and refreshes or logs in again, then repeats the call once
                    // with canRetry false. A second 401 ends in an authorization error instead of
                    // looping.
                    case 401:
                        authToken = null;
                        if (canRetry)
                        {
                            RefreshToken();
                            return ExecuteRequest(command, request, false, log, false, method);
                        }

                        LogError(ToLog(obj));
                        throw new FiscalCoreException(FiscalErrorEnum.FISCAL_CORE_ERROR, "Ошибка авторизации");
                    default:
                        LogError(ToLog(obj));
                        // Uses the service's message field when present. For example, a 500
                        // response without one produces a message ending in the code 500.
                        throw new FiscalCoreException(FiscalErrorEnum.FISCAL_CORE_ERROR, obj.ContainsKey("message") ? obj.getString("message") : "Мкасса вернула HTTP-код " + (int)response.StatusCode);
                }

                return obj;
            }
            catch (Exception exception)
            {
                exception = exception.WalkError();
                Log(exception);
                string message = exception is TaskCanceledException
                                     ? "Платёжный сервис не отвечает"
                                     : exception.Message;

                // Errors from nested calls such as Login arrive here already prefixed with the
                // title; this check keeps the prefix from being added twice.
                if (!message.StartsWith("Ответ " + (Title)))
                {
                    message = $"Ответ {Title}: {message}";
                }

                throw new FiscalCoreException(FiscalErrorEnum.FISCAL_CORE_ERROR, message);
            }
        }

        /// <summary>
        /// Exchanges login and password for an access and refresh token pair. log is false so the
        /// request body is not passed to the logger, and canRetry is false so a 401 here cannot
        /// loop back into RefreshToken.
        /// </summary>
        private void Login()
        {
            JObject request = new JObject
            {
                ["login"] = login,
                ["password"] = password
            };
            Log("Performing login for " + login);
            JObject response = ExecuteRequest("partners/token/login/", request, false, false, true);
            this.authToken = response.getString("access");
            this.refreshToken = response.getString("refresh");
        }

        /// <summary>
        /// Trades the refresh token for a new pair. Any failure, including a rejected refresh
        /// token, drops the token and performs a full Login, whose own errors propagate to the
        /// caller.
        /// </summary>
        private void RefreshToken()
        {
            JObject request = new JObject
            {
                ["refresh"] = refreshToken
            };
            Log("Performing refresh token for " + login);
            try
            {
                JObject response = ExecuteRequest("partners/token/refresh/", request, false, false, true);
                this.authToken = response.getString("access");
                this.refreshToken = response.getString("refresh");
            }
            catch
            {
                refreshToken = null;
                Login();
            }
        }

        private string ToLog(JObject data)
        {
            return data?.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Sends AmountInt as a long, plus branch and cashier only when they are non-zero, and
        /// stores the returned id and QR value in the invoice.
        /// </summary>
        public override void CreateQR(Invoice invoice)
        {
            JObject data = new JObject
            {
                ["amount"] = (long)invoice.AmountInt
            };
            if (branchId != 0)
            {
                data["branch"] = branchId;
            }

            if (cashierId != 0)
            {
                data["cashier"] = cashierId;
            }
            
            try
            {
                // Metadata copies every SourceData property whose name does not start with an
                // underscore, then sets invoiceId to the invoice's own id, overriding any copied
                // invoiceId value.
                JObject metadata = new JObject();
                if (invoice.SourceData != null)
                {
                    foreach (JProperty item in invoice.SourceData.Properties())
                    {
                        if (!(item.Name.StartsWith("_", StringComparison.InvariantCultureIgnoreCase)))
                        {
                            metadata[item.Name] = item.Value;
                        }
                    }
                }
                
                metadata["invoiceId"] = invoice.Id.ToString();
                data["metadata"] = metadata;
                JObject response;
                // Reusable invoices get a static QR and others a one-off payment. Each request is
                // tried twice with a 1.5 second pause between attempts, and the second failure
                // propagates.
                if (invoice.IsReusable)
                {
                    try
                    {
	                    response = ExecuteRequest($"partners/qr-static/create_static_qr/", data, log: true, doNotAuth: true);
                    }
                    catch
                    {
                        Thread.Sleep(1500);
                        response = ExecuteRequest($"partners/qr-static/create_static_qr/", data, log: true,  doNotAuth: true);
                    }
                }
                else
                {
                    try
                    {
                        response = ExecuteRequest($"partners/transactions/init_payment/", data, log: true, doNotAuth: isEmptyLogin);
                    }
                    catch
                    {
                        Thread.Sleep(1500);
                        response = ExecuteRequest($"partners/transactions/init_payment/", data, log: true, doNotAuth: isEmptyLogin);
                    }
                }

                invoice.SourceData["invoiceId"] = response.getString("id");
                // Static QR responses carry static_qr_link; otherwise payment_token becomes the QR
                // content.
                invoice.Qr = response.ContainsKey("static_qr_link")
                                 ? response.getString("static_qr_link")
                                 : response.getString("payment_token");
            }
            catch (Exception e)
            {
                //если ошибка связана с платёжной системой, например запрошенная сумма не до ступна для зачисления и .т.п
                //то информируем  пользователя с помощью эксепшена
                throw new FiscalCoreException(FiscalErrorEnum.FISCAL_CORE_ERROR, e.Message);
            }
        }

        /// <summary>
        /// Waits 1.5 seconds, then polls the transaction without logging. Any failure leaves status
        /// at WAITING, so an unreachable service reads as Pending rather than Failed.
        /// </summary>
        public override PaymentOperationStatus GetQrStatus(Invoice invoice, out List<PaymentTransaction> payments, out JObject statusResponse)
        {
            statusResponse = null;
            string status = "WAITING";
            try
            {
                Thread.Sleep(1500);

                statusResponse = ExecuteRequest($"partners/transactions/{invoice.SourceData["invoiceId"]}/", null, log: false, doNotAuth: isEmptyLogin);
                status = statusResponse.getString("status").ToUpper();
            }
            catch
            {
            }

            // payments stays null for Pending and Failed; only PAID builds a list.
            payments = null;
            switch (status)
            {
                case "INITED":
                case "WAITING":
                case "WATING":
                case "QR_SCANNED":
                    return PaymentOperationStatus.Pending;
                // Yields one transaction for the full invoice amount, keyed by the service's
                // transaction id, with that id in the receipt text. Any status not listed above
                // counts as Failed.
                case "PAID":
                    payments = new List<PaymentTransaction>()
                    {
                        new PaymentTransaction(invoice, invoice.SourceData["invoiceId"].ToString(), Type, Id, dateTimeSource.NowUnsafe, invoice.Amount)
                        {
							Receipt = $"Идентификатор Mkassa\t{invoice.SourceData["invoiceId"]}",
                        }
                    };
                    return PaymentOperationStatus.Success;
                default:
                    return PaymentOperationStatus.Failed;
            }
        }

        /// <summary>
        /// Sends a PUT without a body to the cancel route. Failures are only logged, so cancelling
        /// never throws.
        /// </summary>
        public override void ExecuteCancelRequest(Invoice invoice)
        {
            try
            {
                ExecuteRequest($"partners/transactions/{invoice.SourceData["invoiceId"]}/cancel/", null, method: "PUT", log: true, doNotAuth: isEmptyLogin);
            }
            catch (Exception e)
            {
                Log(e);
            }
        }
    }
}
