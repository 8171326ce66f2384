/*
 * Runs the fiscal service: it starts and stops the fiscal cores and gives each core its own web
 * server, and it gates updates against live requests. A subclass's InitCores builds the cores and
 * calls CreateWebServer for each one. That call records the core, attaches the RPC handlers,
 * advertises the port through DNS and starts the server. StartFN and StopFN bracket one run, and
 * Restart repeats them on a background task. RegisterUpdateBegin/End and RegisterRequestBegin/End
 * share updateLock and a request counter, so an update waits for open requests and new requests
 * are refused meanwhile. CacheEntry holds a response that readers wait on until it is set, and
 * LocalHttpServer forwards each request to a callback.
 */
using Commons.Utils;
using FiscalCore.Core;
using FiscalCore.Core.DTO;
using FiscalCore.Core.FN;
using FiscalCore.Core.Printer;
using FiscalCore.Core.Printer.Templates.Xml;
using FiscalCore.RPC.Handlers;
using FiscalCore.RPC.Handlers.Internal;
using FiscalCore.Utils;
using FiscalCore.Utils.Backup;
using FiscalCore.Utils.Externals;
using FiscalCore.Utils.Monitoring;
using FiscalCore.Utils.Update;
using FiscalCore.Web;
using FiscalCore.Web._1C;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace FiscalCore
{
    /// <summary>
    /// Subclasses supply the cores through InitCores, and every other step of a run is driven from
    /// here.
    /// </summary>
    public abstract class BaseFiscalService : Core.IFiscalService, IDisposable
    {
        protected readonly ILogger logger;
        private readonly IConfigurationRoot config;
        /// <summary>
        /// Filled only through CreateWebServer and emptied by StartFN and StopFN, so it lists the
        /// cores of the current run.
        /// </summary>
        protected readonly List<Core.FiscalCore> supportedCores = new List<Core.FiscalCore>();
        private readonly UpdateManager updateManager;
        private readonly BackupManager backupManager;
        /// <summary>
        /// One server per core, matched back to its core by BaseFiscalModule.Mode in
        /// GetWebServerForCore.
        /// </summary>
        private readonly List<WebServer> servers = new List<WebServer>();
        /// <summary>
        /// Guards isUpdating, currentUpdateToken and changes to requestCount, so update gating and
        /// request counting see one consistent state.
        /// </summary>
        private readonly object updateLock = new object();
        /// <summary>
        /// Serializes Restart calls so one stop/start pair finishes before the next one begins.
        /// </summary>
        private readonly object restartLock = new object();
        private WebServer1C webServer1C;
        /// <summary>
        /// Number of requests between RegisterRequestBegin and RegisterRequestEnd;
        /// RegisterUpdateBegin waits for it to drop.
        /// </summary>
        private int requestCount;
        /// <summary>
        /// Identity of the caller holding the update; a repeated RegisterUpdateBegin with the same
        /// object returns true.
        /// </summary>
        private object currentUpdateToken;
        /// <summary>
        /// Set on the first successful start and never cleared, so the self-test receipt prints at
        /// most once per process, not after each Restart.
        /// </summary>
        private bool isFirstStart;
        private bool isUpdating;

        /// <summary>
        /// Its result becomes StartFN's result and gates the startup log line and the self-test
        /// print.
        /// </summary>
        protected abstract bool InitCores();

        protected BaseFiscalService(ILogger logger, IConfigurationRoot config)
        {
            // Raises the process-wide thread pool ceiling to 2000 worker and 2000 I/O threads.
            ThreadPool.SetMaxThreads(2000, 2000);

            this.logger = logger;
            this.config = config;

            // The update manager is created and started here, not in StartFN, so it keeps running
            // across StopFN/StartFN cycles until Dispose.
            updateManager = new UpdateManager(this);
            updateManager.Start();

            ExternalsFacade.Init();

            backupManager = new BackupManager(this);
        }

        /// <summary>
        /// The core is added before its server is built, so it is in supportedCores even if
        /// registration or start later throws.
        /// </summary>
        protected void CreateWebServer(Core.FiscalCore core, int port)
        {
            supportedCores.Add(core);

            var securePort = 0;
            // A missing coreSettings object becomes an empty one, so securePort stays 0 and no
            // HTTPS port is passed unless sslEnabled is true.
            var coreSettings = core.GlobalPreferences.GetJObject("coreSettings") ?? new JObject();
            if (coreSettings.ContainsKey("sslEnabled") && Helper.getBool(coreSettings, "sslEnabled"))
            {
                securePort = Helper.getInt(coreSettings, "sslPort");
            }

            var webServer = new WebServer(logger, this, core, port, securePort);
            servers.Add(webServer);

            RegisterHandlers(webServer, core);
            
            UpdateDns(core, port);

            webServer.Start();
        }

        /// <summary>
        /// Virtual so a subclass can add or replace handlers; the last three are built with the
        /// core alone, without the service.
        /// </summary>
        protected virtual void RegisterHandlers(WebServer webServer, Core.FiscalCore core)
        {
            webServer.RegisterHandler(new CommonFunctionsHandler(this, core));
            webServer.RegisterHandler(new ShiftFunctionsHandler(this, core));
            webServer.RegisterHandler(new BillFunctionsHandler(this, core));
            webServer.RegisterHandler(new ConfigHandler(this, core));
            webServer.RegisterHandler(new TrayHandler(this, core));
            webServer.RegisterHandler(new PaymentFunctionsHandler(this, core));
            webServer.RegisterHandler(new ReportFunctionsHandler(core));
            webServer.RegisterHandler(new InspectorFunctionsHandler(core));
            webServer.RegisterHandler(new NomenclatureFunctionsHandler(core));
        }

        /// <summary>
        /// Looks up the core's current HTTP port; if the core has no server yet,
        /// GetWebServerForCore throws and the error is only logged.
        /// </summary>
        public void UpdateDns(Core.FiscalCore fiscalCore)
        {
            try
            {
                UpdateDns(fiscalCore, GetWebServerForCore(fiscalCore).HttpPort);
            }
            catch (Exception e)
            {
                Logger.Log(e);
            }
        }

        /// <summary>
        /// Builds the advertised name from the last fiscal module's memory number plus the count of
        /// the others. Example: three modules whose last number is N give FiscalCore_N+2, and zero
        /// modules fall back to BaseFiscalModule.Mode.
        /// </summary>
        private void UpdateDns(Core.FiscalCore fiscalCore, int port)
        {
            try
            {
                var wrappers = fiscalCore.FiscalModules;
                var fnNumber = fiscalCore.BaseFiscalModule.Mode;
                if (wrappers.Length > 0)
                {
                    var wrapper = wrappers[wrappers.Length - 1];
                    fnNumber = wrapper.FiscalMemoryNumber;
                    if (wrappers.Length > 1)
                    {
                        fnNumber += "+" + (wrappers.Length - 1);
                    }
                }
                DNSHelper.RegisterService(port, "FiscalCore_" + fnNumber);
            }
            catch (Exception e)
            {
                Logger.Log(e);
            }
        }

        public bool StartFN()
        {
            try
            {
                logger.Log("Фискальный сервис v" + Helper.GetServiceVersion() + " запускается");

                TemplateProcessor.ResetCache();

                // InitCores refills this list through CreateWebServer, so it is emptied first to
                // avoid duplicates after a restart.
                supportedCores.Clear();

                // Runs the subclass setup, which refills supportedCores and servers through
                // CreateWebServer.
                var initialized = InitCores();

                // Init 1c adapter server
                try
                {
                    var websettings = PreferenceStorage.GlobalPreference.GetJObject("1cAdapterSettings");
                    if (websettings != null && Helper.getBool(websettings, "enabled"))
                    {
                        var port1c = Helper.getInt(websettings, "port");
                        var fnId = Helper.getString(websettings, "core");
                        // The adapter binds to the core whose Mode equals the "core" setting.
                        var fnCore = supportedCores.FirstOrDefault(c => c.BaseFiscalModule.Mode.Equals(fnId));
                        if (fnCore == null)
                            throw new FiscalCoreException(FiscalErrorEnum.NotSpecified, "Core " + fnId + " not found");

                        webServer1C = new WebServer1C(port1c, logger, fnCore);
                        webServer1C.Start();
                    }
                }
                catch (Exception e)
                {
                    logger.Log("1C_Online", e);
                }

                if (initialized)
                {
                    logger.Log("Фискальный сервис запущен");
                }

                // Runs for each registered core even when InitCores returned false.
                foreach (var c in supportedCores.ToArray())
                {
                    c.ProcessAfterInit();
                }

                // Важная часть: При запуске фискального сервера проверяем если есть ФН то печатаем чек самотестирования
                if (initialized)
                {
                    if (!isFirstStart)
                    {
                        isFirstStart = true;
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                        {
                            // Prefers a core whose first fiscal module is an offline wrapper and
                            // otherwise takes the first core; the print happens only on Linux.
                            var selfTestFN = supportedCores.FirstOrDefault(c => c.FiscalModules.FirstOrDefault() is IOfflineFiscalModuleWrapper)
                                ?? supportedCores.FirstOrDefault();
                            if (selfTestFN != null)
                            {
                                DocumentTemplates.PrintSelfTest(selfTestFN, false);
                            }
                        }
                    }
                }

                // Registration is allowed only when no core has a fiscal module; with no cores at
                // all, All returns true.
                TrayHandler.SetCanRegister(GetCanRegister());

                return initialized;
            }
            catch (Exception e)
            {
                logger.Log("TaxCore", e);
                return false;
            }
        }

        protected virtual bool GetCanRegister()
        {
            return supportedCores.All(f => f.FiscalModules.Length == 0);
        }

        /// <summary>
        /// Returns at once; the stop and start run on a pool thread after a 500 ms pause, one
        /// restart at a time.
        /// </summary>
        public void Restart()
        {
            Task.Run(() =>
            {
                lock (restartLock)
                {
                    Thread.Sleep(500);
                    StopFN();
                    StartFN();
                }
            });
        }

        /// <summary>
        /// Only launches the platform restart script from the application folder and stops nothing
        /// itself.
        /// </summary>
        public void RestartHard()
        {
            if (Helper.Platform.Equals("windows"))
            {
                Process.Start(Path.Combine(AppContext.BaseDirectory, "restart.bat"));
            }
            else
            {
                Process.Start(Path.Combine(AppContext.BaseDirectory, "restart.sh"));
            }
        }

        public ILogger Logger => logger;

        public IConfigurationRoot Config => config;

        public Core.FiscalCore[] GetCores() => supportedCores.ToArray();

        public WebServer[] GetWebServers() => servers.ToArray();

        public WebServer GetWebServerForCore(Core.FiscalCore fiscalCore)
        {
            // Matching is by Mode, so after StopFN clears the servers this throws for every core.
            var w = GetWebServers().FirstOrDefault(
                w => w.FiscalCore.BaseFiscalModule.Mode == fiscalCore.BaseFiscalModule.Mode);
            if (w == null) throw new FiscalCoreException(FiscalErrorEnum.Unknown, "Ядро не готово");
            return w;
        }

        public virtual string[] GetSmartCardReaders(Core.FiscalCore fiscalCore)
        {
            return SmartCardFacade.GetSmartCardReaders(fiscalCore);
        }

        /// <summary>
        /// No smart-card readers unless an engine that uses them overrides this.
        /// </summary>
        public virtual SmartCardInfoDTO[] GetSmartCardInfo(Core.FiscalCore fiscalCore) => Array.Empty<SmartCardInfoDTO>();

        public UpdateManager ServiceUpdateManager => updateManager;

        public BackupManager ServiceBackupManager => backupManager;

        /// <summary>
        /// Проверяет можно ли сделать обновление текущего инстанса, ожидает завершения текущих запросов
        /// Блокирует инстанс от новых запросов
        /// Каждый RegisterUpdateBegin действителен пока не сделан RegisterUpdateEnd или RestartHard
        /// </summary>
        public bool RegisterUpdateBegin(bool isRemoteRequest, object updateToken)
        {
            lock (updateLock)
            {
                // While an update is active, the call succeeds only for the same token object
                // (reference equality), and a different caller gets false without waiting.
                if (isUpdating)
                {
                    return updateToken == currentUpdateToken;
                }
                isUpdating = true;
                currentUpdateToken = updateToken;
            }
            // Waits outside the lock with no timeout. A remote caller tolerates one open request,
            // its own, and a local caller waits for zero.
            while (requestCount > (isRemoteRequest ? 1 : 0))
            {
                Thread.Sleep(100);
            }
            return true;
        }

        public void RegisterUpdateEnd()
        {
            lock (updateLock)
            {
                isUpdating = false;
                currentUpdateToken = null;
            }
        }

        public void RegisterRequestBegin()
        {
            lock (updateLock)
            {
                // Throws before counting, so the matching RegisterRequestEnd must run only after a
                // successful Begin, or the count drifts and RegisterUpdateBegin can wait forever.
                if (isUpdating) throw new FiscalCoreException(FiscalErrorEnum.Unknown, "Сервис в процессе обновления, ожидайте");
                requestCount++;
            }
        }

        public void RegisterRequestEnd()
        {
            lock (updateLock)
            {
                requestCount--;
            }
        }

        public void StopFN()
        {
            logger.Log("Фискальный сервис останавливается");

            try
            {
                // Shuts down the 1C adapter first, then the web servers, then the cores, and only
                // then the global printer, preference, USB, smart-card and DNS services.
                if (webServer1C != null)
                {
                    webServer1C.Dispose();
                    webServer1C = null;
                }
            }
            catch (Exception e)
            {
                logger.Log("TaxCore", e);
            }

            foreach (var s in servers.ToArray())
            {
                try
                {
                    // Each server and core is removed and disposed in its own try block, so one
                    // failure does not keep the rest alive.
                    servers.Remove(s);
                    s.Dispose();
                }
                catch (Exception e)
                {
                    logger.Log("TaxCore", e);
                }
            }

            foreach (var f in supportedCores.ToArray())
            {
                try
                {
                    supportedCores.Remove(f);
                    f.Dispose();
                }
                catch (Exception e)
                {
                    logger.Log("TaxCore", e);
                }
            }

            PrinterHelper.TerminateGlobal();
            PreferenceStorage.TerminateGlobal();
            UsbAndroidDevice.TerminateGlobal();
            SmartCardFacade.TerminateGlobal();

            DNSHelper.StopDns();
        }

        /// <summary>
        /// StopFN does not stop the update manager or monitoring; only Dispose ends them.
        /// </summary>
        public void Dispose()
        {
            StopFN();
            updateManager?.Dispose();
            MonitoringFacade.Terminate();
        }

    }
}

namespace FiscalCore.Web
{
    /// <summary>
    /// A cached response. It starts either pending, ready with data, or loaded from a saved JSON
    /// file.
    /// </summary>
    public class CacheEntry
    {
        private readonly string id;
        private readonly string contextId;
        private readonly string fileId;
        private readonly DateTime date;

        /// <summary>
        /// Manual-reset, so once set it stays signaled and every later GetResponse returns at once.
        /// </summary>
        private readonly ManualResetEvent readyEvent = new ManualResetEvent(false);

        private string data;
        private string fileName;
        private bool isError;

        /// <summary>
        /// Pending entry: the event is left unset, so readers block until SetResponse.
        /// </summary>
        public CacheEntry(string id, string contextId, DateTime date)
        {
            this.id = id;
            this.contextId = Helper.FilterPath(contextId);
            fileId = Helper.FilterPath(id);
            this.date = date;
        }

        /// <summary>
        /// Ready at once; NeedsSaving stays false because the data came in through the constructor.
        /// </summary>
        public CacheEntry(string id, string contextId, DateTime date, string data)
        {
            this.id = id;
            fileId = Helper.FilterPath(id);
            this.contextId = Helper.FilterPath(contextId);
            this.date = date;
            this.data = data;
            readyEvent.Set();
        }

        /// <summary>
        /// The file name is kept so Delete can remove it, and the date is the file's last write
        /// time in UTC because Save stores no date.
        /// </summary>
        public CacheEntry(string fileName)
        {
            this.fileName = fileName;
            var p = Helper.parseJson(File.ReadAllText(fileName));
            id = Helper.getString(p, "id");
            fileId = Helper.FilterPath(id);
            contextId = Helper.getString(p, "contextId");
            data = Helper.getString(p, "data");
            isError = p.ContainsKey("isError") && Helper.getBool(p, "isError");
            date = File.GetLastWriteTimeUtc(fileName);
            readyEvent.Set();
        }

        public string Id => id;

        public string ContextId => contextId;

        public DateTime Date => date;

        public bool IsError => isError;

        public bool NeedsSaving { get; private set; }

        public string GetResponse()
        {
            // Blocks with no timeout, so a pending entry that never gets SetResponse holds the
            // caller forever.
            readyEvent.WaitOne();
            return data;
        }

        /// <summary>
        /// Marks the entry for saving before waking the readers waiting in GetResponse.
        /// </summary>
        public void SetResponse(string data, bool isError)
        {
            this.data = data;
            this.isError = isError;
            NeedsSaving = true;
            readyEvent.Set();
        }

        public void Save(string basePath)
        {
            // The flag is cleared before writing, so if the write throws the entry is no longer
            // marked for saving.
            NeedsSaving = false;
            var p = new JObject
            {
                ["id"] = id,
                ["contextId"] = contextId,
                ["data"] = data,
                ["isError"] = isError,
            };
            // Writes to basePath/contextId/fileId.json, with both names passed through FilterPath
            // when the entry was built.
            var subPath = Path.Combine(basePath, contextId);
            if (!Directory.Exists(subPath))
                Directory.CreateDirectory(subPath);
            fileName = Path.Combine(subPath, fileId + ".json");
            File.WriteAllText(fileName, p.ToString(Newtonsoft.Json.Formatting.None));
        }

        public void Delete()
        {
            // Does nothing for an entry that was never saved or loaded, because no file name is
            // known.
            if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
            {
                File.Delete(fileName);
            }
        }
    }

    public class LocalHttpServer : HttpServer
    {
        private readonly Func<HttpRequest, HttpResponse> callback;

        public LocalHttpServer(ILogger logger, int httpPort, int httpsPort, Func<HttpRequest, HttpResponse> callback)
            : base(logger, httpPort, httpsPort)
        {
            this.callback = callback;
        }

        /// <summary>
        /// Every request is answered by the callback given to the constructor.
        /// </summary>
        protected override HttpResponse Serve(HttpRequest request)
        {
            return callback.Invoke(request);
        }

        /// <summary>
        /// Holds nothing of its own to release beyond what the base server handles.
        /// </summary>
        protected override void DisposeInternal()
        {
            
        }
    }
}
