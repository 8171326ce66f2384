using FiscalCore.Core;
using FiscalCore.Core.Bills;
using FiscalCore.Core.Commons;
using FiscalCore.Core.DTO;
using FiscalCore.Core.Printer;
using FiscalCore.Core.Printer.Templates.Xml;
using FiscalCore.Core.Users;
using FiscalCore.Utils;
using FiscalCore.Utils.DateTimeProviders;
using Commons.Monitoring;
using Commons.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace FiscalCore.RPC.Handlers
{
    /// <summary>
    /// Serves the "config" path for the configuration app and the tray app. Like "commons" it
    /// needs no licence, status check or role, so it works before a module is registered. Changes
    /// need a closed shift; reads, the logo and the clock are exempt through DoNotCheckShift.
    /// </summary>
    public class ConfigHandler : BaseFunctionsHandler
    {
        private readonly IFiscalService mainFiscalService;

        public ConfigHandler(IFiscalService mainFiscalService, Core.FiscalCore core) : base(core)
        {
            this.mainFiscalService = mainFiscalService;
        }

        public override string Path => "config";

        public override bool RequiresLicense => false;
        public override bool RequiresStatusCheck => false;
        public override bool RequiresClosedShift => true;

        [RPCMethod(MethodName = "getCoreInfo", DoNotCheckShift = true)]
        public void GetCoreInfo(RPCRequest request)
        {
            // The core is not initialized here, so the app can connect to a core whose start
            // failed and fix its settings.
            request.Put("coreMode", GetFiscalCore(false).BaseFiscalModule.Mode);
            request.Put("platform", Helper.Platform);

            // The serial number of the context's module as registered; null before registration.
            string serialNumber = null;
            try
            {
                serialNumber = GetFiscalModule(false).RegistrationData?.SerialNumber;
            }
            catch { }
            request.Put("serialNumber", serialNumber);
        }

        [RPCMethod(MethodName = "getTaxRates", DoNotCheckShift = true)]
        public void GetTaxRates(RPCRequest request)
        {
            // The same lists as commons/getRESTData's taxRates, but at the top level of the reply.
            request.Put("vat", new JArray(GetFiscalCore(true).GetTaxRates(TaxType.VAT).OrderBy(t => t.Rate).Select(t => t.ToJSON()).ToArray()));
            request.Put("st", new JArray(GetFiscalCore(true).GetTaxRates(TaxType.ST).OrderBy(t => t.Rate).Select(t => t.ToJSON()).ToArray()));
        }

        [RPCMethod(MethodName = "addUser")]
        public void AddUser(RPCRequest request)
        {
            try
            {
                // The id is assigned by the users table.
                var user = request.GetJObject("user").ToObject<User>();
                GetFiscalModule(true).Users.AddUser(user);
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }
        }

        [RPCMethod(MethodName = "updateUser")]
        public void UpdateUser(RPCRequest request)
        {
            try
            {
                // The whole row is written: name, PIN and roles of the user with this id.
                var user = request.GetJObject("user").ToObject<User>();
                GetFiscalModule(true).Users.UpdateUser(user);
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }
        }

        [RPCMethod(MethodName = "deleteUser")]
        public void DeleteUser(RPCRequest request)
        {
            try
            {
                GetFiscalModule(true).Users.RemoveUser(request.GetLong("id"));
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }
        }

        [RPCMethod(MethodName = "uploadPrinterLogo", DoNotCheckShift = true)]
        public void UploadPrinterLogo(RPCRequest request, RequestContext context)
        {
            try
            {
                // The printer is chosen as in commons/printInternal: the core's printer for an
                // empty context, otherwise the context module's printer. A request without a logo
                // deletes the logo.
                var printerHelper = context.Empty ? GetFiscalCore(false).Printer : GetFiscalModule(false).Printer;
                var logo = request.IsProvided("logo") ? request.GetBase64Bytes("logo").bytesToBitmap() : null;
                printerHelper.UploadLogo(logo);
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }
        }

        [RPCMethod(MethodName = "getIntegrationSettings", DoNotCheckShift = true)]
        public void GetIntegrationSettings(RPCRequest request)
        {
            // IntegrationManager reads only the module's "integrationConfig", so no global value
            // is consulted.
            var integrationConfig = GetFiscalModule(true).Preferences.GetJObject("integrationConfig");
            var integrations = integrationConfig != null && integrationConfig.ContainsKey("integrations") ? Helper.getArray(integrationConfig, "integrations") : null;
            request.Put("integrations", integrations ?? new JArray());
        }

        [RPCMethod(MethodName = "setIntegrationSettings")]
        public void SetIntegrationSettings(RPCRequest request)
        {
            try
            {
                var fiscalModule = GetFiscalModule(true);
                var integrationConfig = new JObject
                {
                    ["integrations"] = new JArray(request.GetArrayRaw("integrations"))
                };

                if (!fiscalModule.Preferences.Set("integrationConfig", integrationConfig))
                {
                    throw new FiscalCoreException(FiscalErrorEnum.InternalError, "Storage error for integrationConfig, please try again later");
                }

                // The integrations are built when the module's services start, so the module is
                // restarted to apply the new list.
                fiscalModule.SoftRestart();
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }
        }

        [RPCMethod(MethodName = "getUsbDevices", DoNotCheckShift = true)]
        public void GetUsbDevices(RPCRequest request)
        {
            // Devices already switched to accessory mode are left out.
            request.Put("usbDevices", new JArray(UsbAndroidDevice.GetUsbDevices().Select(t => new JObject
            {
                ["id"] = t.Key,
                ["name"] = t.Value
            }).ToArray()));
        }

        [RPCMethod(MethodName = "addOrEditSectionCounter")]
        public void AddOrEditSectionCounter(RPCRequest request)
        {
            try
            {
                var id = request.GetInt("id");
                var name = request.GetString("name");
                var paymentType = request.GetInt("paymentType");
                // -1 means no map.
                var cashSectionMap = request.GetInt("cashSectionMap");
                var cashlessSectionMap = request.GetInt("cashlessSectionMap");

                // oldId names the counter being edited; without it a new counter is added.
                var sectionCounters = GetFiscalModule(true).SectionCounterWrapper;
                if (request.IsProvided("oldId"))
                {
                    sectionCounters.UpdateSectionCounter(request.GetInt("oldId"), id, paymentType, name, cashSectionMap, cashlessSectionMap);
                }
                else
                {
                    sectionCounters.AddSectionCounter(id, paymentType, name, cashSectionMap, cashlessSectionMap);
                }
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }
        }

        [RPCMethod(MethodName = "setDateTime", DoNotCheckShift = true)]
        public void SetDateTime(RPCRequest request)
        {
            var dateTime = Helper.parseDate(request.GetString("dateTime"), DateTimeStyles.AssumeLocal);

            // Only the internet time provider keeps a clock of its own and raises the invalid
            // date flag; setting its time clears the flag. Without it the service reads the
            // machine clock.
            var provider = InternetDateTimeProvider.GetCurrentInstance();
            if (provider == null)
            {
                throw new RPCException(FiscalErrorEnum.InvalidOperation, "Синхронизация времени через интернет выключена, сервис использует системное время");
            }

            provider.ResetTime(dateTime);
        }

        #region Printer

        /// <summary>
        /// The storage the chosen printer reads: the context module's, or the core's for an empty
        /// context (as uploadPrinterLogo picks the printer).
        /// </summary>
        private PreferenceStorage GetPrinterPreferences(RequestContext context)
        {
            return context.Empty ? GetFiscalCore(false).GlobalPreferences : GetFiscalModule(false).Preferences;
        }

        private PrinterHelper GetPrinter(RequestContext context)
        {
            return context.Empty ? GetFiscalCore(false).Printer : GetFiscalModule(false).Printer;
        }

        [RPCMethod(MethodName = "getPrinterSettings", DoNotCheckShift = true)]
        public void GetPrinterSettings(RPCRequest request, RequestContext context)
        {
            var preferences = GetPrinterPreferences(context);
            var globalPreferences = GetFiscalCore(false).GlobalPreferences;

            // Every printer class the service supports, with the settings stored for it.
            request.Put("printers", new JArray(PrinterHelper.GetAllPrinters(GetFiscalCore(false)).Select(t =>
            {
                var printer = t.ToJSON();
                var config = preferences.GetJObject("printerConfig_" + t.Class);
                if (config != null)
                    printer["config"] = config;
                return printer;
            }).ToArray()));
            request.Put("printerClass", preferences.GetString("printerClass", null));

            // The bill template, copies, buffer and cash drawer are read as the module's value
            // over the core's one; the queue and the bitmaps fallback only from the printer's own
            // storage.
            request.Put("printerBillTemplate", preferences.GetString("printerBillTemplate", globalPreferences.GetString("printerBillTemplate", string.Empty)));
            request.Put("receiptCopies", preferences.GetInt("receiptCopies", globalPreferences.GetInt("receiptCopies", 0)));
            request.Put("usePrintBuffer", preferences.GetBool("usePrintBuffer", globalPreferences.GetBool("usePrintBuffer", false)));
            request.Put("useCashDrawer", preferences.GetBool("useCashDrawer", globalPreferences.GetBool("useCashDrawer", false)));
            request.Put("usePrintQueue", preferences.GetBool("usePrintQueue", true));
            request.Put("printToBitmaps", preferences.GetBool("printToBitmaps", false));
        }

        [RPCMethod(MethodName = "setPrinterSettings")]
        public void SetPrinterSettings(RPCRequest request, RequestContext context)
        {
            var preferences = GetPrinterPreferences(context);
            var printerClass = request.GetString("printerClass");

            // PrinterHelper only builds the classes it knows; any other class leaves no printer.
            if (PrinterHelper.GetAllPrinters(GetFiscalCore(false)).All(t => t.Class != printerClass))
                throw new RPCException(FiscalErrorEnum.INVALID_PARAMETER, "Неизвестный класс принтера " + printerClass);

            preferences.Set("printerClass", printerClass);
            if (request.IsProvided("printerConfig"))
                preferences.Set("printerConfig_" + printerClass, request.GetJObject("printerConfig"));
            else if (preferences.GetJObject("printerConfig_" + printerClass) == null)
                preferences.Set("printerConfig_" + printerClass, new JObject());

            // An empty template means none of this storage's own, so the core's one or the
            // default applies.
            if (request.IsProvided("printerBillTemplate"))
            {
                var template = request.GetString("printerBillTemplate").Trim();
                if (string.IsNullOrEmpty(template))
                    preferences.Remove("printerBillTemplate");
                else
                    preferences.Set("printerBillTemplate", template);
            }
            if (request.IsProvided("receiptCopies"))
                preferences.Set("receiptCopies", request.GetInt("receiptCopies"));
            foreach (var key in new[] { "usePrintQueue", "usePrintBuffer", "useCashDrawer", "printToBitmaps" })
            {
                if (request.IsProvided(key))
                    preferences.Set(key, request.GetBool(key));
            }

            // The printer, its queue and the bitmaps fallback are built from these settings when
            // the engine starts.
            mainFiscalService.Restart();
        }

        [RPCMethod(MethodName = "getPrinterData", DoNotCheckShift = true)]
        public void GetPrinterData(RPCRequest request, RequestContext context)
        {
            try
            {
                // "logo" (or nothing) gives the logo and its size, "fonts" the graphic fonts,
                // "printQueue" the queue length (-1 without a queue).
                var data = GetPrinter(context).QueryPrinterData(request.IsProvided("request") ? request.GetString("request") : null);
                foreach (var pair in data)
                    request.Put(pair.Key, pair.Value);
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }
        }

        /// <summary>
        /// The print queue is worked on during the shift too, when a printer got stuck.
        /// </summary>
        [RPCMethod(MethodName = "clearPrintQueue", DoNotCheckShift = true)]
        public void ClearPrintQueue(RPCRequest request, RequestContext context)
        {
            GetPrinter(context).ClearQueue();
        }

        [RPCMethod(MethodName = "restartPrintQueue", DoNotCheckShift = true)]
        public void RestartPrintQueue(RPCRequest request, RequestContext context)
        {
            // The queue's worker skips its pass while the queue is disabled.
            GetPrinter(context).EnablePrinterQueue();
        }

        [RPCMethod(MethodName = "getPrinterTemplates", DoNotCheckShift = true)]
        public void GetPrinterTemplates(RPCRequest request)
        {
            request.Put("templates", DocumentTemplates.GetTemplates());
        }

        [RPCMethod(MethodName = "getPrinterTemplate", DoNotCheckShift = true)]
        public void GetPrinterTemplate(RPCRequest request)
        {
            try
            {
                request.Put("template", DocumentTemplates.GetTemplate(request.GetString("category"), request.GetString("id")));
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }
        }

        /// <summary>
        /// Templates are files of the whole service, not of a module's shift.
        /// </summary>
        [RPCMethod(MethodName = "setPrinterTemplate", DoNotCheckShift = true)]
        public void SetPrinterTemplate(RPCRequest request)
        {
            try
            {
                var template = request.GetObject("template");
                // Empty text deletes the saved file, so the built-in template applies again.
                DocumentTemplates.SetTemplate(new PrintTemplateDTO(template.GetString("category"), template.GetString("id"), false)
                {
                    Text = template.IsProvided("text") ? template.GetString("text") : null
                });
                // Loaded templates are cached, so the next print reads the new one.
                TemplateProcessor.ResetCache();
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }
        }

        #endregion

        #region Smart cards

        [RPCMethod(MethodName = "getSmartCardSettings", DoNotCheckShift = true)]
        public void GetSmartCardSettings(RPCRequest request)
        {
            request.Put("readers", mainFiscalService.GetSmartCardReaders(GetFiscalCore(false)));
            request.Put("smartCardReaderName", GetFiscalModule(true).Preferences.GetString("smartCardReaderName", null));
        }

        [RPCMethod(MethodName = "setSmartCardSettings")]
        public void SetSmartCardSettings(RPCRequest request)
        {
            GetFiscalModule(true).Preferences.Set("smartCardReaderName", request.GetString("smartCardReaderName"));
            // The reader is opened by this name when the engine starts.
            mainFiscalService.Restart();
        }

        [RPCMethod(MethodName = "getExternalSmartCardReaders", DoNotCheckShift = true)]
        public void GetExternalSmartCardReaders(RPCRequest request)
        {
            request.Put("externalSmartCardReaders", GetFiscalCore(false).GlobalPreferences.GetJArray("externalSmartCardReaders") ?? new JArray());
        }

        /// <summary>
        /// A list of the engine, read on every reader lookup, so no restart is needed.
        /// </summary>
        [RPCMethod(MethodName = "setExternalSmartCardReaders", DoNotCheckShift = true)]
        public void SetExternalSmartCardReaders(RPCRequest request)
        {
            var readers = new JArray(request.GetArray("externalSmartCardReaders").Select(t => new JObject { ["name"] = t.GetString("name") }).ToArray());
            if (!GetFiscalCore(false).GlobalPreferences.Set("externalSmartCardReaders", readers))
                throw new RPCException(FiscalErrorEnum.InternalError, "Storage error for externalSmartCardReaders, please try again later");
        }

        #endregion

        #region Section counters, queue and documents

        [RPCMethod(MethodName = "getSectionCounters", DoNotCheckShift = true)]
        public void GetSectionCounters(RPCRequest request)
        {
            request.Put("sectionCounters", new JArray(GetFiscalModule(true).SectionCounterWrapper.Counters.Select(t => new JObject
            {
                ["id"] = t.Id,
                ["name"] = t.Name,
                ["paymentType"] = t.PaymentType,
                ["cashSectionMap"] = t.CashSectionMap,
                ["cashlessSectionMap"] = t.CashlessSectionMap
            }).ToArray()));
            request.Put("paymentTypes", new JArray(Core.FiscalCore.GetPayNames().Select(t => new JObject
            {
                ["id"] = t.Key,
                ["name"] = t.Value
            }).ToArray()));
        }

        [RPCMethod(MethodName = "deleteSectionCounter")]
        public void DeleteSectionCounter(RPCRequest request)
        {
            try
            {
                GetFiscalModule(true).SectionCounterWrapper.DeleteSectionCounter(request.GetInt("id"));
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }
        }

        /// <summary>
        /// No service code reads "useLocalQueue"; it is kept for the app as the module's setting.
        /// </summary>
        [RPCMethod(MethodName = "getQueueSettings", DoNotCheckShift = true)]
        public void GetQueueSettings(RPCRequest request)
        {
            request.Put("useLocalQueue", GetFiscalModule(true).Preferences.GetBool("useLocalQueue", false));
        }

        [RPCMethod(MethodName = "setQueueSettings")]
        public void SetQueueSettings(RPCRequest request)
        {
            GetFiscalModule(true).Preferences.Set("useLocalQueue", request.GetBool("useLocalQueue"));
        }

        [RPCMethod(MethodName = "runQueueLoadTest")]
        public void RunQueueLoadTest(RPCRequest request)
        {
            // The service has no test documents to fill a queue with.
            throw new RPCException(FiscalErrorEnum.UNSUPPORTED, "Нагрузочное тестирование очереди не поддерживается этой версией сервиса");
        }

        [RPCMethod(MethodName = "getDocumentSettings", DoNotCheckShift = true)]
        public void GetDocumentSettings(RPCRequest request, RequestContext context)
        {
            var globalPreferences = GetFiscalCore(false).GlobalPreferences;
            request.Put("logDocumentData", globalPreferences.GetBool("logDocumentData", false));
            request.Put("logTransportData", globalPreferences.GetBool("logTransportData", false));
            request.Put("useTotalCounters", globalPreferences.GetBool("useTotalCounters", false));
            request.Put("receiptUploadEnabled", globalPreferences.GetBool("receiptUploadEnabled", false));
            request.Put("receiptUploadServer", globalPreferences.GetString("receiptUploadServer", ReceiptQueue.DEFAULT_UPLOAD_SERVER));
            request.Put("receiptUploadServers", new JArray(ReceiptQueue.DEFAULT_UPLOAD_SERVER));

            // The module's own upload settings, which ReceiptQueue reads over the core's ones.
            JObject fmSettings = null;
            var fiscalModules = GetFiscalModules(false);
            var fiscalModule = fiscalModules.Length == 0 && context.Empty ? null : GetFiscalModule(false);
            if (fiscalModule != null && (fiscalModule.Preferences.Contains("receiptUploadEnabled") || fiscalModule.Preferences.Contains("receiptUploadServer")))
            {
                fmSettings = new JObject
                {
                    ["receiptUploadEnabled"] = fiscalModule.Preferences.GetBool("receiptUploadEnabled", globalPreferences.GetBool("receiptUploadEnabled", false)),
                    ["receiptUploadServer"] = fiscalModule.Preferences.GetString("receiptUploadServer", globalPreferences.GetString("receiptUploadServer", ReceiptQueue.DEFAULT_UPLOAD_SERVER))
                };
            }
            request.Put("fmSettings", fmSettings);
        }

        [RPCMethod(MethodName = "setDocumentSettings")]
        public void SetDocumentSettings(RPCRequest request, RequestContext context)
        {
            try
            {
                var globalPreferences = GetFiscalCore(false).GlobalPreferences;
                foreach (var key in new[] { "logDocumentData", "logTransportData", "useTotalCounters", "receiptUploadEnabled" })
                {
                    if (request.IsProvided(key))
                        globalPreferences.Set(key, request.GetBool(key));
                }
                if (request.IsProvided("receiptUploadServer"))
                    globalPreferences.Set("receiptUploadServer", request.GetString("receiptUploadServer"));

                // Without fmSettings (null) the module drops its own settings and follows the
                // core's ones again.
                var fiscalModule = GetFiscalModules(false).Length == 0 && context.Empty ? null : GetFiscalModule(false);
                if (fiscalModule != null)
                {
                    if (request.IsProvided("fmSettings"))
                    {
                        var fmSettings = request.GetObject("fmSettings");
                        fiscalModule.Preferences.Set("receiptUploadEnabled", fmSettings.GetBool("receiptUploadEnabled"));
                        fiscalModule.Preferences.Set("receiptUploadServer", fmSettings.GetString("receiptUploadServer"));
                    }
                    else
                    {
                        fiscalModule.Preferences.Remove("receiptUploadEnabled");
                        fiscalModule.Preferences.Remove("receiptUploadServer");
                    }
                }

                // The receipt queues and the transport log flag are read when the module's
                // services are built, so every module of the core builds them again.
                foreach (var module in GetFiscalModules(false))
                    module.SoftRestart();
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }
        }

        /// <summary>
        /// Deletes the module's receipts waiting for upload: the files go, and the module's queue
        /// is built again from the empty folder.
        /// </summary>
        [RPCMethod(MethodName = "clearBillQueue")]
        public void ClearBillQueue(RPCRequest request)
        {
            try
            {
                var fiscalModule = GetFiscalModule(true);
                var queueFolder = System.IO.Path.Combine(fiscalModule.DataFolder, "receiptQueue");
                if (Directory.Exists(queueFolder))
                    Directory.Delete(queueFolder, true);
                fiscalModule.SoftRestart();
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }
        }

        [RPCMethod(MethodName = "getInternalQueueSettings", DoNotCheckShift = true)]
        public void GetInternalQueueSettings(RPCRequest request)
        {
            var preferences = GetFiscalModule(true).Preferences;
            request.Put("internalReceiptUploadEnabled", preferences.GetBool("internalReceiptUploadEnabled", true));
            // Only the module's own server; without it the core's one or the default is used.
            if (preferences.Contains("internalReceiptUploadServer"))
                request.Put("internalReceiptUploadServer", preferences.GetString("internalReceiptUploadServer", null));
        }

        [RPCMethod(MethodName = "setInternalQueueSettings")]
        public void SetInternalQueueSettings(RPCRequest request)
        {
            try
            {
                var fiscalModule = GetFiscalModule(true);
                fiscalModule.Preferences.Set("internalReceiptUploadEnabled", request.GetBool("internalReceiptUploadEnabled"));
                // An empty server drops the module's own one, as an empty URL would switch the
                // upload off.
                var server = request.IsProvided("internalReceiptUploadServer") ? request.GetString("internalReceiptUploadServer").Trim() : string.Empty;
                if (string.IsNullOrEmpty(server))
                    fiscalModule.Preferences.Remove("internalReceiptUploadServer");
                else
                    fiscalModule.Preferences.Set("internalReceiptUploadServer", server);

                // The queue reads its settings when it is built.
                fiscalModule.SoftRestart();
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }
        }

        /// <summary>
        /// An archived document of the module (reports/getDocuments lists them by id): its print
        /// form and the bill it was made from.
        /// </summary>
        [RPCMethod(MethodName = "getDocument", DoNotCheckShift = true, DoNotLogResponse = true)]
        public void GetDocument(RPCRequest request)
        {
            var document = GetFiscalModule(true).ReportsDbHandler.GetDocument(request.GetLong("id"));
            if (document == null)
                throw new RPCException(FiscalErrorEnum.PROCESS_ERROR, "Документ не найден в архиве");

            request.Put("document", new JObject
            {
                ["printDocument"] = Helper.parseJson(document.PrintDocument),
                ["bill"] = document.Bill
            });
        }

        [RPCMethod(MethodName = "setDocument")]
        public void SetDocument(RPCRequest request)
        {
            var fiscalModule = GetFiscalModule(true);
            var id = request.GetLong("id");
            var document = request.GetObject("document");
            var printDocument = document.GetJObject("printDocument");
            var bill = document.IsProvided("bill") ? document.GetJObject("bill") : null;

            // The print form must stay readable for the reprints; an empty one is what the
            // archive keeps for a document without a print form.
            if (printDocument.Count > 0 && PrinterDocumentDTO.FromJSON(printDocument) == null)
                throw new RPCException(FiscalErrorEnum.INVALID_PARAMETER, "Неверная печатная форма документа");

            // The archive is the module's "reports" database, which ReportsDbHandler keeps.
            using (var db = fiscalModule.CreateSqlFacade("reports"))
            {
                var count = db.ExecuteNonQuery("UPDATE DOCUMENTS SET PRINT_DATA=@PRINT_DATA, BILL=@BILL WHERE ID=@ID", new Dictionary<string, object>
                {
                    { "PRINT_DATA", printDocument.ToString(Newtonsoft.Json.Formatting.None) },
                    { "BILL", bill?.ToString(Newtonsoft.Json.Formatting.None) },
                    { "ID", id }
                });
                if (count == 0)
                    throw new RPCException(FiscalErrorEnum.PROCESS_ERROR, "Документ не найден в архиве");
            }
        }

        #endregion

        #region Core, module and service settings

        [RPCMethod(MethodName = "getCoreSettings", DoNotCheckShift = true)]
        public void GetCoreSettings(RPCRequest request)
        {
            request.Put("coreSettings", GetFiscalCore(false).GlobalPreferences.GetJObject("coreSettings") ?? new JObject());
        }

        /// <summary>
        /// The engine's own settings, not a module's, so no shift is checked. The given keys
        /// replace the stored ones; the others stay.
        /// </summary>
        [RPCMethod(MethodName = "setCoreSettings", DoNotCheckShift = true)]
        public void SetCoreSettings(RPCRequest request)
        {
            var globalPreferences = GetFiscalCore(false).GlobalPreferences;
            var coreSettings = globalPreferences.GetJObject("coreSettings") ?? new JObject();
            coreSettings.Merge(request.GetJObject("coreSettings"));

            // The engine's server binds the SSL port when it starts.
            if (coreSettings.ContainsKey("sslEnabled") && Helper.getBool(coreSettings, "sslEnabled"))
            {
                var sslPort = coreSettings["sslPort"]?.Type == JTokenType.Integer ? (int)coreSettings["sslPort"] : 0;
                if (sslPort <= 0 || sslPort > 65535)
                    throw new RPCException(FiscalErrorEnum.INVALID_PARAMETER, "Неверный порт SSL");
            }

            if (!globalPreferences.Set("coreSettings", coreSettings))
                throw new RPCException(FiscalErrorEnum.InternalError, "Storage error for coreSettings, please try again later");

            // The clock, the SSL port and forceFmNumbers are taken when the engine starts.
            mainFiscalService.Restart();
        }

        [RPCMethod(MethodName = "synchronizeTime", DoNotCheckShift = true)]
        public void SynchronizeTime(RPCRequest request)
        {
            // The running internet clock asks the server it was started with (coreSettings).
            var provider = InternetDateTimeProvider.GetCurrentInstance();
            if (provider == null)
                throw new RPCException(FiscalErrorEnum.InvalidOperation, "Синхронизация времени через интернет выключена, сервис использует системное время");

            try
            {
                provider.SynchronizeTime(out var dateTime, out _);
                request.Put("dateTime", dateTime);
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }
        }

        [RPCMethod(MethodName = "getModuleSettings", DoNotCheckShift = true)]
        public void GetModuleSettings(RPCRequest request)
        {
            var fiscalModule = GetFiscalModule(true);
            var preferences = fiscalModule.Preferences;
            request.Put("autoWithdrawal", fiscalModule.AutoWithdrawalOnZReport);
            request.Put("useTotalsInZX", preferences.GetBool("useTotalsInZX", false));
            request.Put("autoCloseShift", preferences.GetBool("autoCloseShift", false));
            request.Put("autoCloseShiftTime", preferences.GetString("autoCloseShiftTime", null));
            request.Put("disallowZeroReceipts", preferences.GetBool("disallowZeroReceipts", false));
            request.Put("autoSelectTaxMode", preferences.GetBool("autoSelectTaxMode", false));
            request.Put("defaultCalcType", preferences.Contains("defaultCalcType") ? fiscalModule.GetDefaultCalcType() : -1);
            request.Put("disableRestart", preferences.GetBool("disableRestart", false));
            request.Put("archiveDocumentsDays", preferences.GetInt("archiveDocumentsDays", 30));

            // The calculation types the registration allows (IsValidCalcType).
            var core = GetFiscalCore(false);
            var calcTypes = fiscalModule.RegistrationData?.CalcTypes;
            request.Put("calcItems", calcTypes != null
                ? new JArray(calcTypes.Select(t => new CalcItemDTO(t, core.GetCalcTypeName(t)).ToJSON()).ToArray())
                : new JArray(core.AvailCalcItems.Select(t => t.ToJSON()).ToArray()));
        }

        [RPCMethod(MethodName = "setModuleSettings")]
        public void SetModuleSettings(RPCRequest request)
        {
            var fiscalModule = GetFiscalModule(true);
            var preferences = fiscalModule.Preferences;

            if (request.IsProvided("defaultCalcType"))
            {
                var defaultCalcType = request.GetInt("defaultCalcType");
                if (defaultCalcType >= 0 && (defaultCalcType > byte.MaxValue || !fiscalModule.IsValidCalcType((byte)defaultCalcType)))
                    throw new RPCException(FiscalErrorEnum.INVALID_PARAMETER, "Признак расчёта " + defaultCalcType + " не разрешён регистрацией");

                if (defaultCalcType >= 0 && fiscalModule.RegistrationData != null)
                    fiscalModule.RegistrationData.DefaultCalcType = (byte)defaultCalcType;
                else if (defaultCalcType >= 0)
                    preferences.Set("defaultCalcType", defaultCalcType);
                else if (fiscalModule.RegistrationData?.CalcTypes?.Length > 0)
                    // Not set: the registration's first type applies, as after registering.
                    fiscalModule.RegistrationData.DefaultCalcType = fiscalModule.RegistrationData.CalcTypes[0];
                else
                    preferences.Remove("defaultCalcType");
            }

            foreach (var key in new[] { "autoWithdrawal", "useTotalsInZX", "autoCloseShift", "disallowZeroReceipts", "autoSelectTaxMode", "disableRestart" })
            {
                if (request.IsProvided(key))
                    preferences.Set(key, request.GetBool(key));
            }
            if (request.IsProvided("autoCloseShiftTime"))
                preferences.Set("autoCloseShiftTime", request.GetString("autoCloseShiftTime"));
            if (request.IsProvided("archiveDocumentsDays"))
                preferences.Set("archiveDocumentsDays", request.GetInt("archiveDocumentsDays"));

            // The archive's retention and the Esep restart flag are read when the engine starts.
            if (request.IsProvided("archiveDocumentsDays") || request.IsProvided("disableRestart"))
                mainFiscalService.Restart();
        }

        [RPCMethod(MethodName = "getOverrideSettings", DoNotCheckShift = true)]
        public void GetOverrideSettings(RPCRequest request)
        {
            request.Put("overrideTaxRates", GetFiscalModule(true).Preferences.GetJArray("overrideTaxRates"));
        }

        [RPCMethod(MethodName = "setOverrideSettings")]
        public void SetOverrideSettings(RPCRequest request)
        {
            var fiscalModule = GetFiscalModule(true);
            var overrides = new JArray();
            if (request.IsProvided("overrideTaxRates"))
            {
                foreach (var item in request.GetArray("overrideTaxRates"))
                {
                    // The items GetOverrideTaxRate reads: a VAT or ST rate code per calculation type.
                    var json = ((RPC.JSONDataStructure)item).Source;
                    var overrideTaxRate = OverrideTaxRate.FromJSON(json);
                    try
                    {
                        // The rate is looked up by its code as GetOverrideTaxRate will do.
                        if (overrideTaxRate == null)
                            throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMETER, "нужны type (VAT или ST), code и calcType");
                        fiscalModule.GetTaxRate(overrideTaxRate.Type, overrideTaxRate.Code);
                    }
                    catch (FiscalCoreException ex)
                    {
                        throw new RPCException(FiscalErrorEnum.INVALID_PARAMETER, "Неверная замена ставки " + json.ToString(Newtonsoft.Json.Formatting.None) + ": " + ex.Message);
                    }
                    overrides.Add(json);
                }
            }

            if (!fiscalModule.Preferences.Set("overrideTaxRates", overrides))
                throw new RPCException(FiscalErrorEnum.InternalError, "Storage error for overrideTaxRates, please try again later");
        }

        [RPCMethod(MethodName = "getPaymentSystems", DoNotCheckShift = true)]
        public void GetPaymentSystems(RPCRequest request)
        {
            // PaymentManager reads the module's list, or the core's one when the module has none.
            var fiscalModule = GetFiscalModule(true);
            var paymentSystems = fiscalModule.Preferences.GetJObject("paymentSystems") ?? fiscalModule.FiscalCore.GlobalPreferences.GetJObject("paymentSystems");
            request.Put("paymentSystems", paymentSystems != null && paymentSystems.ContainsKey("paymentSystems") ? Helper.getArray(paymentSystems, "paymentSystems") : new JArray());
        }

        [RPCMethod(MethodName = "setPaymentSystems")]
        public void SetPaymentSystems(RPCRequest request)
        {
            try
            {
                var fiscalModule = GetFiscalModule(true);
                var previous = fiscalModule.Preferences.GetJObject("paymentSystems");
                var paymentSystems = new JObject
                {
                    ["paymentSystems"] = new JArray(request.GetArrayRaw("paymentSystems"))
                };
                if (!fiscalModule.Preferences.Set("paymentSystems", paymentSystems))
                    throw new FiscalCoreException(FiscalErrorEnum.InternalError, "Storage error for paymentSystems, please try again later");

                // The payment services are built when the module's services start. A service
                // that refuses its settings would leave the module without its services (and
                // unable to start), so the previous list is put back.
                try
                {
                    fiscalModule.SoftRestart();
                }
                catch (Exception ex) when (!(ex is FiscalCoreException))
                {
                    if (previous != null)
                        fiscalModule.Preferences.Set("paymentSystems", previous);
                    else
                        fiscalModule.Preferences.Remove("paymentSystems");
                    fiscalModule.SoftRestart();
                    throw new RPCException(FiscalErrorEnum.INVALID_PARAMETER, "Неверные настройки платёжной системы: " + ex.Message);
                }
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }
        }

        [RPCMethod(MethodName = "clearPaymentSystemTransactions")]
        public void ClearPaymentSystemTransactions(RPCRequest request)
        {
            GetFiscalModule(true).PaymentManager?.ClearInvoices(request.GetString("id"));
        }

        [RPCMethod(MethodName = "getUsers", DoNotCheckShift = true)]
        public void GetUsers(RPCRequest request)
        {
            // With the PIN, which the user dialog edits.
            request.Put("users", new JArray(GetFiscalModule(true).Users.GetAllUsers().Select(JObject.FromObject).ToArray()));
        }

        [RPCMethod(MethodName = "getServiceSettings", DoNotCheckShift = true)]
        public void GetServiceSettings(RPCRequest request)
        {
            var preferences = PreferenceStorage.GlobalPreference;
            request.Put("automaticUpdates", preferences.GetBool("automaticUpdates", false));
            request.Put("1cAdapterSettings", preferences.GetJObject("1cAdapterSettings"));
            request.Put("useAutomaticBackups", preferences.GetBool("useAutomaticBackups", true));
            request.Put("enableBlankCore", preferences.GetBool("enableBlankCore", false));
            request.Put("enableEsepCore", preferences.GetBool("enableEsepCore", false));
            request.Put("disableRequestQueue", preferences.GetBool("disableRequestQueue", false));
        }

        /// <summary>
        /// Settings of the whole service, which it reads when it starts, so it restarts. They
        /// are not a module's, so no shift is checked (a service without modules is set up too).
        /// </summary>
        [RPCMethod(MethodName = "setServiceSettings", DoNotCheckShift = true)]
        public void SetServiceSettings(RPCRequest request)
        {
            var preferences = PreferenceStorage.GlobalPreference;

            if (request.IsProvided("1cAdapterSettings"))
            {
                // The adapter listens on its port for the core named by its mode.
                var adapter = request.GetJObject("1cAdapterSettings");
                if (adapter["enabled"]?.Type == JTokenType.Boolean && (bool)adapter["enabled"])
                {
                    var port = adapter["port"]?.Type == JTokenType.Integer ? (int)adapter["port"] : 0;
                    if (string.IsNullOrEmpty(adapter["core"]?.Type == JTokenType.String ? (string)adapter["core"] : null))
                        throw new RPCException(FiscalErrorEnum.INVALID_PARAMETER, "Не указано ядро адаптера 1C");
                    if (port <= 0 || port > 65535)
                        throw new RPCException(FiscalErrorEnum.INVALID_PARAMETER, "Неверный порт адаптера 1C");
                }
                preferences.Set("1cAdapterSettings", adapter);
            }
            foreach (var key in new[] { "automaticUpdates", "useAutomaticBackups", "enableBlankCore", "enableEsepCore", "disableRequestQueue" })
            {
                if (request.IsProvided(key))
                    preferences.Set(key, request.GetBool(key));
            }

            mainFiscalService.Restart();
        }

        /// <summary>
        /// No service code reads the OPOS driver's settings; they are kept for the app as one
        /// service-wide object.
        /// </summary>
        [RPCMethod(MethodName = "getOPOSSettings", DoNotCheckShift = true)]
        public void GetOPOSSettings(RPCRequest request)
        {
            var settings = PreferenceStorage.GlobalPreference.GetJObject("oposSettings") ?? new JObject();
            request.Put("enabled", settings["enabled"]?.Type == JTokenType.Boolean && (bool)settings["enabled"]);
            request.Put("serviceUrl", settings["serviceUrl"]?.ToString() ?? string.Empty);
            request.Put("fmNumber", settings["fmNumber"]?.ToString() ?? string.Empty);
            request.Put("stRate", settings["stRate"]?.Type == JTokenType.Integer ? (int)settings["stRate"] : -1);
            request.Put("charset", settings["charset"]?.ToString() ?? string.Empty);
        }

        /// <summary>
        /// The body's fmNumber is the driver's module, not a context, so no shift is checked.
        /// </summary>
        [RPCMethod(MethodName = "setOPOSSettings", DoNotCheckShift = true)]
        public void SetOPOSSettings(RPCRequest request)
        {
            var settings = new JObject
            {
                ["enabled"] = request.IsProvided("enabled") && request.GetBool("enabled"),
                ["serviceUrl"] = request.IsProvided("serviceUrl") ? request.GetString("serviceUrl") : string.Empty,
                ["fmNumber"] = request.IsProvided("fmNumber") ? request.GetString("fmNumber") : string.Empty,
                ["stRate"] = request.IsProvided("stRate") ? request.GetInt("stRate") : -1,
                ["charset"] = request.IsProvided("charset") ? request.GetString("charset") : string.Empty
            };
            if (!PreferenceStorage.GlobalPreference.Set("oposSettings", settings))
                throw new RPCException(FiscalErrorEnum.InternalError, "Storage error for oposSettings, please try again later");
        }

        #endregion

        #region Service menu: backups, updates, logs, closing the FN

        /// <summary>
        /// A backup changes nothing, so it is allowed during the shift.
        /// </summary>
        [RPCMethod(MethodName = "createBackup", DoNotCheckShift = true)]
        public void CreateBackup(RPCRequest request)
        {
            try
            {
                mainFiscalService.ServiceBackupManager.CreateBackup(GetFiscalModule(true), true, out var uuid);
                request.Put("uuid", uuid);
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }
        }

        /// <summary>
        /// The body's fmNumber and registrationNumber name the backup, which need not be a module
        /// of this service, so the module's shift is not checked.
        /// </summary>
        [RPCMethod(MethodName = "restoreBackup", DoNotCheckShift = true)]
        public void RestoreBackup(RPCRequest request)
        {
            try
            {
                var registrationNumber = request.IsProvided("registrationNumber") ? request.GetString("registrationNumber") : null;
                mainFiscalService.ServiceBackupManager.RestoreBackup(GetFiscalCore(false), request.GetString("password"), request.GetString("parentTin"),
                    request.GetString("fmNumber"), string.IsNullOrEmpty(registrationNumber) ? null : registrationNumber);
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }

            // The engines read the restored data when they start.
            mainFiscalService.Restart();
        }

        [RPCMethod(MethodName = "checkForUpdates", DoNotCheckShift = true)]
        public void CheckForUpdates(RPCRequest request)
        {
            try
            {
                // Null when the running version is the newest one.
                var update = mainFiscalService.ServiceUpdateManager.CheckForUpdates();
                request.Put("hasUpdate", update != null);
                request.Put("version", update?.Version);
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }
        }

        /// <summary>
        /// An update package (a .zip whose updater/ExecuteUpdate.exe copies the package's files
        /// into the service's folder). It is unpacked at once, so a wrong file is refused; the
        /// reply goes first, then the update holds off new requests, runs and restarts the service.
        /// </summary>
        [RPCMethod(MethodName = "uploadUpdate", DoNotCheckShift = true, DoNotLog = true)]
        public void UploadUpdate(RPCRequest request, RequestContext context)
        {
            var updateManager = mainFiscalService.ServiceUpdateManager;
            string folder;
            try
            {
                folder = updateManager.UnpackUpdate(request.GetString("fileName"), request.GetBase64Bytes("data"));
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }

            var logger = mainFiscalService.Logger;
            // Not as a request: the update waits until this one has ended.
            context.AddPostRequestAction(() => Task.Run(() =>
            {
                try
                {
                    updateManager.InstallUpdate(folder, false);
                }
                catch (Exception e)
                {
                    logger.Log("Update", e);
                }
            }));
        }

        /// <summary>
        /// The service's log lines ("date level [tag] message", as Logger writes them) as
        /// monitoring log items, oldest first: the last lines of the log file.
        /// </summary>
        [RPCMethod(MethodName = "getLogs", DoNotCheckShift = true, DoNotLogResponse = true)]
        public void GetLogs(RPCRequest request)
        {
            const int maxItems = 500;
            const int maxBytes = 256 * 1024;
            var items = new List<MonitoringLogItem>();
            var logFile = (mainFiscalService.Logger as Logger)?.LogFile;
            if (!string.IsNullOrEmpty(logFile) && File.Exists(logFile))
            {
                string text;
                using (var stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    var start = Math.Max(0, stream.Length - maxBytes);
                    stream.Seek(start, SeekOrigin.Begin);
                    text = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                    // A line cut by the start of the window is dropped.
                    if (start > 0)
                        text = text.Substring(text.IndexOf('\n') + 1);
                }

                var linePattern = new Regex(@"^(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})\.\d{3} (INFO|ERROR) (?:\[([^\]]*)\] )?(.*)$");
                string date = null, level = null, tag = null;
                var message = new StringBuilder();
                foreach (var line in text.Split('\n').Select(t => t.TrimEnd('\r')).Append(null))
                {
                    var match = line == null ? null : linePattern.Match(line);
                    if (line != null && !match.Success)
                    {
                        // An exception's further lines belong to the entry above.
                        if (date != null)
                            message.Append('\n').Append(line);
                        continue;
                    }
                    if (date != null)
                    {
                        items.Add(new MonitoringLogItem(level == "ERROR" ? MonitoringLogType.Error : MonitoringLogType.Info,
                            DateTime.ParseExact(date, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), tag, message.ToString().TrimEnd('\n')));
                    }
                    if (line == null)
                        break;
                    date = match.Groups[1].Value;
                    level = match.Groups[2].Value;
                    tag = match.Groups[3].Success ? match.Groups[3].Value : null;
                    message.Clear().Append(match.Groups[4].Value);
                }
            }

            request.Put("logs", new JArray(items.Skip(Math.Max(0, items.Count - maxItems)).Select(t => t.ToJSON()).ToArray()));
        }

        /// <summary>
        /// Closes the fiscal memory from the service menu: unlike commons/closeFN the clock is
        /// not checked first, so a module with a wrong date can still be closed.
        /// </summary>
        [RPCMethod(MethodName = "forceCloseFN")]
        public void ForceCloseFN(RPCRequest request)
        {
            try
            {
                GetFiscalModule(true).CloseFN(request.IsProvided("username") ? request.GetString("username") : string.Empty,
                    request.IsProvided("password") ? request.GetString("password") : string.Empty, request.GetString("cashierName"));
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }
        }

        #endregion
    }
}
