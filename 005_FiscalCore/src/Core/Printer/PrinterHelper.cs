/*
 * Owns the configured receipt printer and routes each print job to it, to an in-memory virtual
 * printer that renders bitmaps or PDF, or into a persistent print queue. Initialize picks the
 * active printer by matching the stored printerClass preference against a static list of printer
 * prototypes. InitPrintersIfNeeded fills that list once, so it must run before Initialize, as the
 * constructor does. Jobs pass through PrintRows to ExecutePrint, which serializes all rendering
 * under one lock and reports outcomes to the fiscal module's monitoring. The physical printer is
 * initialized lazily on first use, and failed physical prints can be rendered to bitmaps and
 * handed to the tray.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Commons.Utils;
using Commons.Utils.Graphics;
using FiscalCore.Core.DTO;
using FiscalCore.Core.Printer.Hardware;
using FiscalCore.Core.Printer.Hardware.Atol;
using FiscalCore.Core.Printer.Hardware.EscPos;
using FiscalCore.Core.Printer.Hardware.ShtrikhM;
using FiscalCore.Core.Printer.Hardware.Windows;
using FiscalCore.Core.Printer.Receipts;
using FiscalCore.Core.Printer.Templates.Blocks;
using FiscalCore.RPC.Handlers.Internal;
using FiscalCore.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.Printer {
    public class PrinterHelper : ILogoService, IDisposable {
        private readonly FiscalCore fiscalCore;
        private readonly BaseFiscalModuleWrapper fiscalModule;
        private readonly PreferenceStorage preferences;
        private readonly ILogger logger;
        private readonly VirtualPrinter virtualPrinter;
        private readonly IPrinterRenderer virtualRenderer;
        private readonly string dataFolder;
        private readonly object printerLock = new object();
        private readonly string logTag = "PrinterHelper";
        /// <summary>
        /// Starts true, but Initialize always overwrites it from the printToBitmaps preference,
        /// whose default is false.
        /// </summary>
        private bool printFailedToBitmaps = true;
        private BitmapWrapper logo;
        private JObject printerConfig;
        private BasePrinter printer;
        private PrintQueue printQueue;
        private IPrinterRenderer printerRenderer;
        /// <summary>
        /// Prototype instances shared by every PrinterHelper. Initialize calls Create on the
        /// matching one to get a configured printer, and GetAllPrinters reports on all of them.
        /// </summary>
        private static readonly List<BasePrinter> supportedPrinters = new List<BasePrinter>();
        /// <summary>
        /// Guards both the one-time filling of the static list and each instance's lazy printer
        /// initialization, so those steps are serialized across all instances.
        /// </summary>
        private static readonly object initLock = new object();
        /// <summary>
        /// Initialize resets this flag, so a newly chosen printer gets its Initialize call on its
        /// next use.
        /// </summary>
        private bool isPrinterInit = false;

        private static void InitPrintersIfNeeded() {
            lock (initLock) {
                // The list is filled only when empty, so later calls do nothing until
                // TerminateGlobal clears it. The Windows printer is added only on Windows, where
                // it heads the list.
                if (supportedPrinters.Count == 0) {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                        supportedPrinters.Add(new GenericWindowsPrinter());
                    }
                    
                    supportedPrinters.Add(new EscPosPrinter());
                    supportedPrinters.Add(new ShtrikhMPrinter());
                    supportedPrinters.Add(new AtolPrinter());
                    supportedPrinters.Add(new BitmapVirtualPrinter());
                    supportedPrinters.Add(new LogPrinter());
                }
            }
        }
        
        public static bool ShouldInitBackground(PreferenceStorage preferences, string dataFolder) {
            // Both the usePrintQueue preference (default true) and the queue's own check must
            // agree.
            return preferences.GetBool("usePrintQueue", true) && PrintQueue.ShouldInitBackground(dataFolder);
        }

        public PrinterHelper(
            FiscalCore fiscalCore, 
            BaseFiscalModuleWrapper fiscalModule, 
            PreferenceStorage preferences,
            ILogger logger, 
            string dataFolder) {

            this.fiscalCore = fiscalCore;
            this.fiscalModule = fiscalModule;
            this.preferences = preferences;
            this.logger = logger;
            this.dataFolder = dataFolder;

            // The virtual printer and its renderer exist independently of any configured device,
            // so Bitmaps and Pdf output works even when no printer is set up.
            virtualPrinter = new VirtualPrinter(logger, this);
            virtualRenderer = virtualPrinter.CreateRenderer();
            
            // This must run before Initialize, which searches the static list.
            InitPrintersIfNeeded();
            Initialize();
        }

        public void Initialize() {
            //Загружаем конфигурацию
            var printerClass = preferences.GetString("printerClass",null);
            
            // On Linux with no stored class, ESC/POS defaults are written into the preferences, so
            // they persist and later runs read them as a normal configuration. On other platforms
            // no printer is chosen.
            if (string.IsNullOrEmpty(printerClass) && RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) {
                #region default настройки для ESC/POS принтера
                preferences.Set("printerClass", printerClass = "esc_pos");
                preferences.Set("printerConfig_esc_pos", new JObject {
                    ["connectionMode"] = "serial",
                    ["serialPortName"] = "/dev/ttyS1",
                    ["serialBaudRate"] = 115200,
                    ["mode"] = "graphic",
                    ["charset"] = "cp866",
                    ["paperWidthMm"] = 78,
                    ["paperFeedLn"] = 10,
                    ["cutMode"] = "half"
                });
                #endregion
            }

            isPrinterInit = false;
            
            // The loop variable shadows the field, hence this.printer below. The first prototype
            // whose Class matches and that has a stored printerConfig_<class> wins. If none
            // matches, any previous printer instance stays in place.
            foreach (var printer in supportedPrinters) {
                if (printer.Class == printerClass) {
                    printerConfig = preferences.GetJObject("printerConfig_" + printer.Class);
                    if (printerConfig != null) {
                        // The old printer and renderer are released before being replaced, because
                        // Initialize can be called again at runtime.
                        this.printer?.Dispose();
                        printerRenderer?.Dispose();
                        this.printer = printer.Create(logger, this, printerConfig);
                        if (fiscalModule != null && fiscalModule.HasSetup) {
                            // The tag gets " at " plus the fiscal memory number appended, and
                            // ExecutePrint passes this tag to the monitoring events.
                            this.printer.LogTag += (" at " + fiscalModule.FiscalMemoryNumber);
                        }

                        printerRenderer = this.printer.CreateRenderer();
                        logo = LoadLogo(this.preferences, logger, printer.Class);
                        break;
                    }
                }
            }

            // Without a data folder, or with usePrintQueue off, no new queue is made. If no queue
            // exists, PrintRows then prints immediately.
            if (preferences.GetBool("usePrintQueue", true) && !string.IsNullOrEmpty(dataFolder)) { //Кладем файлы в data папку т.к. это предсказуемое место в отличии от temp
                printQueue?.Dispose();
                printQueue = new PrintQueue(this);
            }

            printFailedToBitmaps = preferences.GetBool("printToBitmaps", false);
        }
        
        #region Управление логотипом

        public static BitmapWrapper LoadLogo(PreferenceStorage preferenceStorage, ILogger logger, string printerClass) {
            // Class esc_pos resolves to printerLogo_esc_pos.png in the preferences folder, and an
            // empty class uses printerLogo.png.
            var printerLogoPath = Path.Combine(preferenceStorage.Folder, string.IsNullOrEmpty(printerClass) ? "printerLogo.png" : "printerLogo_" + printerClass + ".png");
            try {
                if (File.Exists(printerLogoPath)) {
                    using (Stream stream = new FileStream(printerLogoPath, FileMode.Open, FileAccess.Read)) {
                        using (var bitmapIn = new BitmapWrapper(stream)) {
                            // A clone is returned because the stream and the bitmap read from it
                            // are disposed when these using blocks end.
                            return bitmapIn.Clone();
                        }
                    }
                }
            } catch (Exception e) {
                // Read errors are logged and yield null, the same result as a missing file.
                logger.Log(e);
            }

            return null;
        }
        
        public void UploadLogo(BitmapWrapper bitmap) {
            // Throws PRINTER_IS_NOT_READY when no printer is configured, before any file is
            // touched.
            InitPrinterIfNeeded();
            
            var printerLogoPath = Path.Combine(preferences.Folder, "printerLogo_" + printer.Class + ".png");
            var baseLogoPath = Path.Combine(preferences.Folder, "printerLogo.png");
            // Clearing acts only when a per-class file exists, and the shared printerLogo.png is
            // left in place.
            if (bitmap == null) {
                if (File.Exists(printerLogoPath)) {
                    printer.UploadLogo(null);
                    File.Delete(printerLogoPath);
                }
            } else {
                //Здесь мы загружаем его
                printer.UploadLogo(bitmap);
                // Files are written only after the device upload has returned, so a throwing
                // upload changes no file. The logo is saved both per class and as the shared
                // printerLogo.png.
                bitmap.Save(printerLogoPath);
                bitmap.Save(baseLogoPath);
            }
            // The passed bitmap itself becomes the current logo, null included, and it is what
            // GetLogo and QueryPrinterData hand out.
            logo = bitmap;
        }
        
        #endregion
        
        #region Настройки текущего принтера
        
        /// <summary>
        /// Логгер, который следует использовать всем классам принтера   
        /// </summary>
        public ILogger Logger => logger;
        
        
        public string LogTag => logTag;

        /// <summary>
        /// Папка для оперативных данных, которые могут потребоватеся настроенным принтером.
        /// </summary>
        public string DataFolder => dataFolder;

        public bool PrinterQueueDisabled => preferences.GetBool("printerQueueDisabled", false);

        public bool IsInTextMode => printerRenderer is ITextRenderer;

        /// <summary>
        /// Prefers a text printer's own MaxChars, then the renderer's value, and falls back to 0
        /// when neither exists.
        /// </summary>
        public int MaxChars => (printer as BaseTextPrinter)?.MaxChars ?? printerRenderer?.GetMaxChars(printer) ?? 0;

        public bool SupportsQROverlay => (printer as BaseTextPrinter)?.SupportsQROverlay ?? false;

        /// <summary>
        /// A fresh empty object is returned when no configuration was loaded, so callers never get
        /// null.
        /// </summary>
        public JObject PrinterConfig => printerConfig ?? new JObject();

        public ICashDrawerPrinter CashDrawer {
            get {
                // Throws when no printer is configured, and returns null when the configured
                // printer has no cash drawer support.
                InitPrinterIfNeeded();
                return printer as ICashDrawerPrinter;
            }
        }
        
        #endregion

        /// <summary>
        /// Every printer, the virtual one included, receives the same current logo.
        /// </summary>
        public BitmapWrapper GetLogo(BasePrinter printer) {
            return logo;
        }
        
        /// <summary>
        /// False only when the fiscal module is an external wrapper, and a null fiscalCore yields
        /// true.
        /// </summary>
        public bool CanPrintDefaultLogo => !(fiscalCore?.BaseFiscalModule is IExternalFiscalModuleWrapper);

        public string[] PrintText(int font, string text, string reference, PrintOutput output = null) {
            // This call is not immediate, so it goes into the print queue whenever one exists.
            return PrintText(font, text, reference, output, false);
        }

        /// <summary>
        /// The raw text is passed as originalData, so a failed print can be recorded together with
        /// its source.
        /// </summary>
        public string[] PrintText(int font, string text, string reference, PrintOutput output, bool immediatePrint, bool ignoreFailedPrints = false) {
            return PrintRows(PrintRow.Parse(text), reference, null, output, immediatePrint, ignoreFailedPrints, text);
        }

        public string[] Print(PrinterDocumentDTO dto, PrintOutput output) {
            // In both branches the job is printed immediately, bypassing the queue.
            if (dto.Document != null) {
                //Показываем в формате ДТО
                var rows = dto.Document.Rows;
                
                if (!string.IsNullOrEmpty(dto.Header)) {
                    // Header rows are inserted into the document's own Rows list, so this call
                    // changes the dto.
                    rows.InsertRange(0, PrintRow.Parse(dto.Header));
                }
                
                return PrintRows(rows, null, dto.Data, output, true);
            } else {
                //Показываем в формате текста
                var rows = PrintRow.Parse(dto.Text);
                if (!string.IsNullOrEmpty(dto.Header)) {
                    rows.InsertRange(0, PrintRow.Parse(dto.Header));
                }
                
                return PrintRows(rows, null, null, output, true);
            }
        }

        public string[] PrintRows(List<PrintRow> rows, string reference, PrintData printData, PrintOutput output, bool immediatePrint, bool ignoreFailedPrints = false, string originalData = null) {
            // Output types other than Serial, Bitmaps and Pdf return null without printing. A null
            // output means the configured printer.
            if (output != null
                && output.Type != ReceiptOutputTypeEnum.Serial
                && output.Type != ReceiptOutputTypeEnum.Bitmaps
                && output.Type != ReceiptOutputTypeEnum.Pdf) {
                return null;
            }

            // Bitmaps and Pdf go to the virtual printer and never to the device or the queue.
            bool sendToBitmap = output != null && (output.Type == ReceiptOutputTypeEnum.Bitmaps || output.Type == ReceiptOutputTypeEnum.Pdf);

            //Если принудительно отправлять на печать в реальном времени или очередь печати выключена
            if (sendToBitmap || immediatePrint || printQueue == null) {

                try {
                    
                    // Returns the rendered images for Bitmaps and Pdf, and null for a physical
                    // print.
                    return ExecutePrint(output, (r) => r.PrintRows(rows, printData));
                } catch (Exception e) {
                    //Печатать в чек не вышло. Если разрешено, то пытаемся напечатать в картинки
                    if (!sendToBitmap && this.printFailedToBitmaps) {
                        // The fallback applies only to physical prints with printToBitmaps
                        // enabled, and ignoreFailedPrints rethrows without recording anything.
                        if (ignoreFailedPrints) {
                            throw;
                        }
                        
                        // The same rows are rendered as bitmaps and stored with the error message
                        // and the original text for the tray.
                        var bitmaps = ExecutePrint(new PrintOutput {Type = ReceiptOutputTypeEnum.Bitmaps}, (r) => r.PrintRows(rows, printData));
                        TrayHandler.AddFailedPrint(fiscalModule, e.Message, bitmaps, originalData);
                        throw; //И всё равно пробрасываем исключение обратно
                    } else {
                        throw;
                    }
                }
            } else {
                //Не нужно напечатать сейчас и печать в очередь работает.
                printQueue.Add(rows, printData, output, out var e);
                // The queue reports failure as a message in e instead of throwing, so the caller
                // sees no error and gets null.
                if (!string.IsNullOrEmpty(e) && this.printFailedToBitmaps) {
                    if (!ignoreFailedPrints) {
                        // This is the same bitmap fallback as the immediate path, here triggered
                        // by the queue's error message.
                        var bitmaps = ExecutePrint(new PrintOutput {Type = ReceiptOutputTypeEnum.Bitmaps}, (r) => r.PrintRows(rows, printData));
                        TrayHandler.AddFailedPrint(fiscalModule, e, bitmaps, originalData);
                    }
                }

                return null;
            }
        }
        
        
        /// <summary>
        /// Alignment is expressed only through tabs in the text handed to PrintText. With "Total",
        /// align 1 sends "\tTotal\t", align 2 sends "\tTotal", and any other value sends the line
        /// unchanged.
        /// </summary>
        public void PrintStringAligned(int align, string line) {
            switch (align) {
                case 1:
                    line = "\t" + line + "\t";
                    break;
                
                case 2:
                    line = "\t" + line;
                    break;
            }

            PrintText(0, line, "tmp", null);
        }

        public void PrintLineAligned(string left, string right) {
            // The two parts are joined by a tab, so "Cash" and "100" become "Cash\t100", which
            // goes through the same non-immediate path.
            PrintText(0, left + "\t" + right, "tmp", null);
        }

        /// <summary>
        /// Напечатать нечто, бинарно готовое к печати 
        /// </summary>
        public void PrintRaster(byte[] data) {
            // The bytes are decoded into a bitmap and wrapped as the single block of a single row,
            // so the image goes through the normal row pipeline.
            using (var dataBitmap = data.bytesToBitmap()) {
                //Здесь буквально - кидаем напечатанное как оно есть
                List<PrintRow> rows = new List<PrintRow>();
                rows.Add(new PrintRow());
                rows[0].Children.Add(new PrintBlock(rows[0], dataBitmap, 1));
                
                if (printQueue == null) {
                    // Without a queue the image prints on the configured printer at once. With a
                    // queue, the queue's error message is discarded.
                    ExecutePrint(null, r => r.PrintRows(rows, null));
                } else {
                    printQueue.Add(rows, null, null, out var e);
                }
            }
        }

        public string[] ExecutePrint(PrintOutput output, Action<IPrinterRenderer> action) {
            // One lock serializes all rendering on this helper, both virtual and physical, so
            // renderers never see overlapping BeginPrinting and EndPrinting pairs.
            lock (printerLock) {
                bool sendToBitmap = output != null && (output.Type == ReceiptOutputTypeEnum.Bitmaps || output.Type == ReceiptOutputTypeEnum.Pdf);
                if (sendToBitmap) {
                    try {
                        virtualRenderer.SetPrintOptions(output);
                        virtualRenderer.BeginPrinting(virtualPrinter);

                        try {
                            action.Invoke(virtualRenderer);
                        }
                        finally {
                            // EndPrinting runs even if the action throws, and the virtual path
                            // always passes false as the error flag.
                            virtualRenderer.EndPrinting(false);
                        }

                        // Success clears earlier Printer events for the virtual printer's tag,
                        // while failure records an error event and rethrows.
                        fiscalModule?.MonitoringFacade?.ClearEvents("Printer", virtualPrinter?.LogTag);

                        return virtualPrinter.GetBitmaps();
                    } catch (Exception e) {
                        fiscalModule?.MonitoringFacade?.AddErrorEvent("Printer", virtualPrinter?.LogTag, e.Message);
                        throw;
                    }
                } else {
                    try {
                        InitPrinterIfNeeded();

                        // All Printer events are cleared up front, before the readiness check.
                        fiscalModule?.MonitoringFacade?.ClearEvents("Printer", null);

                        // A printer that is not ready fails the job before the renderer is
                        // started.
                        if (!printer.IsReady) {
                            throw new FiscalCoreException(FiscalErrorEnum.PRINTER_IS_NOT_READY, "Принтер не готов");
                        }

                        // Records whether the action threw, so EndPrinting learns the job was
                        // aborted and events are cleared only after a clean print.
                        var haveError = false;

                        printerRenderer.SetPrintOptions(output);
                        printerRenderer.BeginPrinting(printer);

                        try {
                            try {
                                action.Invoke(printerRenderer);
                            } catch (Exception) {
                                haveError = true;
                                throw;
                            }
                        }
                        finally {
                            printerRenderer.EndPrinting(haveError);

                            if (!haveError) {
                                fiscalModule?.MonitoringFacade?.ClearEvents("Printer", printer?.LogTag);
                            }
                        }
                    } catch (Exception e) {
                        // Any failure here, including an unconfigured printer, is recorded as an
                        // error event and rethrown.
                        fiscalModule?.MonitoringFacade?.AddErrorEvent("Printer", printer?.LogTag, e.Message);
                        throw;
                    }
                }
            }

            // Only the physical path reaches this line, and it has no images to return.
            return null;
        }

        private void InitPrinterIfNeeded() {
            // A missing printer is an error rather than a cue for lazy creation, because only
            // Initialize creates printers.
            if (printer == null) {
                throw new FiscalCoreException(FiscalErrorEnum.PRINTER_IS_NOT_READY, "Принтер не настроен");
            }

            lock (initLock) {
                // The flag is set only after printer.Initialize returns, so an initialization that
                // throws is retried on the next call.
                if (!isPrinterInit) {
                    printer.Initialize();
                    isPrinterInit = true;
                }
            }
        }

        public JObject QueryPrinterData(string request) {
            JObject result = new JObject();
            // The request is matched case-insensitively, and null or unknown requests fall to the
            // default branch.
            switch (request?.ToLower()) {
                case "fonts":
                    InitPrinterIfNeeded();
                    printer.QueryData();
                    var fonts = FontWrapper.FontFamilies;
                    result["fonts"] = new JArray(fonts.Select(f => new JObject {["name"] = f}));
                    result["defaultFontSize"] = 7d;
                    break;
                
                case "printqueue":
                    // Returns early with only the queue length, or -1 when there is no queue, so
                    // this request works without a configured printer.
                    result["queueLength"] = GetQueueLength();
                    return result;
                
                default:
                    InitPrinterIfNeeded();
                    printer.QueryData();
                    result["logo"] = logo?.bitmapToBase64(false);
                    result["logoWidth"] = printer.LogoWidth;
                    result["logoHeight"] = printer.LogoHeight;
                    result["basePrinterLogo"] = null;
                    break;
            }

            // Both remaining branches have initialized the printer, so it is non-null here.
            result["isInTextMode"] = IsInTextMode;
            result["printWidth"] = printer.PrintWidth;
            result["printHeight"] = printer.PrintHeight;
            result["lineLength"] = this.MaxChars;

            return result;
        }

        public void DisablePrinterQueue() {
            preferences.Set("printerQueueDisabled", true);
        }

        public void EnablePrinterQueue() {
            preferences.Set("printerQueueDisabled", false);
        }

        public int GetQueueLength() {
            // -1 signals that no queue exists, as distinct from an empty queue's 0.
            return printQueue?.Count ?? -1;
        }

        public void ClearQueue() {
            printQueue?.Clear();
        }

        public static PrinterInfoDTO[] GetAllPrinters(FiscalCore core) {
            InitPrintersIfNeeded();

            // Produces one info entry per prototype, in list order.
            return supportedPrinters
                .Select(t => t.GetPrintersInfo())
                .ToArray();
        }

        public void Dispose() {
            printQueue?.Dispose();
            virtualPrinter?.Dispose();
            virtualRenderer?.Dispose();
            printer?.Dispose();
            printerRenderer?.Dispose();
            // With the printer set to null, later printing calls fail with "not configured"
            // instead of using a disposed printer.
            printer = null;
        }
        
        public static void TerminateGlobal() {
            // Clearing affects every instance, and the list stays empty until a constructor or
            // GetAllPrinters refills it.
            supportedPrinters.Clear();
        }
    }
}
