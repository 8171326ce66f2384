using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace PrinterTests
{
    /// <summary>
    /// A receipt (or report) printed through the service on each printer class, read back from the
    /// stand-in's journal or the printer's output.
    /// </summary>
    [Collection("printers")]
    public class PrinterClassTests
    {
        private readonly PrinterService svc;

        public PrinterClassTests(PrinterService svc)
        {
            this.svc = svc;
        }

        /// <summary>
        /// Copies the connection's properties into a new object and adds the mode, cp866, 78 mm
        /// paper, 3 feed lines and a half cut; PrintJobTests uses it for its TCP connection.
        /// </summary>
        public static JObject EscPos(JObject connection, string mode = "text") => new JObject(connection.Properties())
        {
            ["mode"] = mode, ["charset"] = "cp866", ["paperWidthMm"] = 78, ["paperFeedLn"] = 3, ["cutMode"] = "half",
        };

        /// <summary>
        /// The port is always /dev/ttyS0, which points at the service's end of the serial line only
        /// inside Printer.OnTtyS0.
        /// </summary>
        private static JObject ShtrikhM(string mode) => new JObject
        {
            ["portName"] = "/dev/ttyS0", ["baudRate"] = 115200, ["mode"] = mode, ["charset"] = "windows-1251",
            ["paperWidthMm"] = 78, ["paperFeedLn"] = 3, ["cutMode"] = "half", ["qrGraphicMode"] = false,
        };

        [Fact]
        public void EscPosSerialReceiptOpensTheDrawerThenPrints()
        {
            using var printer = new Printer(svc.Temp).SerialLine();
            printer.Host("EscPosPrinter", "--device", printer.Device);
            svc.Use("esc_pos", EscPos(new JObject { ["connectionMode"] = "serial", ["serialPortName"] = printer.Line, ["serialBaudRate"] = 115200 }),
                new JObject { ["useCashDrawer"] = true, ["usePrintQueue"] = false });

            svc.Ok("bills/openAndCloseRec", PrinterService.Receipt("Хлеб ржаной"));

            // Waits at most 3 seconds for the cut instead of the default 20.
            Printer.Until(() => printer.Entries("cut").Count > 0, 3);
            var entries = printer.Entries();
            Assert.Equal("drawer", (string)entries[0]["type"]);
            Assert.Contains(printer.Texts(), t => t.StartsWith("Хлеб ржаной"));
            // The drawer has to be the first journal entry, with a lower job number than the cut,
            // so it opens before the receipt prints.
            Assert.True((int)printer.Entries("cut")[0]["job"] > (int)entries[0]["job"]);
        }

        [Fact]
        public void ShtrikhMReceiptComesOutInTheReportedWidthWithItsQr()
        {
            using var printer = new Printer(svc.Temp).SerialLine();
            printer.Host("ShtrikhM", "--device", printer.Device, "--model", "ШТРИХ-ФР-Ф-KIRILL");
            var config = ShtrikhM("text");
            // Paper width is raised to 80 mm so that the width the model reports, and not the
            // paper, must decide the line length.
            config["paperWidthMm"] = 80;
            svc.Use("shtrikh_m", config, new JObject { ["usePrintQueue"] = false });

            JObject reply = null;
            // reply is assigned on the OnTtyS0 thread; OnTtyS0 joins that thread before it
            // returns, so reply is set when the assertions read it.
            printer.OnTtyS0(() => reply = svc.Run("bills/openAndCloseRec", PrinterService.Receipt("Молоко")));

            // 80 mm paper would give 49 characters; the model reports 576 dots in 12-dot characters: 48.
            Assert.Contains(printer.Texts(), t => t.StartsWith("Молоко"));
            Assert.Contains(new string('-', 48), printer.Texts());
            // The journal's single QR entry must carry exactly the qrCode the service returned.
            Assert.Equal((string)reply["qrCode"], (string)printer.Entries("qr").Single()["data"]);
            Assert.Single(printer.Entries("cut"));
        }

        [Fact]
        public void ShtrikhMGraphicReportComesOutAsGraphicLines()
        {
            using var printer = new Printer(svc.Temp).SerialLine();
            printer.Host("ShtrikhM", "--device", printer.Device);
            svc.Use("shtrikh_m", ShtrikhM("graphic"), new JObject { ["usePrintQueue"] = false });

            printer.OnTtyS0(() => svc.Run("shifts/printXReport"));

            var images = printer.Entries("image");
            Assert.NotEmpty(images);
            // In graphic mode every image entry must come from graphics, and more than 1000 black
            // dots in total shows the report was actually drawn.
            Assert.All(images, i => Assert.Equal("graphics", (string)i["source"]));
            Assert.True(images.Sum(i => (int)i["black"]) > 1000);
            Assert.Single(printer.Entries("cut"));
        }

        [Fact]
        public void ShtrikhMImageOfTwoFullBuffersPrintsBoth()
        {
            using var printer = new Printer(svc.Temp).SerialLine();
            printer.Host("ShtrikhM", "--device", printer.Device, "--model", "ШТРИХ-ФР-Ф-KIRILL");
            svc.Use("shtrikh_m", ShtrikhM("text"), new JObject { ["usePrintQueue"] = false });
            // 110 rows: two full 55-row graphics buffers of this model.
            using var image = new Image<Rgba32>(320, 110, new Rgba32(0, 0, 0));
            using var png = new MemoryStream();
            image.SaveAsPng(png);

            printer.OnTtyS0(() => svc.Run("commons/printText", new JObject { ["text"] = "##IMG##" + Convert.ToBase64String(png.ToArray()), ["immediatePrint"] = true }));

            // The graphics heights add up to 110 only if the second full buffer is printed as well
            // as the first.
            Assert.Equal(110, printer.Entries("image").Where(i => (string)i["source"] == "graphics").Sum(i => (int)i["height"]));
        }

        [Fact]
        public void AtolReceiptStopsAtTheMissingDriverAndIsKept()
        {
            svc.Use("atol", new JObject { ["atolConfig"] = new JObject { ["Model"] = "500" }, ["mode"] = "text", ["qrOverlay"] = false },
                new JObject { ["printToBitmaps"] = true });
            int index = svc.FailedPrintIndex;

            // The receipt call itself is still expected to succeed; only the print is recorded as
            // failed.
            svc.Ok("bills/openAndCloseRec", PrinterService.Receipt("Сахар"));

            var failed = Assert.Single(svc.FailedPrints(index));
            Assert.Contains("драйвер ККТ АТОЛ", (string)failed["message"]);
            Assert.Single((JArray)failed["bitmaps"]);
        }

        [Fact]
        public void WindowsGenericReceiptIsRefusedOffWindowsAndKept()
        {
            svc.Use("windows_generic", new JObject { ["printerName"] = "POS-80", ["paperWidthMm"] = 78 }, new JObject { ["printToBitmaps"] = true });
            int index = svc.FailedPrintIndex;

            // The windows_generic printer does not print here, and the failure is kept with a
            // fixed message.
            svc.Ok("bills/openAndCloseRec", PrinterService.Receipt("Соль"));

            var failed = Assert.Single(svc.FailedPrints(index));
            Assert.Equal("Принтер не настроен", (string)failed["message"]);
        }

        [Fact]
        public void BitmapReceiptIsWrittenAsJpg()
        {
            string folder = Path.Combine(FiscalCore.Core.FiscalCore.BASE_FOLDER, "receipts");
            // Files that existed before are excluded, so exactly one new jpg must appear.
            var before = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.jpg") : Array.Empty<string>();
            svc.Use("bitmap", new JObject());

            svc.Ok("bills/openAndCloseRec", PrinterService.Receipt("Чай"));

            string jpg = Assert.Single(Directory.GetFiles(folder, "*.jpg").Except(before));
            using (var image = Image.Load(jpg))
            {
                Assert.Equal(400, image.Width);
                Assert.True(image.Height > 300);
            }
            // The new jpg is deleted, so the folder holds the same files after the test as before
            // it.
            File.Delete(jpg);
        }

        [Fact]
        public void LogReceiptIsWrittenToTheLog()
        {
            svc.Use("log", new JObject());

            svc.Ok("bills/openAndCloseRec", PrinterService.Receipt("Кофе молотый"));

            // The log line must carry the [LogPrinter] prefix, the item name and the total keyword
            // of the receipt.
            Assert.Contains(svc.Log.Lines, l => l.StartsWith("[LogPrinter]") && l.Contains("Кофе молотый") && l.Contains("ИТОГ"));
        }

        [Fact]
        public void VirtualPrinterReturnsTheReceiptAsImages()
        {
            svc.Use("log", new JObject());

            // printToBitmaps is sent with the receipt request itself here, and the reply then
            // carries the images as base64 strings.
            var reply = svc.Ok("bills/openAndCloseRec", PrinterService.Receipt("Рис", new JObject { ["printToBitmaps"] = true }));

            using var image = Image.Load(Convert.FromBase64String((string)reply["bitmaps"][0]));
            Assert.Equal(576, image.Width);
        }
    }
}
