/*
 * Builds receipts on the shared registered module and checks item and receipt sums, rounding, tax
 * totals, payment merging and change. The tests also check every refusal Validate gives and how
 * change reaches the section counters. The fixture is shared by the whole collection, so any test
 * that alters module settings restores them in a finally block.
 */
using System.Numerics;
using Commons.Utils;
using FiscalCore.Core.Bills;
using FiscalCore.Core.Commons;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FiscalTests.Core
{
    /// <summary>
    /// A receipt's sums as Bill and BillItem fix them, on the registered Blank module (FFD 100,
    /// VAT flag set, calculation types 1, 2 and 7, tax systems 0 and 1). Sums are in tyiyns.
    /// </summary>
    [Collection("BlankCore")]
    public class BillTests
    {
        /// <summary>
        /// The third constructor argument is the rate in percent; the second is the rate's code,
        /// and the tax sums are grouped by type and code.
        /// </summary>
        private static readonly TaxRate Vat0 = new TaxRate(TaxType.VAT, 0, 0);
        private static readonly TaxRate Vat12 = new TaxRate(TaxType.VAT, 1, 12);
        private static readonly TaxRate St0 = new TaxRate(TaxType.ST, 0, 0);
        private static readonly TaxRate St2 = new TaxRate(TaxType.ST, 3, 2);

        private readonly BlankService service;

        public BillTests(BlankService service)
        {
            this.service = service;
        }

        private Bill NewBill(int recType = 1, byte? taxSystem = null) => new Bill(service.Module, recType, taxSystem);

        /// <summary>
        /// Defaults to the zero VAT and ST rates, calculation type 1 and payment type 0; a null
        /// total lets the item's sum follow from price times quantity.
        /// </summary>
        private static void Add(Bill bill, string price, string count, string total = null, TaxRate vat = null, TaxRate st = null, byte calcType = 1, byte payType = 0, string name = "Товар")
        {
            bill.AddItem("A1", name, price, count, total, vat ?? Vat0, st ?? St0, calcType, payType, null, null, null, null);
        }

        [Fact]
        public void ItemSumsFollowPriceQuantityAndGivenTotal()
        {
            Bill bill = NewBill();
            Add(bill, "100", "3", "250");    // total below price x quantity: a discount
            Add(bill, "100", "2", "250");    // total above it: a markup
            Add(bill, "0.05", "0.5");        // 2.5 tyiyns round away from zero
            Add(bill, "10.005", "1");        // FFD 100 prices are whole tyiyns
            BillItem[] items = bill.Items;

            // 300.00 full becomes 250.00 given; the unit price 25000/3 is cut to 8333 whole
            // tyiyns, so the calculated total is 8333 x 3 = 24999 and the discount is 30000 -
            // 24999 = 5001.
            Assert.Equal((8333m, 24999, 25000, 30000), (items[0].Price, (int)items[0].CalcTotal, (int)items[0].Total, (int)items[0].FullTotal));
            Assert.Equal((5001, 0, 5001), ((int)items[0].Discount, (int)items[0].Markup, (int)items[0].DiscountMarkup));
            // 250.00 over a quantity of 2 gives 12500 per unit, and the 5000 above the full 20000
            // counts as a markup, negative in DiscountMarkup.
            Assert.Equal((12500m, 25000, 20000), (items[1].Price, (int)items[1].CalcTotal, (int)items[1].FullTotal));
            Assert.Equal((0, 5000, -5000), ((int)items[1].Discount, (int)items[1].Markup, (int)items[1].DiscountMarkup));
            // 0.05 x 0.5 is 2.5 tyiyns, rounded up to 3, with no discount left over.
            Assert.Equal((3, 3, 0), ((int)items[2].CalcTotal, (int)items[2].Total, (int)items[2].Discount));
            // 10.005 is 1000.5 tyiyns, rounded away from zero to 1001.
            Assert.Equal((1001m, 1001), (items[3].Price, (int)items[3].Total));
            // An item added without a unit gets this default.
            Assert.Equal("шт", items[3].Unit);

            // Each receipt sum is the plain sum of the same sum over its items.
            Assert.Equal(25000 + 25000 + 3 + 1001, (int)bill.Total);
            Assert.Equal(24999 + 25000 + 3 + 1001, (int)bill.CalcTotal);
            Assert.Equal(30000 + 20000 + 3 + 1001, (int)bill.FullTotal);
        }

        [Fact]
        public void PricesKeepFourDecimalsAboveFfd100()
        {
            // The FFD version lives on the shared fixture and is restored in finally, so the other
            // tests keep FFD 100.
            int ffd = service.Core.NetworkConfig.FFDVersion;
            service.Core.NetworkConfig.FFDVersion = 120;
            try
            {
                Bill bill = NewBill();
                Add(bill, "100", "3", "250");
                Add(bill, "10.1234567", "1");
                // At four decimals 25000/3 is 8333.3333; times 3 that is 24999.9999, which rounds
                // back to 25000, so the discount is exactly 5000.
                Assert.Equal((8333.3333m, 25000, 5000), (bill.Items[0].Price, (int)bill.Items[0].CalcTotal, (int)bill.Items[0].Discount));
                // 10.1234567 is 1012.34567 tyiyns, kept as 1012.3457 in the price, while the total
                // rounds to 1012 whole tyiyns.
                Assert.Equal((1012.3457m, 1012), (bill.Items[1].Price, (int)bill.Items[1].CalcTotal));
            }
            finally
            {
                service.Core.NetworkConfig.FFDVersion = ffd;
            }
        }

        [Fact]
        public void TaxesComeFromOneNetBaseAndAddUpPerRate()
        {
            Bill bill = NewBill();
            Add(bill, "114", "1", vat: Vat12, st: St2);   // base 100.00: VAT 12.00, ST 2.00
            Add(bill, "10", "1", vat: Vat12, st: St2);    // base 8.77: VAT 1.05, ST 0.18
            Add(bill, "11.20", "1", vat: Vat12);          // base 10.00: VAT 1.20, no ST
            Add(bill, "5", "1");                          // VAT code 0 with the VAT flag: calculation type 7

            BillItem[] items = bill.Items;
            Assert.Equal((1200, 200), ((int)items[0].VatAmount, (int)items[0].StAmount));
            Assert.Equal((105, 18), ((int)items[1].VatAmount, (int)items[1].StAmount));
            Assert.Equal((120, 0), ((int)items[2].VatAmount, (int)items[2].StAmount));
            // The fourth item was added with type 1; a zero VAT code under the VAT flag turns it
            // into 7.
            Assert.Equal(new byte[] { 1, 1, 1, 7 }, items.Select(i => i.CalcType).ToArray());

            var taxes = bill.GetTaxAmounts().Select(t => (t.Rate.TaxType, t.Rate.Code, (int)t.Amount)).ToList();
            // Four groups are expected: VAT code 0, ST code 0 (including the third item's default
            // ST), ST code 3 and VAT code 1. Zero-rate groups appear even when their sum is 0.
            Assert.Equal(4, taxes.Count);
            Assert.Contains((TaxType.VAT, (byte)0, 0), taxes);
            Assert.Contains((TaxType.ST, (byte)0, 0), taxes);
            // Sorted by rate: the 2% ST before the 12% VAT, both after the zero rates.
            Assert.Equal((TaxType.ST, (byte)3, 218), taxes[2]);
            // VAT at 12%: 1200 + 105 + 120 = 1425.
            Assert.Equal((TaxType.VAT, (byte)1, 1425), taxes[3]);
        }

        [Fact]
        public void PaymentsMergeAndChangeComesOutOfCash()
        {
            Bill bill = NewBill();
            Add(bill, "10", "1");
            bill.AddPayItem(0, "Наличные", "3", null, false);
            bill.AddPayItem(0, "Наличные", "2", null, false);  // same kind, text and section: one line
            bill.AddPayItem(1, "Карта", "7", null, true);
            bill.AddPayItem(1, "Карта", "1", null, false);     // not yet paid: its own line

            PayItem[] pays = bill.PayItems;
            // The two cash lines merge into 5.00, and the two card lines stay apart because only
            // their last argument differs.
            Assert.Equal(3, pays.Length);
            Assert.Equal(("Наличные", 500), (pays[0].ItemText, (int)pays[0].Total));
            // Paid 3 + 2 + 7 + 1 = 13.00 against a 10.00 receipt; the 3.00 change is what was paid
            // over the total, and the cashless part is 7 + 1 = 8.00.
            Assert.Equal((1300, 500, 800, 300), ((int)bill.GetTotalPaid(), (int)bill.GetCash(), (int)bill.GetCashless(), (int)bill.Change));
            bill.Validate();

            // The stored receipt keeps the cash that stays in the drawer: 5.00 less 3.00 change.
            var json = bill.ToJSON();
            Assert.Equal(2.00m, json["payItems"]![0]!.Value<decimal>("total"));
            Assert.Equal(7.00m, json["payItems"]![1]!.Value<decimal>("total"));
        }

        [Fact]
        public void ValidateRefusesReceiptsTheRulesForbid()
        {
            // Filling and validation both run inside Assert.Throws, so a refusal may come from
            // AddItem, AddPayItem or Validate; it is matched by a part of its message.
            void Refused(string expected, Action<Bill> fill, int recType = 1, byte? taxSystem = null)
            {
                Bill bill = NewBill(recType, taxSystem);
                var e = Assert.Throws<FiscalCoreException>(() =>
                {
                    fill(bill);
                    bill.Validate();
                });
                Assert.Contains(expected, e.Message);
            }

            // A valid baseline shows that each refusal below comes from the one thing its bill
            // changes.
            Bill valid = NewBill();
            Add(valid, "10", "1");
            valid.AddPayItem(0, null, "10", null, false);
            valid.Validate();

            Refused("не может быть пустым", b => b.AddPayItem(0, null, "1", null, false));
            Refused("Название товара", b => { Add(b, "10", "1", name: "  "); b.AddPayItem(0, null, "10", null, false); });
            Refused("признак расчёта", b => { Add(b, "10", "1", vat: Vat12, calcType: 5); b.AddPayItem(0, null, "10", null, false); });
            Refused("признак оплаты", b => { Add(b, "10", "1", payType: 5); b.AddPayItem(0, null, "10", null, false); });
            Refused("Количество", b => { Add(b, "10", "-1"); b.AddPayItem(0, null, "0", null, false); });
            Refused("способ оплаты", b => { Add(b, "10", "1"); b.AddPayItem(4, null, "10", null, false); });
            // 1 x 3000 is 3000.00 but the given total is 10.00, far more than the allowed
            // difference.
            Refused("более чем на 0.99", b => { Add(b, "1", "3000", "10"); b.AddPayItem(0, null, "10", null, false); });
            Refused("не должна превышать", b => { Add(b, "10000000", "1"); b.AddPayItem(0, null, "10000000", null, false); });
            Refused("больше чем сумма оплат", b => { Add(b, "10", "1"); b.AddPayItem(0, null, "9.99", null, false); });
            Refused("при безналичном", b => { Add(b, "10", "1"); b.AddPayItem(1, null, "12", null, true); });
            // 1.00 cash plus 12.00 card pays 13.00 for 10.00, and the 3.00 change exceeds the 1.00
            // of cash it would come out of.
            Refused("больше наличной", b => { Add(b, "10", "1"); b.AddPayItem(0, null, "1", null, false); b.AddPayItem(1, null, "12", null, true); });
            // Tax system 5 is outside the registered 0 and 1.
            Refused("Налоговый режим", b => { Add(b, "10", "1"); b.AddPayItem(0, null, "10", null, false); }, taxSystem: 5);
            Refused("обязательны для чеков возврата", b => { Add(b, "10", "1"); b.AddPayItem(0, null, "10", null, false); }, recType: 2);
            Refused("только для чеков возврата", b => b.SetOriginalData(1, service.Module.FiscalMemoryNumber));
            // The original fiscal memory number must be 16 characters; "123" has 3.
            Refused("длиной 16", b => b.SetOriginalData(1, "123"), recType: 2);
            // A return pays cash out of the drawer, so it cannot exceed what the drawer holds.
            Refused("Невозможно изъять", b =>
            {
                Add(b, "9000000", "1");
                b.AddPayItem(0, null, "9000000", null, false);
                b.SetOriginalData(1, service.Module.FiscalMemoryNumber);
            }, recType: 2);

            // The preference is set on the shared module and removed in finally so later tests may
            // close zero receipts.
            service.Module.Preferences.Set("disallowZeroReceipts", true);
            try
            {
                Refused("Нулевые чеки", b => { Add(b, "0", "1"); b.AddPayItem(0, null, "0", null, false); });
            }
            finally
            {
                service.Module.Preferences.Remove("disallowZeroReceipts");
            }
        }

        [Fact]
        public void ChangeLeavesTheSectionCountersOnce()
        {
            var counters = service.Module.SectionCounterWrapper;
            // Two fresh sections on the shared module, deleted in finally so the counters do not
            // build up across tests.
            counters.AddSectionCounter(41, 0, "Бар", -1, -1);
            counters.AddSectionCounter(42, 0, "Кухня", -1, -1);
            try
            {
                // The receipt goes through the dispatcher exactly as a client request would, so
                // the change handling under test is the server's own.
                var reply = service.Call("bills/openAndCloseRec", new JObject
                {
                    ["recType"] = 1,
                    ["goods"] = new JArray(new JObject { ["itemName"] = "Товар", ["price"] = "10", ["count"] = "1" }),
                    ["payItems"] = new JArray(
                        new JObject { ["payType"] = 0, ["total"] = "5", ["section"] = 41 },
                        new JObject { ["payType"] = 0, ["total"] = "8", ["section"] = 42 }),
                });
                // The reply text is the failure message, so a refused receipt shows why.
                Assert.True(reply.Value<int>("status") == 0, reply.ToString());
                // 13.00 cash for 10.00: the 3.00 change is taken off the counters once.
                Assert.Equal(10.00m, counters.Get(41, 0).GetValue() + counters.Get(42, 0).GetValue());
            }
            finally
            {
                counters.DeleteSectionCounter(41);
                counters.DeleteSectionCounter(42);
            }
        }
    }
}
