/*
 * Sends signed JSON commands to a single endpoint of a payment service to create invoices with QR
 * links, poll payments and cancel invoices. Each command carries cmd, version, sid (the login), a
 * timestamp, lang and a data object. GetHash signs that envelope with HMAC-MD5 keyed by the
 * password before hash is added. ExecuteRequest returns the response's data object and turns HTTP
 * errors, data.error entries and transport failures into FiscalCoreException. ValidateTransaction
 * checks an incoming callback's signature, which GetWebHash builds from a separate fixed field
 * string.
 */
using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Commons.Payments.ODengi
{
	//http://release.testsystem46.kg/documentation/inventory
    public class ODengiApi : BasePaymentApi
    {
        private readonly string login;
        private readonly string password;
        /// <summary>
        /// Payment item statuses that keep GetQrStatus at Pending while the approved items do not
        /// yet cover the invoice.
        /// </summary>
        private readonly HashSet<string> pendingStatuses = new HashSet<string>() { "PROCESSING", "1", "4", "6", "8", "9" };
        private readonly Uri serviceUrl = new Uri("https://api.dengi.kg/api/json/json.php");

        public ODengiApi(JObject config, ILogger logger, HttpClient client, IDateTimeSource dateTimeSource, string type, string id, string title) : base(logger, client, dateTimeSource, type, id, title)
        {
            login = config.getString("login");
            password = config.getString("password");
            if (config.ContainsKey("serviceUrl"))
            {
                serviceUrl = new Uri(config.getString("serviceUrl"));
            }

            // HttpClient.Timeout cannot be changed after a shared client has sent requests, so
            // that error is ignored and the existing timeout stays.
            try
            {
                httpClient.Timeout = TimeSpan.FromSeconds(15);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Posts the request, or uses GET when it is null, and returns response.data. A non-200
        /// code throws with the body's message, and a data object containing error throws with its
        /// desc.
        /// </summary>
        private JObject ExecuteRequest(JObject request, bool log = true)
        {
            try
            {
                if (log)
                {
                    Log(ToLog(request) ?? "");
                }

                using HttpRequestMessage message = request == null
                    ? new HttpRequestMessage(HttpMethod.Get, serviceUrl)
                    : new HttpRequestMessage(HttpMethod.Post, serviceUrl);
                if (request != null)
                {
                    message.Content = new StringContent(request.ToString(), Encoding.UTF8, "application/json");
                }

                using HttpResponseMessage response = httpClient.Send(message);
                JObject obj = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    if (log)
                    {
                        Log(ToLog(obj));
                    }
                }
                else
                {
                    Log(ToLog(obj));
                    throw new FiscalCoreException(FiscalErrorEnum.FISCAL_CORE_ERROR, obj.getString("message"));
                }

                JObject getObject = obj.getObject("data");
                if (getObject.ContainsKey("error"))
                {
					throw new FiscalCoreException(FiscalErrorEnum.FISCAL_CORE_ERROR, getObject.getString("desc"));
                }

                return getObject;
            }
            catch (Exception exception)
            {
                exception = exception.WalkError();
                Log(exception);
                // A TaskCanceledException, which HttpClient raises on timeout, becomes a fixed
                // "service not responding" message.
                string message = exception is TaskCanceledException
                                     ? "Платёжный сервис не отвечает"
                                     : exception.Message;

                // Keeps the title prefix from being added twice when the message already carries
                // it.
                if (!message.StartsWith("Ответ " + (Title)))
                {
                    message = $"Ответ {Title}: {message}";
                }

                throw new FiscalCoreException(FiscalErrorEnum.FISCAL_CORE_ERROR, message);
            }
        }

        private string ToLog(JObject data)
        {
            return data.ToString(Formatting.None);
        }

        /// <summary>
        /// Returns lowercase hex HMAC-MD5 of the compact JSON, 32 characters for the 16-byte
        /// digest. Escaped slashes are turned back into plain ones first, so the signed text has no
        /// backslash before any slash.
        /// </summary>
        private string GetHash(JObject data)
        {
            using HMACMD5 hmac = new HMACMD5(Encoding.UTF8.GetBytes(password));
            byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(data.ToString(Formatting.None).Replace("\\/", "/")));
            StringBuilder builder = new StringBuilder();
            foreach (var b in hash)
            {
                builder.Append(b.ToString("x2"));
            }

            return builder.ToString();
        }

        private string GetWebHash(JObject data)
        {
            using HMACMD5 hmac = new HMACMD5(Encoding.UTF8.GetBytes(password));
            // The callback signature covers eight fields in a fixed order joined by ':::'. For
            // example, trans_id T1, status_pay 1, site_id S, order_id O, amount 500, currency KGS,
            // mktime M and test 0 give T1:::1:::S:::O:::500:::KGS:::M:::0.
            string signString = $"{data.getString("trans_id")}:::{data.getInt("status_pay")}:::{data.getString("site_id")}:::{data.getString("order_id")}:::{data.getInt("amount")}:::{data.getString("currency")}:::{data.getString("mktime")}:::{data.getInt("test")}";
            var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(signString));
            StringBuilder builder = new StringBuilder();
            foreach (var b in hash)
            {
                builder.Append(b.ToString("x2"));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Divides by 100; for example, 12550 becomes 125.50.
        /// </summary>
        public decimal GetAmount(decimal amount)
        {
            return amount / 100;
        }

        public override void CreateQR(Invoice invoice)
        {
            // Description is the only field checked before sending.
            if (string.IsNullOrEmpty(invoice.Description))
            {
				//всю остальную валидацию выполняем на бэке
                throw new FiscalCoreException(FiscalErrorEnum.FISCAL_CORE_ERROR, "Missing required parameter: description");
            }

            // A zero or negative amount is sent as null instead of a number.
            JObject data = new JObject
            {
                ["order_id"] = invoice.OrderId,
                ["desc"] = invoice.Description,
                ["amount"] = invoice.Amount <= 0 ? null : (long)invoice.AmountInt,
                ["currency"] = "KGS",
                ["test"] = 0,
                ["transtype"] = null,
                ["long_term"] = 0,
                ["user_to"] = null,
                ["date_start_push"] = null,
                ["count_push"] = null,
                ["send_push"] = 1,
                ["send_sms"] = 1,
                ["fields_other"] = "",
            };
            // Reusable invoices are marked long_term and given the invoice's callback URL. One-off
            // invoices get an expiry TtlInSeconds from now; for example, created at 12:00:00 with
            // a TTL of 300, the date_life time is 12:05:00.
            if (invoice.IsReusable)
            {
                data["long_term"] = 1;
                data["result_url"] = invoice.CallbackUrl;
            }
            else
            {
                data["date_life"] = dateTimeSource.Now.AddSeconds(invoice.TtlInSeconds).ToString("yyyy-MM-dd HH:mm:ss");
            }

            JObject request = new JObject
            {
                ["cmd"] = "createInvoice",
                ["version"] = 1005,
                ["sid"] = login,
                ["mktime"] = Helper.toUnixTimestampMks(dateTimeSource.Now).ToString(),
                ["lang"] = "ru",
                ["data"] = data,
            };
            // The hash must be computed last, over the envelope without a hash member. Any field
            // added after this line would not be covered by the signature.
            request["hash"] = GetHash(request);
            JObject response;
            try
            {
                // One immediate retry reuses the same signed request, including the same mktime;
                // the second failure propagates.
                response = ExecuteRequest(request);
            }
            catch
            {
                response = ExecuteRequest(request);
            }

            invoice.SourceData["invoiceId"] = response.getString("invoice_id");
            invoice.Qr = response.getString("qr_url");
        }

        /// <summary>
        /// Compares a callback's hash with GetWebHash, ignoring case, and throws on mismatch. It
        /// removes hash from the caller's object, so that object is changed even when validation
        /// passes.
        /// </summary>
        public void ValidateTransaction(JObject data)
        {
            string hash = data.getString("hash");
            data.Remove("hash");
            string calculateHash = GetWebHash(data);

            if (!hash.Equals(calculateHash, StringComparison.OrdinalIgnoreCase))
            {
				throw new FiscalCoreException(FiscalErrorEnum.FISCAL_CORE_ERROR, "Invalid hash for callback");
            }
        }

        public override PaymentOperationStatus GetQrStatus(Invoice invoice, out List<PaymentTransaction> payments, out JObject statusResponse)
        {
            string status = "PROCESSING";
            payments = new List<PaymentTransaction>();
            JObject response = null;
            try
            {
                JObject request = new JObject
                {
                    ["cmd"] = "statusPayment",
                    ["version"] = 1005,
                    ["sid"] = login,
                    ["mktime"] = Helper.toUnixTimestampMks(dateTimeSource.NowUnsafe).ToString(),
                    ["lang"] = "ru",
					["data"] = new JObject
                    {
                        ["order_id"] = invoice.OrderId,
                        ["invoice_id"] = invoice.SourceData["invoiceId"],
                        ["mark"] = null,
                    },
                };
                request["hash"] = GetHash(request);
                // Pauses half a second before each poll; the request and response are not logged.
                Thread.Sleep(500);

                response = ExecuteRequest(request, false);
                // A top-level status decides the result directly; otherwise the payments list is
                // examined.
                if (response.ContainsKey("status"))
                {
                    status = response.getString("status").ToUpper();
                }
                else
                {
                    // Sums the amounts of items with status APPROVED or 3. For example, against
                    // AmountInt 10000, an approved item of 5000 and an item of 3000 with status 1
                    // total 5000, so the pending item yields PROCESSING. With no pending item, the
                    // first item's status is used.
                    JObject[] items = response.getArray("payments").OfType<JObject>().ToArray();
                    long totalAmount = 0;
                    foreach (JObject obj in items)
                    {
                        string innerStatus = obj.getString("status").ToUpper();
                        if (innerStatus.Equals("APPROVED") || innerStatus.Equals("3"))
                        {
                            totalAmount += long.Parse(obj.getString("amount"));
                        }
                    }

                    if (totalAmount > 0 && totalAmount >= invoice.AmountInt)
                    {
                        status = "APPROVED";
                    }
                    else if (items.Length > 0)
                    {
                        if (items.Any(p => pendingStatuses.Contains(p.getString("status").ToUpper())))
                        {
                            status = "PROCESSING";
                        }
                        else
                        {
                            status = items[0].getString("status").ToUpper();
                        }
                    }
                }
            }
            catch
            {
            }

            statusResponse = response;
            // FAILED or 2 map to Failed. APPROVED adds one transaction for the full amount, keyed
            // by the invoice id. Anything else is Pending.
            switch (status)
            {
                case "FAILED":
                case "2":
                    return PaymentOperationStatus.Failed;
                case "APPROVED":
                    payments.Add(new PaymentTransaction(invoice, invoice.Id.ToString(), Type, Id, dateTimeSource.NowUnsafe, invoice.Amount));
                    return PaymentOperationStatus.Success;
                default:
                    return PaymentOperationStatus.Pending;
            }
        }

        /// <summary>
        /// Sends invoiceCancel for the stored invoice id. Failures are only logged, so cancelling
        /// never throws.
        /// </summary>
        public override void ExecuteCancelRequest(Invoice invoice)
        {
            try
            {
                JObject request = new JObject
                {
                    ["cmd"] = "invoiceCancel",
                    ["version"] = 1005,
                    ["sid"] = login,
                    ["mktime"] = Helper.toUnixTimestampMks(dateTimeSource.Now).ToString(),
                    ["lang"] = "ru",
					["data"] = new JObject
                    {
                        ["invoice_id"] = invoice.SourceData["invoiceId"],
                    },
                };
                request["hash"] = GetHash(request);

                ExecuteRequest(request);
            }
            catch (Exception e)
            {
                Log(e);
            }
        }
    }
}
