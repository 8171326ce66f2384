/*
 * Abstract base for payment integrations. Subclasses implement QR creation, status polling and
 * cancellation for an Invoice. The base holds the shared HttpClient, logger and time source, and
 * tags every log entry with Id. The callback URL is set after construction through SetCallback,
 * and Dispose forwards to the DisposeInternal hook.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;
using System.Net.Http;

namespace Commons.Payments
{

    public abstract class BasePaymentApi : IDisposable
    {
        protected readonly HttpClient httpClient;
        protected readonly ILogger logger;
        protected readonly IDateTimeSource dateTimeSource;
        /// <summary>
        /// Stays null until SetCallback is called.
        /// </summary>
        protected string callbackUrl;

        public abstract void CreateQR(Invoice invoice);
        /// <summary>
        /// Returns the status and also hands back, through out parameters, the transactions found
        /// and the response as a JObject.
        /// </summary>
        public abstract PaymentOperationStatus GetQrStatus(Invoice invoice, out List<PaymentTransaction> payments, out JObject statusResponse);
        public abstract void ExecuteCancelRequest(Invoice invoice);
        public BasePaymentApi(ILogger logger, HttpClient httpClient, IDateTimeSource dateTimeSource, string type, string id, string title)
        {
            Type = type;
            Id = id;
            Title = title;
            this.logger = logger;
            this.httpClient = httpClient;
            this.dateTimeSource = dateTimeSource;
        }
        public string Type { get; }
        public string Id { get; }
        public string Title { get; }

        public void SetCallback(string callbackUrl)
        {
            this.callbackUrl = callbackUrl;
        }

        protected void Log(string message)
        {
            logger.Log(Id, message);
        }

        protected void LogError(string error)
        {
            logger.LogError(Id, error);
        }

        protected void Log(Exception ex)
        {
            logger.Log(Id, ex);
        }

        protected virtual void DisposeInternal()
        {
        }

        /// <summary>
        /// Subclasses release their own resources by overriding DisposeInternal, since the base
        /// does nothing else on Dispose.
        /// </summary>
        public void Dispose() => DisposeInternal();
    }
}
