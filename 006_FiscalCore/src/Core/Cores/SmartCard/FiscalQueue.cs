/*
 * Keeps a per-fiscal-module queue of records on disk and sends them to the server one at a time,
 * oldest first. Each record lives in a file under a folder named after the module number, with the
 * record's fiscal sign as the file name. The constructor reloads these files in numeric order,
 * holding a sign-0 record apart as the zero document instead of queueing it. Add and
 * FinishDocumentProcessing append entries and start a sender thread on demand, which calls
 * SendNow. All list and zero-document changes happen under queueLock, while the network send
 * itself runs outside it.
 */
using Commons.Utils;
using Commons.Fiscal;

namespace FiscalCore.Core.Cores.SmartCard
{
    public class FiscalQueue : IDisposable
    {
        private readonly SmartCardFiscalModuleWrapper fiscalModule;
        private FiscalQueueItem zeroDocument;
        private readonly List<FiscalQueueItem> queue = new();
        private readonly object queueLock = new();
        /// <summary>
        /// Starts signaled, so Dispose's WaitOne returns at once when no thread was ever started;
        /// ThreadProc resets it on entry and sets it again on exit.
        /// </summary>
        private readonly AutoResetEvent stopEvent = new(true);
        private readonly ILogger logger;
        private readonly string baseFolder;
        private readonly string fmNumber;

        private string logTag;

        /// <summary>
        /// Holds the Environment.TickCount64 value of the last Add; the sender skips sending while
        /// less than 1000 ms have passed since then.
        /// </summary>
        private long lastAddTime = 0;
        private bool hasStarted;
        private bool isDisposed;

        public FiscalQueue(SmartCardFiscalModuleWrapper fiscalModule, string fmNumber)
        {
            this.fiscalModule = fiscalModule;
            this.baseFolder = Path.Combine(fiscalModule.BaseFolder, fmNumber);
            this.fmNumber = fmNumber;
            logger = fiscalModule.FiscalCore.Logger;

            // Создали папку в случае, если её нет
            try
            {
                if (!Directory.Exists(baseFolder))
                {
                    Directory.CreateDirectory(baseFolder);
                }
            }
            catch (Exception)
            {
                throw new FiscalCoreException(FiscalErrorEnum.DeviceError, "Невозможно создать папку накопителя " + fmNumber);
            }

            // Загрузка всех документов
            foreach (var file in Directory.GetFiles(baseFolder).OrderBy<string, ulong>(t => Path.GetFileName(t).Replace("_tmp", string.Empty).parseULong()))
            {
                // Проверяем документ
                lock (queueLock)
                {
                    try
                    {
                        // A null record makes the item read and deserialize the file itself,
                        // throwing if that fails.
                        var item = new FiscalQueueItem(this, file, null);
                        if (item.FiscalId == 0)
                        {
                            zeroDocument = item;
                        }
                        else
                        {
                            queue.Add(item);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Log(ex);
                        // One unreadable file blocks SendNow for this whole instance, so later
                        // documents are never sent ahead of an earlier one that could not be read.
                        HasQueueLoadError = true;
                    }
                }
            }

            // Only queued entries start the thread; a loaded zero document alone does not.
            StartIfNeeded();
        }

        public long Size => queue.Count;

        public SmartCardFiscalModuleWrapper FiscalModule => fiscalModule;

        public string BaseFolder => baseFolder;

        public string FmNumber => fmNumber;

        public ILogger Logger => logger;

        public FiscalQueueItem ZeroDocument => zeroDocument;

        public bool HasQueueLoadError { get; private set; } = false;

        /// <summary>
        /// Starts the sender at most once per instance, since hasStarted is never cleared; logTag
        /// is set here and also used by Dispose.
        /// </summary>
        private void StartIfNeeded()
        {
            lock (queueLock)
            {
                logTag = "SmartCard Queue " + fmNumber;

                if (queue.Count > 0 && !isDisposed && !hasStarted)
                {
                    logger.Log(logTag, "Starting offline queue");

                    new Thread(ThreadProc) { Name = logTag }.Start();

                    hasStarted = true;
                }
            }
        }

        /// <summary>
        /// A null argument deletes the zero document's file. A record is written at once by the
        /// FiscalQueueItem constructor, to a file named by its sign.
        /// </summary>
        public void SetZeroDocument(FnRecord document)
        {
            lock (queueLock)
            {
                if (document == null)
                {
                    if (zeroDocument != null)
                    {
                        zeroDocument.Delete();
                        zeroDocument = null;
                    }
                }
                else
                {
                    zeroDocument = new FiscalQueueItem(this, null, document);
                }
            }
        }

        /// <summary>
        /// After an initial 0.5 s wait, each pass tries one send. It waits 0.5 s before the next
        /// pass when the send succeeded and entries remain, otherwise 5 s (10 × 500 ms). Disposal
        /// is checked every 500 ms.
        /// </summary>
        private void ThreadProc()
        {
            stopEvent.Reset();
            Thread.Sleep(500);

            while (!isDisposed)
            {
                int steps = 10;

                // Example: with an Add at tick 10000, a pass at 10600 gives 600 ≤ 1000, so nothing
                // is sent and the thread waits the full 5 s.
                if (Environment.TickCount64 - lastAddTime > 1000)
                {
                    if (SendNow())
                    {
                        steps = 1;
                    }
                }

                for (int i = 0; i < steps; i++)
                {
                    Thread.Sleep(500);

                    if (isDisposed)
                    {
                        break;
                    }
                }
            }

            stopEvent.Set();
        }

        /// <summary>
        /// Only the head entry is tried, so a failing send holds back every later entry. Returns
        /// true only when the send succeeded and more entries remain.
        /// </summary>
        public bool SendNow()
        {
            FiscalQueueItem first = null;
            lock (queueLock)
            {
                if (queue.Count > 0 && !HasQueueLoadError)
                {
                    first = queue[0];
                }
            }

            // Send runs outside the lock, so Add and the lookups are not blocked during the server
            // call.
            if (first != null && first.Send())
            {
                lock (queueLock)
                {
                    queue.Remove(first);
                    first.Delete();
                    return queue.Count > 0;
                }
            }

            return false;
        }

        public void SendNowAsync()
        {
            // Runs SendNow after a 1 s delay without waiting for it; its result and any exception
            // go unobserved.
            Task.Delay(1000).ContinueWith(t => SendNow());
        }

        public void Add(FnRecord record)
        {
            lock (queueLock)
            {
                // The item's constructor writes the file first; a failed write is only logged, and
                // the item is still queued in memory.
                queue.Add(new FiscalQueueItem(this, null, record));
                lastAddTime = Environment.TickCount64;
            }


            StartIfNeeded();
        }

        /// <summary>
        /// Moves the zero document into the send queue and returns its record, or returns null when
        /// there is none.
        /// </summary>
        public FnRecord FinishDocumentProcessing()
        {
            FnRecord doc;
            lock (queueLock)
            {
                if (zeroDocument == null)
                {
                    return null;
                }

                // The record is queued under its own file before the zero document is deleted; if
                // the sign is still 0, both use file 0, which is then kept for the queued copy.
                var item = new FiscalQueueItem(this, null, zeroDocument.Record);
                queue.Add(item);

                doc = zeroDocument.Record;
                if (item.File == zeroDocument.File)
                    zeroDocument = null;
                else
                    SetZeroDocument(null);
            }

            StartIfNeeded();

            return doc;
        }

        /// <summary>
        /// Deletes every file in the folder, including the zero document's file, while leaving the
        /// zeroDocument reference in place.
        /// </summary>
        public void Clear()
        {
            lock (queueLock)
            {
                foreach (var file in Directory.GetFiles(baseFolder))
                {
                    File.Delete(file);
                }
                queue.Clear();
            }
        }

        public long[] GetDocuments()
        {
            lock (queueLock)
            {
                // The ids come back in send order.
                return queue.Select(t => t.FiscalId).ToArray();
            }
        }

        public FnRecord GetDocument(long id)
        {
            lock (queueLock)
            {
                // The first entry with a matching id wins if several share it.
                var t = queue.FirstOrDefault(t => t.FiscalId == id)?.Record;
                if (t == null)
                {
                    throw new FiscalCoreException(FiscalErrorEnum.DocNotFound, $"Документ {id} не найден в очереди");
                }
                return t;
            }
        }

        /// <summary>
        /// A null document drops the entry and its file. Otherwise the Record setter rewrites the
        /// existing file, and FiscalId keeps its old value even if the new record's sign differs.
        /// </summary>
        public void UploadDocument(long id, FnRecord document)
        {
            lock (queueLock)
            {
                var t = queue.FirstOrDefault(t => t.FiscalId == id);

                if (t == null)
                {
                    throw new FiscalCoreException(FiscalErrorEnum.DocNotFound, $"Документ {id} не найден в очереди");
                }

                if (document == null)
                {
                    t.Delete();
                    queue.Remove(t);
                }
                else
                {
                    t.Record = document;
                }
            }
        }

        /// <summary>
        /// Sets the flag under the lock, then blocks until ThreadProc sets stopEvent on exit. The
        /// final Set leaves the event signaled, so a second Dispose does not block.
        /// </summary>
        public void Dispose()
        {
            lock (queueLock)
            {
                logger.Log(logTag, "Stopping queue");
                isDisposed = true;
            }
            stopEvent.WaitOne();
            stopEvent.Set();
        }
    }

    /// <summary>
    /// One queued record tied to one file. A record argument means it is saved now; no record means
    /// it is loaded from the given file.
    /// </summary>
    public class FiscalQueueItem
    {
        private readonly FiscalQueue queue;
        private readonly string file;
        private readonly long fiscalId;
        private FnRecord record;

        public FiscalQueueItem(FiscalQueue queue, string file, FnRecord record)
        {
            this.queue = queue;
            this.file = file;
            this.record = record;

            if (record != null)
            {
                // A missing sign gives 0. A record with sign 123 is saved as BaseFolder/123. Save
                // errors are logged, not thrown.
                fiscalId = Convert.ToInt64(record.HasField(FnTag.FiscalSign) ? record.GetTLV(FnTag.FiscalSign).Value : 0);
                this.file = Path.Combine(queue.BaseFolder, fiscalId.ToString());
                try
                {
                    Save();
                }
                catch (Exception ex)
                {
                    queue.Logger.Log(file, ex);
                }
            }
            else
            {
                try
                {
                    // The loaded item keeps the given path, "_tmp" names included; its id comes
                    // from the record's content, not from the file name.
                    this.record = FnRecord.Deserialize(System.IO.File.ReadAllBytes(file), true);
                    fiscalId = Convert.ToInt64(this.record.HasField(FnTag.FiscalSign) ? this.record.GetTLV(FnTag.FiscalSign).Value : 0);
                }
                catch (Exception ex)
                {
                    queue.Logger.Log(file, ex);
                    throw new FiscalCoreException(FiscalErrorEnum.DeviceError, "Ошибка загрузки документа из очереди " + queue.FmNumber + "/" + Path.GetFileName(file) + ": " + ex.Message);
                }
            }
        }

        public long FiscalId => fiscalId;

        public string File => file;

        public FiscalQueue Queue => queue;

        public FnRecord Record
        {
            get
            {
                return record;
            }
            set
            {
                record = value;
                // Unlike the constructor, a failed save here throws to the caller.
                Save();
            }
        }

        public bool Logged { get; set; }

        private void Save()
        {
            Helper.WriteToFileWithCheck(file, record.Serialize());
        }

        public bool Send()
        {
            return queue.FiscalModule.SendToServer(this);
        }

        /// <summary>
        /// A failed delete is only printed, so callers go on to drop the entry from memory anyway.
        /// </summary>
        public void Delete()
        {
            try
            {
                System.IO.File.Delete(file);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }
}
