/*
 * Checks that a status query for a QR invoice whose reply has an empty payment list ends Pending,
 * with no payments returned. A stub message handler answers every HTTP call with one fixed JSON
 * body, so the API runs without any network. One silent object serves as both logger and clock.
 */
using System.Net;
using System.Text;
using Commons.Payments;
using Commons.Payments.ODengi;
using Commons.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FiscalTests.Commons
{
    /// <summary>A status reply without a top-level status is decided from its payment list.</summary>
    public class ODengiApiTests
    {
        /// <summary>Answers every request with an invoice that has no payments yet.</summary>
        private class NoPayments : HttpMessageHandler
        {
            /// <summary>
            /// Both the synchronous and the asynchronous send are overridden so the same canned
            /// reply comes back whichever path HttpClient takes.
            /// </summary>
            protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken token) =>
                new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"data\":{\"invoice_id\":\"7\",\"payments\":[]}}", Encoding.UTF8, "application/json") };

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => Task.FromResult(Send(request, token));
        }

        /// <summary>
        /// One instance implements both interfaces and is passed in twice, as logger and as time
        /// source.
        /// </summary>
        private class Quiet : ILogger, IDateTimeSource
        {
            public void Log(string message) { }
            public void Log(string tag, string message) { }
            public void Log(Exception exception) { }
            public void Log(string tag, Exception exception) { }
            public void LogError(string tag, string message) { }
            public DateTime Now => DateTime.Now;
            public DateTime NowUnsafe => DateTime.Now;
        }

        [Fact]
        public void OpenAmountInvoiceWithNoPaymentsStaysPending()
        {
            var quiet = new Quiet();
            // The service URL points at loopback, but the stub handler answers before anything
            // leaves the process.
            var api = new ODengiApi(new JObject { ["login"] = "sid", ["password"] = "key", ["serviceUrl"] = "http://127.0.0.1/" },
                quiet, new HttpClient(new NoPayments()), quiet, "odengi", "odengi", "О-Деньги");
            // The amount is zero, which the test name treats as an open amount.
            var invoice = new Invoice("test", "odengi", new InvoiceItem[0], DateTime.Now, 0m);
            // The invoice id matches the invoice_id in the stub's reply.
            invoice.SourceData["invoiceId"] = "7";

            // The second out value is discarded; only the status and the empty payment list are
            // checked.
            Assert.Equal(PaymentOperationStatus.Pending, api.GetQrStatus(invoice, out var payments, out _));
            Assert.Empty(payments);
        }
    }
}
