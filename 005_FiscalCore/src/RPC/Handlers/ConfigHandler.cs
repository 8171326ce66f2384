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
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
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
    }
}
