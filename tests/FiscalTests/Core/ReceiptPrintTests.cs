using Commons.Utils.Graphics;
using FiscalCore.Core.DTO;
using FiscalCore.Core.Printer.Templates.Blocks;
using FiscalCore.Core.Printer.Templates.Xml;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System.Xml.Linq;
using Xunit;

namespace FiscalTests.Core
{
    /// <summary>
    /// A receipt closed through the dispatcher is laid out by the receipts/default template: the
    /// template's rows are the receipt's text, and the bitmap output draws them.
    /// </summary>
    [Collection("BlankCore")]
    public class ReceiptPrintTests
    {
        private readonly BlankService service;

        public ReceiptPrintTests(BlankService service)
        {
            this.service = service;
        }

        [Fact]
        public void ReceiptRendersItemsTotalsPaymentsTaxesAndFiscalData()
        {
            // The tax portal's rate lists as the other engines load them: VAT 12% and ST 2%.
            service.Core.VatRates[1] = new TaxRateDTO(1, 1, 12);
            service.Core.StRates[3] = new TaxRateDTO(3, 3, 2);

            var reply = service.Call("bills/openAndCloseRec", new JObject
            {
                ["recType"] = 1,
                ["goods"] = new JArray(
                    new JObject { ["itemName"] = "Хлеб пшеничный", ["price"] = "57", ["count"] = "2", ["vatNum"] = 1, ["stNum"] = 3 },
                    new JObject { ["itemName"] = "Молоко", ["price"] = "100", ["count"] = "3", ["total"] = "250" }),
                ["payItems"] = new JArray(new JObject { ["payType"] = 0, ["total"] = "400" }),
                ["bottomText"] = "Спасибо за покупку",
                ["receiptOptions"] = new JObject { ["outputs"] = new JArray(new JObject { ["type"] = "Bitmaps" }) },
            });
            Assert.True(reply.Value<int>("status") == 0, reply.ToString());

            var rows = service.Module.LastPrinterDocument.Document.Rows
                .Select(r => string.Join("|", r.Children.Select(b => b.ToString())))
                .ToList();
            string text = string.Join("\n", rows);
            void Row(string expected) => Assert.True(rows.Contains(expected), "no row \"" + expected + "\" in\n" + text);

            Row("ОсОО Тест");
            Row("КАССОВЫЙ ЧЕК");
            // Items: 2 x 57.00 with VAT 12% and ST 2% out of 114.00 (base 100.00); 3 x 100.00
            // sold for 250.00 at 83.33 each, 249.99, a discount of 50.01.
            Row("Хлеб пшеничный");
            Row("2 шт x 57.00|=114.00");
            Row("НДС 12%|=12.00");
            Row("НСП 2%|=2.00");
            Row("Молоко");
            Row("3 шт x 83.33|=250.00");
            Row("Скидка|-50.01");
            // Totals and payments: 364.00 paid with 400.00 cash, 36.00 change.
            Row("Итого скидка|=50.01");
            Row("ИТОГ|=364.00");
            Row("НАЛИЧНЫМИ|=400.00");
            Row("СДАЧА|=36.00");
            // Tax lines of the whole receipt, the zero rates of the second item included.
            Row("НДС 0%|=0.00");
            Row("НСП 0%|=0.00");
            // The fiscal block carries what the fiscal memory gave the receipt.
            Row("ЗН ККМ|SN-0001");
            Row("Место расчётов|Магазин №1");
            Row("ИНН 01234567890123|ФМ " + service.Module.FiscalMemoryNumber);
            Row("Смена " + reply["shiftNumber"] + "|РН ККМ " + service.Module.RegistrationData.RegistrationNumber);
            Row("ФД|" + reply["fdNumber"]);
            Row("ФПД|" + reply["fdSign"]);
            Row("Версия ФФД|1.0");
            Row("Спасибо за покупку");
            Assert.Contains(rows, r => r.StartsWith("Система налогообложения: "));
            Assert.Contains(rows, r => r.StartsWith("Дата Время|"));

            var bitmaps = reply["bitmaps"]!.Values<string>().ToArray();
            Assert.NotEmpty(bitmaps);
            int height = 0;
            foreach (string bitmap in bitmaps)
            {
                using var image = Image.Load<Rgba32>(Convert.FromBase64String(bitmap));
                Assert.Equal(576, image.Width);
                height += image.Height;
                int dark = 0;
                image.ProcessPixelRows(a =>
                {
                    for (int y = 0; y < a.Height; y++)
                        foreach (Rgba32 p in a.GetRowSpan(y))
                            if (p.A > 128 && p.R + p.G + p.B < 384)
                                dark++;
                });
                Assert.True(dark > image.Width, "a blank strip");
            }
            // About 45 rows and a QR code: far more than a few lines, far less than a metre.
            Assert.InRange(height, 900, 6000);
        }

        [Fact]
        public void ConditionReadsOnPastAParenthesisedGroup()
        {
            Assert.False(TemplateProcessor.Evaluate("1 & (0 | 0)", new Dictionary<string, object>(), null));
        }

        [Fact]
        public void ItemsInTwoColumnsFillEveryRowWithTwoCells()
        {
            var items = new ItemsPrintItem();
            items.Parse(XElement.Parse("<items source=\"[list]\" columns=\"2\"><left>[item]</left></items>"), null);
            var rows = items.ProcessRows(new Dictionary<string, object?> { ["list"] = new object[] { "a", "b", "c", "d" } }, null!)!;
            Assert.Equal(new[] { "a|b", "c|d" }, rows.Select(r => string.Join("|", r.Children.Select(c => c.Text))));
        }

        /// <summary>A template's image block, queued for printing, keeps its image through the saved JSON.</summary>
        [Fact]
        public void ImageBlockKeepsItsImageInJson()
        {
            var row = new PrintRow();
            var block = new PrintBlock(row, new BitmapWrapper(24, 8), 1).Clone(row);
            var saved = PrintBlock.FromJson(row, block.ToJson());
            Assert.Equal((24, 8), (saved.Bitmap!.Width, saved.Bitmap.Height));
        }
    }
}
