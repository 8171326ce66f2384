//Документация: https://docs.finik.kg/
using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Commons.Payments.Finik
{
    /// <summary>
    /// Talks to a payment gateway's GraphQL endpoint. CreateQR posts a CreateItem mutation and
    /// copies the returned id and QR code into the invoice, while status polling and cancellation
    /// do no network work.
    /// </summary>
    public class FinikApi : BasePaymentApi
    {
        /// <summary>
        /// Sent as the x-api-key header on every request; accountId goes into each created item's
        /// account.id.
        /// </summary>
        private readonly string apiKey;
        private readonly string accountId;
        private readonly Uri apiUrl = new Uri("https://api.paymentsgateway.averspay.kg/graphql");

        public FinikApi(JObject config, ILogger logger, HttpClient httpClient, IDateTimeSource dateTimeSource, string type, string id, string title) : base(logger, httpClient, dateTimeSource, type, id, title)
        {
            apiKey = config.getString("apiKey");
            accountId = config.getString("accountId");
            if (config.ContainsKey("apiUrl"))
            {
                apiUrl = new Uri(config.getString("apiUrl"));
            }

            // HttpClient.Timeout throws once the client has started sending requests, so a shared
            // client that was already used keeps its own timeout and the error is ignored.
            try
            {
                httpClient.Timeout = TimeSpan.FromSeconds(15);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Posts one GraphQL operation and returns its data object. When log is false the request
        /// goes to the console instead of the logger, but the response is always logged through
        /// ToLog. Every failure leaves as a FiscalCoreException.
        /// </summary>
        private JObject ExecuteRequest(string query, string operationName, JObject variables, bool log = true)
        {
            try
            {
                if (log)
                {
                    if (variables == null)
                    {
                        Log(operationName);
                    }
                    else
                    {
                        Log(operationName + ": " + ToLog(variables));
                    }
                }
                else
                {
                    if (variables == null)
                    {
                        Console.WriteLine(operationName);
                    }
                    else
                    {
                        Console.WriteLine(operationName + ": " + ToLog(variables));
                    }
                }

                using HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, apiUrl);
                message.Headers.Add("x-api-key", apiKey);
                message.Headers.Accept.Add(MediaTypeWithQualityHeaderValue.Parse("application/graphql-response+json"));
                JObject body = new JObject
                {
                    ["query"] = query,
                    ["operationName"] = operationName,
                    ["variables"] = variables ?? new JObject(),
                };

                message.Content = new StringContent(body.ToString(), System.Text.Encoding.UTF8, "application/json");
                using HttpResponseMessage response = httpClient.Send(message);
                JObject obj = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                Log("Response: " + ToLog(obj));

                // Only the first entry of the errors array is checked. If it is missing or has no
                // message, the data object is still returned.
                if (obj.TryGetValue("errors", out var error))
                {
                    var first = error.FirstOrDefault();
                    if (first != null)
                    {
                        string errorMessage = first["message"]?.ToString();
                        if (!string.IsNullOrEmpty(errorMessage))
                        {
                            throw new FiscalCoreException(FiscalErrorEnum.FISCAL_CORE_ERROR, errorMessage);
                        }
                    }
                }
                
                return obj.Value<JObject>("data");
            }
            catch (Exception exception)
            {
                exception = exception.WalkError();
                Log(exception);
                // HttpClient raises TaskCanceledException when the 15 second timeout passes, so
                // that case becomes a fixed "not responding" message; other errors keep their
                // text.
                string message = exception is TaskCanceledException
                                     ? "Платёжный сервис не отвечает"
                                     : exception.Message;

                throw new FiscalCoreException(FiscalErrorEnum.FISCAL_CORE_ERROR, message);
            }
        }

        /// <summary>
        /// Returns compact one-line JSON, or null for null input. It filters a deep copy, so the
        /// object passed in keeps its real values.
        /// </summary>
        public string ToLog(JObject data)
        {
            if (data != null)
            {
                data = (JObject)data.DeepClone();
                FilterLog(data);
            }

            return data?.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Recursively replaces every property named image in nested objects with a placeholder,
        /// which keeps the QR image out of the logs. Objects inside arrays are not visited.
        /// </summary>
        public void FilterLog(JObject data)
        {
            foreach (JProperty prop in data.Properties())
            {
                if (prop.Value is JObject obj)
                {
                    FilterLog(obj);
                }
                else
                {
                    if (prop.Name == "image")
                    {
                        data[prop.Name] = "----";
                    }
                }
            }
        }
        
        private const string CREATE_QR_MUTATION = @"mutation CreateItem($input: CreateItemInput!) {
                createItem(input: $input) {
                  callbackUrl
                  fixedAmount
                  id
                  name_en
                  qrCode {
                    url
                    image
                  }
                  requestId
                  status
                  maxAvailableQuantity
                }
              }";

        /// <summary>
        /// Precondition: the inherited callbackUrl must be set before this is called, otherwise the
        /// call fails with INTERNAL_ERROR.
        /// </summary>
        public override void CreateQR(Invoice invoice)
        {
            if (string.IsNullOrEmpty(callbackUrl))
            {
                throw new FiscalCoreException(FiscalErrorEnum.INTERNAL_ERROR, "Callback URL not set");
            }

            try
            {
                // Creates one item per invoice with a fixed amount, at most one purchase, and the
                // invoice id as requestId. The name is the first item's name, else the
                // description, else a label built from the invoice id.
                JObject createInput = new JObject
				{
					["account"] = new JObject { ["id"] = accountId },
					["callbackUrl"] = callbackUrl,
					["requiredFields"] = new JArray(),
					["fixedAmount"] = invoice.Amount,
					["name_en"] = invoice.Items.FirstOrDefault()?.Name ?? invoice.Description ?? $"Инвойс {invoice.Id}",
					["maxAvailableQuantity"] = 1,
					["requestId"] = invoice.Id.ToString(),
					["status"] = "ENABLED"
				};
                JObject variables = new JObject { ["input"] = createInput };

                JObject data = ExecuteRequest(CREATE_QR_MUTATION, "CreateItem", variables);
                data = data.getObject("createItem");

                // The gateway's item id is stored under invoiceId and also recorded as the
                // transaction id; the QR link goes to Qr and the image to BitmapQr.
                invoice.SourceData["invoiceId"] = data.getString("id");
                JObject qr = data.getObject("qrCode");
                invoice.Qr = qr.getString("url");
                invoice.BitmapQr = qr.getString("image");
                invoice.AddTransaction(data.getString("id"), Type, Type, dateTimeSource.Now, null);
            }
            catch (Exception e)
            {
                // Rewrapping keeps only the original message, so everything from this method
                // surfaces as FISCAL_CORE_ERROR.
                throw new FiscalCoreException(FiscalErrorEnum.FISCAL_CORE_ERROR, e.Message);
            }
        }

        /// <summary>
        /// Payments are reported only by callback, so polling finds nothing new.
        /// </summary>
        public override PaymentOperationStatus GetQrStatus(Invoice invoice, out List<PaymentTransaction> payments, out JObject statusResponse)
        {
            // Returns Pending with an empty list and no response every time, so polling never
            // completes an invoice.
            payments = new List<PaymentTransaction>();
            statusResponse = null;
            return PaymentOperationStatus.Pending;
        }

        /// <summary>
        /// Sends no request, leaving the item created by CreateQR unchanged.
        /// </summary>
        public override void ExecuteCancelRequest(Invoice invoice)
        {
        }
    }
}
