/*
 * Runs each job of the running integrations end to end and checks both the integration's answer
 * and what the fiscal module recorded. The RKeeper test creates an order on the RKeeper server,
 * asks for a QR invoice, polls until the paid transaction is offered to the till and then confirms
 * it. The MoySklad tests open and close shifts, sell and return, and look up the fiscal document
 * named in each reply through the module's reports store. The Belvaza tests push commands through
 * the cloud server and read back what the integration sent it. The fixture is shared, so tests
 * that need a shift state set it first.
 */
using FiscalCore.Core.Reports;
using Newtonsoft.Json.Linq;
using Xunit;
using static IntegrationTests.IntegrationService;

namespace IntegrationTests
{
    /// <summary>One test per job of the integrations the running service started.</summary>
    [Collection("integrations")]
    public class IntegrationJobTests
    {
        private readonly IntegrationService service;

        public IntegrationJobTests(IntegrationService service)
        {
            this.service = service;
        }

        [Fact]
        public void RKeeper_QR_invoice_once_paid_is_saved_as_prepay_and_closes_the_order_on_the_RKeeper_server()
        {
            // The order's total of 15050 is in minor units and matches the 150.50 the QR request
            // asks for; the guid is braced and upper case, so it is escaped in URLs.
            string guid = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}", station = "3";
            Assert.Equal(200, Send(HttpMethod.Post, $"http://127.0.0.1:{service.RKeeperServerPort}/control/orders", new JObject { ["guid"] = guid, ["total"] = 15050, ["station"] = station }).Item1);
            string rkeeper = $"http://127.0.0.1:{service.RKeeperPort}/rkeeper/";

            var (status, qr) = Send(HttpMethod.Get, rkeeper + $"qr?amount=150.50&paymentSystem={PAYMENT_SYSTEM}&paymentId=12&paymentReason=3&stationId={station}&employeeId=5&orderId={Uri.EscapeDataString(guid)}");
            Assert.True(status == 200 && qr.Length > 0, qr);

            // The payment service polls the provider in the background; the RKeeper till polls the integration.
            string next = "";
            // Up to 90 polls, the first at once and then one a second; an empty body means no
            // completed transaction yet, as the check at the end shows.
            for (int i = 0; next.Length == 0 && i < 90; i++)
            {
                Thread.Sleep(i == 0 ? 0 : 1000);
                next = Send(HttpMethod.Get, rkeeper + "get_next_complete_transaction?stationId=" + station).Item2;
            }
            // Fields are separated by semicolons: field 0 is the id the till confirms below, and
            // fields 1 to 3 carry the order with its amount, a 1 and the total in minor units.
            string[] transaction = next.Split(';');
            Assert.Equal(new[] { guid + "_150.50", "1", "15050" }, transaction.Skip(1).Take(3));

            var order = (JObject)Get(service.RKeeperServerPort, "control/orders/" + Uri.EscapeDataString(guid));
            Assert.True((bool)order["closed"], order.ToString());
            Assert.Equal(15050L, (long)order["paid"]);
            var prepay = (JObject)order["prepays"].Single();
            // The prepay carries the QR request's paymentId, paymentReason, stationId and
            // employeeId as its currency, reason, station and employee.
            Assert.Equal(("12", "3", station, "5"), ((string)prepay["currency"], (string)prepay["reason"], (string)prepay["station"], (string)prepay["employee"]));
            // The RKeeper server's last request came from the configured user, so the integration
            // used its login.
            Assert.Equal(RKEEPER_USER, (string)Get(service.RKeeperServerPort, "control/requests").Last()["user"]);

            // The till confirms it has taken the transaction: it is not offered again.
            Assert.Equal(200, Send(HttpMethod.Get, rkeeper + "complete_transaction?id=" + transaction[0]).Item1);
            Assert.Equal("", Send(HttpMethod.Get, rkeeper + "get_next_complete_transaction?stationId=" + station).Item2);
        }

        [Fact]
        public void MoySklad_shift_open_is_fiscalised_and_answered_with_the_opening_report()
        {
            // A closed shift first, so that openshift has something to open.
            service.Shift(false);
            JObject reply = service.MoySkladOk("openshift", new JObject { ["cashier"] = Cashier });
            Assert.True(service.Module.GetState().ShiftOpened);
            Assert.Equal(service.Module.GetState().ShiftNumber.ToString(), (string)reply["shiftNumber"]);
        }

        [Fact]
        public void MoySklad_sale_is_fiscalised_and_answered_with_its_receipt()
        {
            service.Shift(true);
            JObject reply = service.MoySkladOk("retaildemand", Demand("sale-" + Guid.NewGuid()));
            // MoySkladOk has already checked that fiscalDocNumber is the module's last document;
            // it is used here to load that document.
            var document = service.Module.ReportsDbHandler.GetDocumentByDocId(ulong.Parse((string)reply["fiscalDocNumber"]));
            // The whole payment of the demand, 18000 in minor units, was cash, so the amount and
            // cash amount are equal.
            Assert.Equal((18000, 18000), ((int)document.Amount, (int)document.CashAmount));
        }

        /// <summary>Returns one item of the sale for 90.00 cash; the return's fiscal document.</summary>
        private HistoricalDocument ReturnOneItem(string sale)
        {
            // A copy of the demand under a new id, linked to the sale through demand.meta.id, with
            // quantity 1 and a cash sum of 9000.
            JObject refund = Demand("return-" + Guid.NewGuid());
            refund["demand"] = new JObject { ["meta"] = new JObject { ["id"] = sale } };
            refund["positions"][0]["quantity"] = 1;
            refund["payments"]["cashSum"] = 9000;
            JObject reply = service.MoySkladOk("retailsalesreturn", refund);
            return service.Module.ReportsDbHandler.GetDocumentByDocId(ulong.Parse((string)reply["fiscalDocNumber"]));
        }

        [Fact]
        public void MoySklad_return_is_fiscalised_against_the_sale_it_names()
        {
            service.Shift(true);
            string sale = "sale-" + Guid.NewGuid();
            JObject saleReply = service.MoySkladOk("retaildemand", Demand(sale));

            var document = ReturnOneItem(sale);
            Assert.Equal(9000, (int)document.Amount);
            // The return's bill names the sale's fiscal memory and document numbers as its source.
            Assert.Equal(((string)saleReply["fnNumber"], (string)saleReply["fiscalDocNumber"]), ((string)document.Bill["sourceFMNumber"], (string)document.Bill["sourceFDNumber"]));
        }

        [Fact]
        public void MoySklad_sale_sent_again_with_a_new_moment_is_answered_and_its_return_names_the_latest_receipt()
        {
            service.Shift(true);
            string sale = "sale-" + Guid.NewGuid();
            service.MoySkladOk("retaildemand", Demand(sale));
            JObject edited = Demand(sale);
            // Same id but a new moment, so it is not a repeat: it is fiscalised again as a second
            // receipt.
            edited["moment"] = "2026-12-14 10:05:00";
            JObject second = service.MoySkladOk("retaildemand", edited);

            var document = ReturnOneItem(sale);
            // The return names the later receipt, not the first one.
            Assert.Equal((string)second["fiscalDocNumber"], (string)document.Bill["sourceFDNumber"]);
        }

        [Fact]
        public void MoySklad_shift_close_is_fiscalised_and_answered_with_the_Z_report_totals()
        {
            service.Shift(true);
            service.MoySkladOk("retaildemand", Demand("sale-" + Guid.NewGuid()));
            JObject reply = service.MoySkladOk("closeshift", new JObject { ["cashier"] = Cashier });
            Assert.False(service.Module.GetState().ShiftOpened);
            // At least, not exactly: the counters cover the whole shift, and earlier tests on the
            // shared service may have added to it.
            Assert.True((int)reply["chequesTotal"] >= 1 && (int)reply["fiscalDocsTotal"] >= 2, reply.ToString());
        }

        [Fact]
        public void Belvaza_pushed_receipt_is_fiscalised_and_acknowledged_with_its_reply()
        {
            JObject result = service.Push(new JObject { ["type"] = "openAndCloseRec", ["localId"] = "L1", ["data"] = Receipt() });
            Assert.True((bool)result["handled"]);
            JObject response = (JObject)result["response"];
            // The localId given in the push comes back unchanged in the response, next to the
            // command name and a zero status.
            Assert.Equal(("openAndCloseRec", "L1", 0), ((string)response["command"], (string)response["localId"], (int)response["data"]["status"]));
            Assert.Equal(service.Module.LastFdNumber, (uint)response["data"]["fdNumber"]);
        }

        [Fact]
        public void Belvaza_relays_MoySklad_messages_both_ways()
        {
            // MoySklad logs in to its server through the cloud, signed with its (empty) password.
            var sent = ((JArray)Get(service.BelvazaPort, "control/messages")).First(m => (string)m["type"] == "integrationMessage");
            var login = sent["message"];
            // Among the messages the cloud server recorded, the first integration message is
            // MoySklad's login for the configured store, with a valid signature.
            Assert.Equal(("Moy_Sklad", "login", STORE, true), ((string)login["integrationId"], (string)login["data"]["type"], (string)login["data"]["storeId"], (bool)sent["hashValid"]));

            service.Shift(true);
            JObject result = service.Push(new JObject
            {
                ["type"] = "integrationMessage",
                ["data"] = new JObject { ["integrationId"] = MOY_SKLAD, ["type"] = "retaildemand", ["data"] = Demand("sale-" + Guid.NewGuid()) },
            });
            // The cloud passes the demand to the MoySklad integration by its id, and the reply
            // carries the new receipt's document number.
            Assert.Equal(service.Module.LastFdNumber.ToString(), (string)result["response"]["data"]["fiscalDocNumber"]);
        }
    }
}
