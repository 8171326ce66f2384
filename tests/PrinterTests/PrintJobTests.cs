using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace PrinterTests
{
    /// <summary>
    /// The print queue, the failed print the tray app offers, and the logo, through the service.
    /// </summary>
    [Collection("printers")]
    public class PrintJobTests
    {
        private readonly PrinterService svc;

        public PrintJobTests(PrinterService svc)
        {
            this.svc = svc;
        }

        private static JObject Tcp(int port) => PrinterClassTests.EscPos(new JObject { ["connectionMode"] = "tcp", ["tcpHost"] = "localhost", ["tcpPort"] = port });

        [Fact]
        public void QueuedPrintWaitsOnDiskUntilThePrinterAnswers()
        {
            int port = FreePort();
            svc.Use("esc_pos", Tcp(port));

            // Nothing listens on the port yet, so the job cannot be delivered and has to remain as
            // one file in the queue folder.
            svc.Ok("commons/printText", new JObject { ["text"] = "в очереди" });

            Assert.Single(Directory.GetFiles(svc.QueueFolder));
            using var printer = new Printer(svc.Temp).Host("EscPosPrinter", "--port", port.ToString());
            Printer.Until(() => printer.Entries("cut").Count > 0);
            Assert.Equal(new[] { "в очереди" }, printer.Texts());
            Printer.Until(() => Directory.GetFiles(svc.QueueFolder).Length == 0);
        }

        [Fact]
        public void BigTextWrapsAtHalfTheLine()
        {
            int port = FreePort();
            using var printer = new Printer(svc.Temp).Host("EscPosPrinter", "--port", port.ToString());
            svc.Use("esc_pos", Tcp(port), new JObject { ["usePrintQueue"] = false });

            svc.Ok("commons/printText", new JObject { ["text"] = "##BIG##" + new string('Ж', 30), ["immediatePrint"] = true });

            // Only double-width entries are compared: 30 characters at 24 per line (half of a
            // 48-character line) give one line of 24 and one of 6.
            Assert.Equal(new[] { new string('Ж', 24), new string('Ж', 6) },
                printer.Entries("text").Where(e => (bool)e["doubleWidth"]).Select(e => (string)e["text"]));
        }

        [Fact]
        public void FailedPrintIsOfferedToTheTrayAndPrintsAgainFromIt()
        {
            int port = FreePort();
            svc.Use("esc_pos", Tcp(port), new JObject { ["usePrintQueue"] = false, ["printToBitmaps"] = true });
            // Taking the index before the call makes FailedPrints(index) return only the record
            // this call adds.
            int index = svc.FailedPrintIndex;

            var reply = svc.Call("commons/printText", new JObject { ["text"] = "Повтор\tпечати", ["immediatePrint"] = true });

            // A non-zero status marks the failed print, and its errorMessage must match the stored
            // record's message.
            Assert.NotEqual(0, (int)reply["status"]);
            var failed = Assert.Single(svc.FailedPrints(index));
            Assert.Equal((string)reply["errorMessage"], (string)failed["message"]);
            Assert.Single((JArray)failed["bitmaps"]);
            Assert.Equal(4449, (int)failed["originalPort"]);
            Assert.Equal(svc.FmNumber, (string)failed["originalFmNumber"]);

            // As the tray app's "Печать" button sends it.
            using var printer = new Printer(svc.Temp).Host("EscPosPrinter", "--port", port.ToString());
            svc.Ok("commons/printText", new JObject { ["text"] = failed["originalData"], ["immediatePrint"] = true, ["ignoreFailed"] = true, ["fmNumber"] = failed["originalFmNumber"] });
            // Only the two ends of the line are checked, so whatever the tab becomes between the
            // words does not matter.
            Assert.Single(printer.Texts(), t => t.StartsWith("Повтор") && t.EndsWith("печати"));
        }

        [Fact]
        public void UploadedLogoPrintsWithoutARestart()
        {
            using var printer = new Printer(svc.Temp).SerialLine();
            printer.Host("ShtrikhM", "--device", printer.Device);
            svc.Use("shtrikh_m", new JObject
            {
                ["portName"] = "/dev/ttyS0", ["baudRate"] = 115200, ["mode"] = "text", ["charset"] = "windows-1251",
                ["paperWidthMm"] = 78, ["paperFeedLn"] = 3, ["cutMode"] = "half",
            }, new JObject { ["usePrintQueue"] = false });
            // 320 x 80 with a black box of 120 x 40 dots.
            using var logo = new Image<Rgba32>(320, 80, new Rgba32(255, 255, 255));
            // Rows 20 to 59 and columns 100 to 219 give 40 × 120 = 4800 black dots, the count
            // checked below.
            for (int y = 20; y < 60; y++)
                for (int x = 100; x < 220; x++)
                    logo[x, y] = new Rgba32(0, 0, 0);
            using var png = new MemoryStream();
            logo.SaveAsPng(png);

            printer.OnTtyS0(() =>
            {
                // The upload and the print run in the same service inside OnTtyS0, so the logo has
                // to take effect without the service being restarted.
                svc.Run("config/uploadPrinterLogo", new JObject { ["logo"] = Convert.ToBase64String(png.ToArray()) });
                svc.Run("commons/printText", new JObject { ["text"] = "##LOGO##\nс логотипом", ["immediatePrint"] = true });
            });

            var image = Assert.Single(printer.Entries("image"));
            Assert.Equal("logo", (string)image["source"]);
            Assert.Equal(120 * 40, (int)image["black"]);
            // The uploaded logo is also kept as a file in the preferences folder, named after the
            // printer class.
            Assert.True(File.Exists(Path.Combine(svc.Module.Preferences.Folder, "printerLogo_shtrikh_m.png")));
        }
    }
}
