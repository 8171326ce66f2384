/*
 * Drives printing, reprints, reports, the document archive and the tray endpoints of the Blank
 * engine. Jobs that need a licence run in process through Service.Run inside Service.Licensed. The
 * other jobs go over HTTP with Ok or Refused. Printed pages are counted by Service.Papers, which
 * counts the files the virtual bitmap printer leaves under receipts/, so tests compare the count
 * before and after. Reprints and reports ask for Bitmaps output and require a non-empty bitmaps
 * list.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;
using Xunit;
using static ServiceTests.Service;

namespace ServiceTests
{
    /// <summary>Printing, reprints and reports, the document archive, and the tray protocol.</summary>
    [Collection("service")]
    public class PrintAndArchiveTests
    {
        /// <summary>
        /// Base64 data passed as the raster of PrintRaster.
        /// </summary>
        private const string PIXEL = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";
        private readonly Service service;

        public PrintAndArchiveTests(Service service)
        {
            this.service = service;
        }

        /// <summary>
        /// Adds the fixture's FM number and Bitmaps output. The keys of more are merged in, so a
        /// period adds its from and to.
        /// </summary>
        private JObject Body(JObject more = null)
        {
            var body = new JObject { ["fmNumber"] = service.FmNumber, ["receiptOptions"] = new JObject { ["outputs"] = new JArray(new JObject { ["type"] = "Bitmaps" }) } };
            body.Merge(more);
            return body;
        }

        /// <summary>
        /// A one-item cash receipt (recType 1, payment type 0) whose price and payment are both
        /// total. It runs through the bill handler on the calling thread and returns the handler's
        /// response, including fdNumber. Callers wrap it in Licensed.
        /// </summary>
        private JObject Sale(string total) => service.Run(service.Bills.OpenAndCloseRec, new JObject
        {
            ["recType"] = 1,
            ["goods"] = new JArray(new JObject { ["itemName"] = "Чай", ["count"] = "1", ["price"] = total }),
            ["payItems"] = new JArray(new JObject { ["payType"] = 0, ["total"] = total }),
        });

        [Fact]
        public void Text_lines_and_raster_are_printed_on_the_printer()
        {
            // The page count is taken before the prints, because earlier tests in the collection
            // have already printed.
            int papers = service.Papers;
            service.Licensed(() =>
            {
                service.Run(service.Bills.PrintText, new JObject { ["text"] = "Текст\tсправа" });
                service.Run(service.Bills.PrintLine, new JObject { ["line"] = "Строка" });
                service.Run(service.Bills.PrintLineAligned, new JObject { ["left"] = "Слева", ["right"] = "Справа" });
                service.Run(service.Bills.PrintRaster, new JObject { ["raster"] = PIXEL });
            });
            // This HTTP print with immediatePrint adds the fifth page after the four in-process
            // jobs, hence papers + 5.
            service.Ok(BLANK, "commons/printText", new JObject { ["fmNumber"] = service.FmNumber, ["text"] = "Текст", ["immediatePrint"] = true });
            Assert.Equal(papers + 5, service.Papers);
        }

        [Fact]
        public void Self_test_is_printed()
        {
            int papers = service.Papers;
            // The self-test goes to the engine's own printer, which the fixture also set to
            // bitmap, so receipts/ gains one file.
            service.Ok(BLANK, "commons/selfTest");
            Assert.Equal(papers + 1, service.Papers);
        }

        [Fact]
        public void Last_document_withdrawal_and_z_report_are_reprinted()
        {
            // Shift(true) opens the shift only if it is closed. The sale and withdrawal need an
            // open shift, and CloseDay then produces the Z report that is reprinted below.
            service.Shift(true);
            service.Licensed(() =>
            {
                Sale("20.00");
                service.Run(service.Bills.RegisterWithdrawal, new JObject { ["amount"] = "1.00" });
                service.Run(service.Shifts.CloseDay);
            });
            foreach (string command in new[] { "printLastDocument", "printLastWithdrawal", "printLastZReport" })
                Assert.NotEmpty(service.Ok(BLANK, "commons/" + command, Body())["bitmaps"]);
        }

        [Fact]
        public void Totals_reports_are_printed()
        {
            Assert.NotEmpty(service.Ok(BLANK, "commons/printTotalsReport", Body())["bitmaps"]);
            // Yesterday to tomorrow covers today's documents whatever the time of day.
            JObject period = new JObject { ["from"] = DateTime.Now.AddDays(-1).dateToString(), ["to"] = DateTime.Now.AddDays(1).dateToString() };
            Assert.NotEmpty(service.Ok(BLANK, "commons/printShiftTotalReport", Body(period))["bitmaps"]);
        }

        [Fact]
        public void Archive_lists_shows_and_reprints_its_documents()
        {
            JObject sale = null;
            // The lambda stores the sale's response so its fdNumber can be compared with the
            // archive entry.
            service.Licensed(() => sale = Sale("7.00"));
            var period = new JObject { ["pin"] = CASHIER_PIN, ["fmNumber"] = service.FmNumber, ["dateFrom"] = DateTime.Now.AddDays(-1).dateToString(), ["dateTo"] = DateTime.Now.AddDays(1).dateToString() };
            // Last picks the final listed 7.00 document. Its docId must equal the fiscal document
            // number the sale returned.
            JToken listed = service.Ok(BLANK, "reports/getDocuments", period)["documents"].Last(d => (decimal)d["amount"] == 7m);
            Assert.Equal((ulong)sale["fdNumber"], (ulong)listed["docId"]);

            // getDocument looks up the archive's own id, while printDocument below takes docId.
            JObject document = service.Ok(BLANK, "reports/getDocument", new JObject { ["fmNumber"] = service.FmNumber, ["id"] = listed["id"] });
            Assert.NotEmpty(document["receiptBitmaps"]);
            // Html output makes the reply carry the receipt as html, which must contain the item
            // name.
            JObject copy = service.Ok(BLANK, "reports/printDocument", new JObject
            {
                ["fmNumber"] = service.FmNumber, ["docId"] = listed["docId"], ["receiptOptions"] = new JObject { ["outputs"] = new JArray(new JObject { ["type"] = "Html" }) },
            });
            Assert.Contains("Чай", (string)copy["html"]);
            // An id of -1 matches no archive entry and is refused with PROCESS_ERROR.
            service.Refused(BLANK, "reports/getDocument", new JObject { ["fmNumber"] = service.FmNumber, ["id"] = -1 }, FiscalErrorEnum.PROCESS_ERROR, "Документ не найден в архиве");
        }

        [Fact]
        public void Inspector_gets_short_and_detailed_reports()
        {
            // A sale is made first so that the SALE totals of today's period have a positive
            // count.
            service.Licensed(() => Sale("3.00"));
            var period = new JObject { ["pin"] = INSPECTOR_PIN, ["fmNumber"] = service.FmNumber, ["dateFrom"] = DateTime.Now.AddDays(-1).dateToString(), ["dateTo"] = DateTime.Now.AddDays(1).dateToString() };
            JToken sales = service.Ok(BLANK, "inspector/getShortReport", period)["items"][0]["SALE"];
            Assert.True((int)sales["totalCount"] > 0);
            Assert.NotEmpty(service.Ok(BLANK, "inspector/getDetailedReport", period)["items"]);
        }

        [Fact]
        public void Tray_app_reads_the_status_and_answers_requests()
        {
            // The Smart Card and Blank engines return the same sessionId, so the tray sees one
            // session across engines.
            JObject status = service.Ok(SMART_CARD, "tray/getCurrentStatus");
            Assert.Equal(status["sessionId"], service.Ok(BLANK, "tray/getCurrentStatus")["sessionId"]);
            Assert.False((bool)status["canRegister"]);
            Assert.IsType<JArray>(status["requests"]);
            // Even with index 0, the reply includes an index.
            Assert.NotNull(service.Ok(BLANK, "tray/getFailedPrints", new JObject { ["index"] = 0 })["index"]);
            Assert.Null(service.Ok(BLANK, "tray/getCurrentPaymentQr")["paymentQr"]);
            // Completing an unknown yes/no request is accepted. Asking for an unknown chooser
            // request is refused, and the null code skips the status-code check.
            service.Ok(BLANK, "tray/completeYesNoRequest", new JObject { ["id"] = "none", ["result"] = true });
            service.Refused(BLANK, "tray/getChooserRequest", new JObject { ["id"] = "none" }, null, "Запрос не найден");
        }
    }
}
