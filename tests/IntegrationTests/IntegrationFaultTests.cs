/*
 * Checks that each way the integrations refuse a request leaves the fiscal module's last document
 * number where it was: MoySklad answers HTTP 500 with the reason, RKeeper refuses a QR invoice,
 * and Belvaza acknowledges a bad or repeated push without a new receipt. All tests share one
 * running service through the "integrations" collection, so the shift state and integration
 * settings carry from test to test; each test therefore sets the shift itself first. The settings
 * tests restart the integrations and then wait until Belvaza has subscribed again, so later tests
 * find them running.
 */
using System.Net;
using System.Text;
using Commons.Utils;
using Newtonsoft.Json.Linq;
using Xunit;
using static IntegrationTests.IntegrationService;

namespace IntegrationTests
{
    /// <summary>The refusals the integrations check: none of them leaves a fiscal document behind.</summary>
    [Collection("integrations")]
    public class IntegrationFaultTests
    {
        private readonly IntegrationService service;

        public IntegrationFaultTests(IntegrationService service)
        {
            this.service = service;
        }

        /// <summary>
        /// Reads the last document number before the call and compares it afterwards, so a refusal
        /// that still fiscalised something fails here even though its status and message were
        /// right.
        /// </summary>
        private void Refused(string operation, JObject body, string message)
        {
            uint fd = service.Module.LastFdNumber;
            var (status, text) = service.MoySklad(operation, body);
            Assert.Equal(500, status);
            Assert.Contains(message, text);
            Assert.Equal(fd, service.Module.LastFdNumber);
        }

        [Fact]
        public void MoySklad_shift_command_that_finds_the_shift_so_already_is_refused_with_the_reason()
        {
            // Shift closes only when the shift is open, so the close command is sure to meet a
            // closed shift.
            service.Shift(false);
            Refused("closeshift", new JObject { ["cashier"] = Cashier }, "Смена не открыта");
            service.Shift(true);
            Refused("openshift", new JObject { ["cashier"] = Cashier }, "Смена уже открыта");
        }

        [Fact]
        public void Bad_requests_are_refused_without_a_receipt()
        {
            service.Shift(true);
            // Taken once before all three refusals; the final check against it also covers the
            // RKeeper refusal, which has no document check of its own.
            uint fd = service.Module.LastFdNumber;
            // MoySklad: a document of another store, and prices without VAT.
            Refused("retaildemand", Demand("sale-" + Guid.NewGuid(), "store-2"), "Документ не относится к этому магазину");
            // A new id for each demand, because a demand with an id and moment the service has
            // already answered gets the first reply back instead of being checked.
            JObject noVat = Demand("sale-" + Guid.NewGuid());
            noVat["vatIncluded"] = false;
            Refused("retaildemand", noVat, "НДС не включенным");

            // RKeeper: a QR invoice of a payment system the module does not have.
            var (status, text) = Send(HttpMethod.Get, $"http://127.0.0.1:{service.RKeeperPort}/rkeeper/qr?amount=20&paymentSystem=nope&stationId=1&orderId=X");
            // Status and body are asserted together so that a failure message shows both.
            Assert.True(status == 500 && text.Contains("Неизвестная платежная система nope"), status + " " + text);

            // Belvaza: a receipt without payments comes back as the service's error, acknowledged.
            JObject receipt = Receipt();
            receipt.Remove("payItems");
            JObject result = service.Push(new JObject { ["type"] = "openAndCloseRec", ["data"] = receipt });
            // Belvaza reports the failure inside the acknowledged response's data status rather
            // than as an HTTP error, so handled is still true.
            Assert.True((bool)result["handled"]);
            Assert.NotEqual(0, (int)result["response"]["data"]["status"]);
            Assert.Equal(fd, service.Module.LastFdNumber);
        }

        [Fact]
        public void Disabled_integration_is_not_started_and_a_message_for_it_is_refused()
        {
            Assert.False(Listening(service.DisabledPort));
            JObject result = service.Push(new JObject
            {
                ["type"] = "integrationMessage",
                ["data"] = new JObject { ["integrationId"] = DISABLED, ["type"] = "openshift", ["data"] = new JObject() },
            });
            JObject data = (JObject)result["response"]["data"];
            // A message for an integration that is configured but disabled gets a configuration
            // error naming that integration.
            Assert.Equal((int)FiscalErrorEnum.CONFIGURATION_ERROR, (int)data["status"]);
            Assert.Contains(DISABLED + " не найдена", (string)data["errorMessage"]);
        }

        [Fact]
        public void Settings_change_after_a_wrong_Belvaza_address_answers_and_the_corrected_one_connects()
        {
            // Settings change only with the shift closed.
            service.Shift(false);
            // Port 1 gives Belvaza an address it cannot reach; the loop then waits, up to 100
            // polls of 100 ms, until the cloud server lists no subscribed terminal.
            service.SetIntegrations("ws://127.0.0.1:1/");
            for (int i = 0; Get(service.BelvazaPort, "control/terminals").HasValues; i++)
            {
                Assert.True(i < 100, "the old Belvaza connection stayed open");
                Thread.Sleep(100);
            }
            // The integration is now retrying to connect when its settings change again.
            Thread.Sleep(1500);
            // Run on a task with a 30 s limit so that a settings change that blocks on the
            // retrying integration fails the test instead of hanging it.
            Assert.True(Task.Run(() => service.SetIntegrations($"ws://127.0.0.1:{service.BelvazaPort}/subscriptions/")).Wait(TimeSpan.FromSeconds(30)),
                "the settings change did not answer");
            for (int i = 0; !Get(service.BelvazaPort, "control/terminals").HasValues; i++)
            {
                Assert.True(i < 100, "the corrected Belvaza integration did not connect");
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void Settings_change_while_a_paid_invoice_is_handed_to_RKeeper_returns_and_the_integrations_start()
        {
            service.Shift(false);
            string belvaza = $"ws://127.0.0.1:{service.BelvazaPort}/subscriptions/";
            // An RKeeper server that holds its answer for this order: the payment thread's finish callback
            // waits in it. Other orders handed on meanwhile are answered at once.
            int port = FreePort();
            using var rkeeperServer = new HttpListener();
            rkeeperServer.Prefixes.Add($"http://127.0.0.1:{port}/");
            rkeeperServer.Start();
            var saveOrder = new TaskCompletionSource<HttpListenerResponse>();
            Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext context = rkeeperServer.GetContext();
                    // Only the order whose id is held, the one the QR request below names, has its
                    // response parked in saveOrder; every other request is answered at once.
                    if (new StreamReader(context.Request.InputStream).ReadToEnd().Contains("guid=\"held\""))
                        saveOrder.SetResult(context.Response);
                    else
                        AnswerOk(context.Response);
                }
            });
            service.SetIntegrations(belvaza, $"http://127.0.0.1:{port}/rk7api/v0/xmlinterface.xml");
            WaitListening(service.RKeeperPort);
            // The payments process pays the invoice on its own, and the integration then hands the
            // paid order to the listener above, which does not answer.
            var (status, qr) = Send(HttpMethod.Get, $"http://127.0.0.1:{service.RKeeperPort}/rkeeper/qr?amount=10&paymentSystem={PAYMENT_SYSTEM}&paymentId=1&paymentReason=1&stationId=1&employeeId=1&orderId=held");
            Assert.True(status == 200, qr);
            Assert.True(saveOrder.Task.Wait(TimeSpan.FromSeconds(90)), "the paid invoice was not handed to RKeeper");

            // The module restarts while the callback runs; once answered, the callback uses the module.
            Task restart = Task.Run(() => service.SetIntegrations(belvaza));
            // The pause lets the restart begin while the payment callback is still waiting for its
            // answer.
            Thread.Sleep(1000);
            AnswerOk(saveOrder.Task.Result);
            // The restart has to return within 30 s of the callback being answered, and the
            // integrations must start again.
            Assert.True(restart.Wait(TimeSpan.FromSeconds(30)), "the restart did not return");
            service.WaitIntegrations();
        }

        /// <summary>
        /// The minimal Ok result RKeeper's XML interface gives; the false argument makes Close send
        /// the bytes without blocking.
        /// </summary>
        private static void AnswerOk(HttpListenerResponse response) => response.Close(Encoding.UTF8.GetBytes("<RK7QueryResult Status=\"Ok\"/>"), false);

        [Fact]
        public void Duplicate_receipts_are_answered_without_a_second_document()
        {
            service.Shift(true);
            // MoySklad sends the same document again (same id and moment): the first reply comes back.
            JObject demand = Demand("sale-" + Guid.NewGuid());
            JObject first = service.MoySkladOk("retaildemand", demand);
            uint fd = service.Module.LastFdNumber;
            var (status, again) = service.MoySklad("retaildemand", demand);
            Assert.Equal(200, status);
            // Both replies go through Parse, which keeps dates as text and fractions as decimals,
            // so the string comparison checks that the reply is the same, not just equivalent.
            Assert.Equal(first.ToString(), Parse(again).ToString());
            Assert.Equal(fd, service.Module.LastFdNumber);

            // The cloud delivers a command again under the id the service has handled: only acknowledged.
            JObject command = new JObject { ["type"] = "openAndCloseRec", ["data"] = Receipt() };
            // The first push has the cloud server assign an id; sending the command again under
            // that id is what a redelivery looks like.
            long id = (long)service.Push(command)["id"];
            fd = service.Module.LastFdNumber;
            command["id"] = id;
            JObject result = service.Push(command);
            // Push has already checked that the id was acknowledged; handled false and a null
            // response show that the command was not run a second time.
            Assert.False((bool)result["handled"]);
            Assert.Equal(JTokenType.Null, result["response"].Type);
            Assert.Equal(fd, service.Module.LastFdNumber);
        }
    }
}
