/*
 * Keeps an ordered, file-backed queue of print jobs and works through it on a background thread.
 * The constructor reloads saved jobs from the "printQueue" folder, then starts the worker. Add
 * prints a new job at once only when it is alone in the queue, and writes it to disk otherwise or
 * when that print fails. Add, Clear, Count and the worker all take queueLock, so a print attempt
 * never overlaps a queue change. A job, and its file, leaves the queue only after it prints.
 * Dispose sets a flag and blocks until the worker signals that it has left its loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using Commons.Utils;
using FiscalCore.Core.Printer.Receipts;
using FiscalCore.Core.Printer.Templates.Blocks;
using FiscalCore.RPC.Handlers.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.Printer
{
    public class PrintQueue : IDisposable
    {
        private readonly object queueLock = new object();

        private readonly PrinterHelper printerHelper;
        private readonly Queue<PrintQueueItem> queue = new Queue<PrintQueueItem>();
        private readonly string queueFolder;

        private readonly AutoResetEvent disposedEvent = new AutoResetEvent(false);
        private readonly Thread thread;
        private string currentErrorDump;
        private string lastErrorMessage;
        private bool isDisposed;

        /// <summary>
        /// Returns true only when the queue folder exists and holds at least one file, whatever its
        /// name, so a caller can tell whether saved jobs are waiting.
        /// </summary>
        public static bool ShouldInitBackground(string dataFolder)
        {
            var queueFolder = Path.Combine(dataFolder, "printQueue");
            return Directory.Exists(queueFolder) && Directory.GetFiles(queueFolder).Length > 0;
        }

        public PrintQueue(PrinterHelper printerHelper)
        {
            this.printerHelper = printerHelper;

            queueFolder = Path.Combine(printerHelper.DataFolder, "printQueue");

            if (Directory.Exists(queueFolder))
            {
                // Sorts by the file name with "_tmp" removed, read as a number, so job "10" comes
                // after job "9" rather than before it as a text sort would.
                var existingItems = Directory.GetFiles(queueFolder).OrderBy(t => Path.GetFileName(t).Replace("_tmp", string.Empty).parseULong());

                foreach (var existingItem in existingItems)
                {
                    lock (queueLock)
                    {
                        try
                        {
                            var parsedItem = Helper.parseJson(File.ReadAllText(existingItem));

                            // A job with no "printData" gets an empty PrintData and one with no
                            // "output" gets null. Keeping File lets a later successful print
                            // delete it. A file that fails to parse is logged and skipped but
                            // stays on disk.
                            var item = new PrintQueueItem(parsedItem.getLong("id"), parsedItem.getArray("blocks").OfType<JObject>().Select(PrintRow.FromJson).ToList(), parsedItem.ContainsKey("printData") ? PrintData.FromJson(parsedItem.getObject("printData")) : new PrintData(),
                                parsedItem.ContainsKey("output") ? PrintOutput.FromJSON(parsedItem.getObject("output")) : null)
                            {
                                File = existingItem
                            };

                            queue.Enqueue(item);
                        }
                        catch (Exception e)
                        {
                            printerHelper.Logger.Log(printerHelper.LogTag, e);
                        }
                    }
                }
            }

            thread = new Thread(PrintQueueThread)
            {
                Name = "Print Queue"
            };
            thread.Start();
        }

        public int Count
        {
            get
            {
                lock (queueLock)
                {
                    return queue.Count;
                }
            }
        }

        /// <summary>
        /// Each round holds the lock while it prints jobs in order, until the queue is empty, the
        /// printer queue is disabled, or a print fails. On a failure the head job stays in place
        /// and is retried next round.
        /// </summary>
        private void PrintQueueThread()
        {
            while (!isDisposed)
            {
                try
                {
                    try
                    {
                        lock (queueLock)
                        {
                            while (queue.Count > 0 && !printerHelper.PrinterQueueDisabled)
                            {
                                if (!PrintSingleItem())
                                {
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        printerHelper.Logger.Log(printerHelper.LogTag, e);
                    }
                }
                finally
                {
                    // Sleeps about 5 seconds (50 × 100 ms) between rounds but checks isDisposed
                    // every 100 ms, so Dispose waits at most about that long after any print in
                    // progress.
                    for (int i = 0; i < 50; i++)
                    {
                        if (isDisposed) break;
                        Thread.Sleep(100);
                    }
                }
            }
            disposedEvent.Set();
        }

        public void Add(List<PrintRow> rows, PrintData printData, PrintOutput output, out string immediatePrintError)
        {
            immediatePrintError = null;

            lock (queueLock)
            {
                // The id is the largest queued id plus one, or 1 when the queue is empty. For
                // example, queued ids 3 and 7 give 8. Once the queue empties, ids start again from
                // 1.
                var newItem = new PrintQueueItem(queue.Count > 0 ? queue.Max(t => t.Id) + 1 : 1, rows, printData, output);
                queue.Enqueue(newItem);

                // Resetting this means the next failure is logged and sent to the tray even if it
                // matches the previous one.
                currentErrorDump = null;

                if (printerHelper.PrinterQueueDisabled)
                {
                    printerHelper.EnablePrinterQueue();
                }

                // Printing is tried now only when the new job is at the head. Otherwise earlier
                // jobs come first, so the job is saved and immediatePrintError gets the last
                // recorded error message, which can be null.
                if (queue.Count == 1)
                {
                    if (!PrintSingleItem())
                    {
                        SaveDocument(newItem);
                        immediatePrintError = lastErrorMessage;
                    }
                }
                else
                {
                    SaveDocument(newItem);
                    immediatePrintError = lastErrorMessage;
                }
            }
        }

        /// <summary>
        /// Drops every queued job and deletes its file. Files that failed to parse at startup are
        /// not in the queue, so they stay.
        /// </summary>
        public void Clear()
        {
            lock (queueLock)
            {
                while (queue.Count > 0)
                {
                    var item = queue.Dequeue();

                    if (!string.IsNullOrEmpty(item.File) && File.Exists(item.File))
                    {
                        File.Delete(item.File);
                    }
                }
            }
        }

        private void SaveDocument(PrintQueueItem item)
        {
            var parentObj = new JObject();
            var rows = new JArray();

            foreach (var row in item.PrintRows)
            {
                rows.Add(row.ToJson());
            }

            parentObj["id"] = item.Id;
            parentObj["blocks"] = rows;

            if (item.PrintData != null)
            {
                parentObj["printData"] = item.PrintData.ToJson();
            }

            if (item.Output != null)
            {
                parentObj["output"] = item.Output.ToJson();
            }

            // The file name is the bare id, the same number the constructor sorts on when it
            // reloads.
            var file = Path.Combine(queueFolder, item.Id.ToString());
            Helper.WriteToFileWithCheck(file, parentObj.ToString(Formatting.None));

            item.File = file;
        }

        /// <summary>
        /// The caller must hold queueLock. The method peeks at the head job, prints it and only
        /// then removes it and its file. A FiscalCoreException with ExtCode 1 counts as printed. An
        /// empty queue also returns true.
        /// </summary>
        private bool PrintSingleItem()
        {
            try
            {
                if (queue.Count > 0)
                {
                    var item = queue.Peek();

                    try
                    {
                        printerHelper.ExecutePrint(item.Output, r =>
                        {
                            r.PrintRows(item.PrintRows, item.PrintData);
                        });
                    }
                    catch (FiscalCoreException ex)
                    {
                        if (ex.ExtCode != 1)
                        {
                            throw;
                        }
                    }

                    queue.Dequeue();

                    if (!string.IsNullOrEmpty(item.File) && File.Exists(item.File))
                    {
                        File.Delete(item.File);
                    }
                }

                currentErrorDump = null;

                return true;
            }
            catch (Exception e)
            {
                var errorDump = e.ToString();
                // The error is logged, stored and sent to the tray only when its full text differs
                // from the last one. This way the same failure, repeated every round, is reported
                // once.
                if (!string.Equals(currentErrorDump, errorDump))
                {
                    currentErrorDump = errorDump;
                    printerHelper.Logger.Log(e);

                    lastErrorMessage = e.Message;

                    TrayHandler.SetPrinterError(lastErrorMessage);
                }
            }
            return false;
        }

        /// <summary>
        /// This blocks until the worker thread sets disposedEvent after its loop ends.
        /// </summary>
        public void Dispose()
        {
            isDisposed = true;
            disposedEvent.WaitOne();
        }
    }


    /// <summary>
    /// File stays null until the job is saved or loaded from disk. Only then can a successful print
    /// delete it.
    /// </summary>
    public class PrintQueueItem
    {
        public PrintQueueItem(long id, List<PrintRow> printRows, PrintData printData, PrintOutput output)
        {
            Id = id;
            PrintRows = printRows;
            PrintData = printData;
            Output = output;
        }

        public long Id { get; }
        public string File { get; set; }

        public List<PrintRow> PrintRows { get; }
        public PrintData PrintData { get; }
        public PrintOutput Output { get; set; }
    }

    public class PrintSettings
    {
        public PrintSettings(PrinterHelper printerHelper, bool printToBitmaps)
        {
            // Both flags are true when printing to bitmaps or when the printer is not in text
            // mode. In text mode without bitmaps, the QR overlay follows the printer's support,
            // and WidePrint needs MaxChars above 35: 32 gives false and 42 gives true.
            SupportsQROverlay = !(!printToBitmaps && printerHelper.IsInTextMode) || printerHelper.SupportsQROverlay;
            WidePrint = !(!printToBitmaps && printerHelper.IsInTextMode) || printerHelper.MaxChars > 35;
            PrintToBitmaps = printToBitmaps;
        }

        public bool SupportsQROverlay { get; }
        public bool WidePrint { get; }
        public bool PrintToBitmaps { get; }
    }
}
