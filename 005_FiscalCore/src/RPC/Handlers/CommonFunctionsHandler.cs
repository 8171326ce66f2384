/*
 * Serves the service-wide RPC methods that need neither a license nor a status check: restarts,
 * version and clock queries, test and report printing, device registration and reregistration,
 * reference data, network settings, license and registration status, user login, and a bridge that
 * lends this machine's smart card reader to another service. Each handler reads its parameters
 * from the RPCRequest and writes its results back into the same object with Put. Most handlers
 * turn FiscalCoreException into RPCException, so the caller gets the core's error code. When the
 * RequestContext is empty, many handlers use the core-level base module, and otherwise the module
 * that belongs to the request. The smart card methods share one cached reader and one lock:
 * getSmartCardConfig opens the reader, sendSmartCardAPDU exchanges packets with it, and
 * terminateSmartCard releases it.
 */
using FiscalCore.Core;
using FiscalCore.Core.Commons;
using FiscalCore.Core.DTO;
using FiscalCore.Core.FN;
using FiscalCore.Core.Commons;
using FiscalCore.Core.Printer;
using FiscalCore.Core.Printer.Receipts;
using FiscalCore.Core.Users;
using FiscalCore.Utils;
using Commons.Fiscal;
using Commons.Users;
using Commons.Utils;
using Newtonsoft.Json.Linq;
using PCSC.Exceptions;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace FiscalCore.RPC.Handlers
{
    public class CommonFunctionsHandler : BaseFunctionsHandler
    {
        /// <summary>
        /// Service-wide object, used to restart the whole service and to search every core for a
        /// suitable module. Lookups for the current core and module go through the inherited
        /// GetFiscalCore, GetFiscalModule and GetFiscalModules helpers.
        /// </summary>
        private readonly IFiscalService mainFiscalService;

        public CommonFunctionsHandler(IFiscalService mainFiscalService, Core.FiscalCore core) : base(core)
        {
            this.mainFiscalService = mainFiscalService;
        }

        public override string Path => "commons";

        /// <summary>
        /// Both overrides return false, so this handler opts out of the license and status
        /// requirements that the base class declares.
        /// </summary>
        public override bool RequiresLicense => false;
        public override bool RequiresStatusCheck => false;

        [RPCMethod(MethodName = "restart")]
        public void Restart(RPCRequest request, RequestContext context)
        {
            // A hard restart wins over everything else, but only when "hard" is present and true.
            // A missing key falls through to the soft branches.
            if (request.IsProvided("hard") && request.GetBool("hard"))
            {
                mainFiscalService.RestartHard();
            }
            else
            {
                // With no request context, the whole service restarts. With a context, only the
                // module for that context does a soft restart.
                if (context.Empty)
                {
                    mainFiscalService.Restart();
                }
                else
                {
                    GetFiscalModule(true).SoftRestart();
                }
            }
        }

        [RPCMethod(MethodName = "getVersion")]
        public void GetVersion(RPCRequest request)
        {
            // Every RPC method in this class returns void and reports its results by writing them
            // into the request object.
            request.Put("serviceVersion", GetFiscalCore(true).ServiceVersion);
            request.Put("coreVersion", GetFiscalCore(true).FiscalModuleVersion);
        }

        [RPCMethod(MethodName = "selfTest")]
        public void SelfTest(RPCRequest request)
        {
            try
            {
                // "printTestQR" defaults to false when absent. The self-test is printed from the
                // current core, not from a per-request module.
                DocumentTemplates.PrintSelfTest(GetFiscalCore(false), request.IsProvided("printTestQR") && request.GetBool("printTestQR"));
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }
        }

        [RPCMethod(MethodName = "printInternal")]
        public void PrintInternal(RPCRequest request, RequestContext context)
        {
            try
            {
                var content = request.GetString("content");
                // Without a context, the core's own printer is used. Otherwise the printer of the
                // context's module is used, so the text comes out on that module's device.
                var printerHelper = context.Empty ? GetFiscalCore(false).Printer : GetFiscalModule(false).Printer;
                // Font size 0 and two null arguments give a plain print with no document name and
                // no receipt output chosen.
                printerHelper.PrintText(0, content, null, null);
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }
        }

        /// <summary>
        /// Follows one of three paths. An activation code without a username starts background
        /// registration on an online or blank module. A core whose base module is an external
        /// wrapper hands the raw request to a module. Any other core performs full local
        /// registration: it validates the fields, picks or creates a module, logs in, sets it up if
        /// needed, builds a REGISTRATION or REREGISTRATION record, processes it, saves the data,
        /// takes a backup and prints the report.
        /// </summary>
        [RPCMethod(MethodName = "register")]
        public void Register(RPCRequest request, RequestContext context)
        {
            // check if our registration mode
            if (request.IsProvided("activationCode") && !request.IsProvided("username"))
            {
                var fiscalModule = GetFiscalCore(false).BaseFiscalModule;
                // Registration by activation code needs an online or blank module. If the current
                // core has neither, the first core across the whole service that has one supplies
                // its base module.
                if (!(fiscalModule is IOnlineFiscalModuleWrapper) && !(fiscalModule is IBlankFiscalModuleWrapper))
                {
                    fiscalModule = mainFiscalService.GetCores().FirstOrDefault(c => c.BaseFiscalModule is IBlankFiscalModuleWrapper || c.BaseFiscalModule is IOnlineFiscalModuleWrapper).BaseFiscalModule;
                }
                fiscalModule.RegisterInBackground(null, request.GetString("activationCode"));
            }
            else
            {
                // перерегистрация или повторная регистрация
                var regAlreadyCreated = !string.IsNullOrEmpty(context.RegistrationNumber);
                // A registration number in the context means the device was registered before,
                // which leads to a reregistration. A fiscal memory number means an existing module
                // can be reused.
                var fmAlreadyCreated = !string.IsNullOrEmpty(context.FmNumber);

                var core = GetFiscalCore(false);

                // различные варианты регистрации автомата (не фискализации)
                if (core.BaseFiscalModule is IExternalFiscalModuleWrapper)
                {
                    // Reuses the module whose FiscalMemoryNumber matches the context. The
                    // ?.Equals(...) == true test skips modules that have no number yet. When
                    // nothing matches, or the context has no number, a fresh module is created
                    // from the base module.
                    var fiscalModuleWrapper = fmAlreadyCreated ? GetFiscalModules(true).FirstOrDefault(r => r.FiscalMemoryNumber?.Equals(context.FmNumber) == true) : null;
                    fiscalModuleWrapper ??= GetFiscalCore(true).BaseFiscalModule.CreateFiscalModule();
                    // A module that is already set up is refused while its shift is open. A null
                    // state counts as a closed shift.
                    if (fiscalModuleWrapper.HasSetup && fiscalModuleWrapper.GetState()?.ShiftOpened == true)
                    {
                        throw new RPCException(FiscalErrorEnum.ERR_FM_SETUP, "Смена должна быть закрыта");
                    }
                    // The order matters: the module takes the request data, starts its background
                    // work, backs itself up, and then prints a report. A null record is passed
                    // because this path builds none.
                    fiscalModuleWrapper.ProcessRegistrationRequest(request);
                    fiscalModuleWrapper.InitBackground();
                    fiscalModuleWrapper.FiscalCore.FiscalService.ServiceBackupManager.CreateBackupBackground(fiscalModuleWrapper);
                    fiscalModuleWrapper.PrintRegistrationReport(null, fiscalModuleWrapper.RegistrationData);
                }
                else
                {
                    // запрашиваем нужно ли обновить данные ккм
                    var forceReregistration = request.IsProvided("updateReasons") && request.GetArrayRaw("updateReasons").Length > 0;

                    // Required fields are read directly. Optional ones fall back to defaults:
                    // company name and TIN become empty strings so that login data can fill them
                    // later, location becomes null and is rejected later, and the activation code
                    // becomes empty.
                    var username = request.GetString("username");
                    var password = request.GetString("password");
                    var serialNumber = request.GetString("serialNumber");
                    var place = request.GetString("place");
                    // Each raw element goes through Convert.ToByte, so a value outside 0..255
                    // throws before any module is touched.
                    var taxSystems = request.GetArrayRaw("taxSystems").Select(Convert.ToByte).ToArray();
                    // "calcTypes" is preferred. Without it, the same list is read from
                    // "operationTypes".
                    var calcTypes = request.IsProvided("calcTypes") ? request.GetArrayRaw("calcTypes").Select(Convert.ToByte).ToArray() : request.GetArrayRaw("operationTypes").Select(Convert.ToByte).ToArray();
                    var vatFlag = request.GetBool("vatFlag");
                    var companyName = request.IsProvided("companyName") ? request.GetString("companyName") : string.Empty;
                    var tin = request.IsProvided("tin") ? request.GetString("tin") : string.Empty;
                    var businessType = request.GetInt("businessType");
                    var serviceType = request.GetInt("serviceType");
                    var taxDepartment = request.GetInt("taxDepartment");
                    var streetNumber = request.GetString("streetNumber");
                    var route = request.GetString("route");
                    var postalCode = request.GetString("postalCode");
                    var administrativeArea1 = request.GetString("administrativeArea1");
                    var administrativeArea2 = request.GetString("administrativeArea2");
                    var locality = request.GetString("locality");
                    var location = request.IsProvided("location") ? request.GetString("location") : null;
                    var cashierName = request.GetString("cashierName");
                    var activationCode = request.IsProvided("activationCode") ? request.GetString("activationCode") : string.Empty;

                    // These checks run before a module is chosen or created, so a request missing
                    // the serial number, calculation types or tax systems leaves no new module
                    // behind.
                    if (string.IsNullOrEmpty(serialNumber))
                    {
                        throw new RPCException(FiscalErrorEnum.ERR_FM_SETUP, "Серийный номер ККМ не введён");
                    }

                    if (calcTypes.Length == 0)
                    {
                        throw new RPCException(FiscalErrorEnum.ERR_FM_SETUP, "Предметы расчёта не выбраны");
                    }

                    if (taxSystems.Length == 0)
                    {
                        throw new RPCException(FiscalErrorEnum.ERR_FM_SETUP, "Системы налогообложения не выбраны");
                    }
                    // Remains null for a first registration. It is filled only on the
                    // reregistration branch and then passed to ProcessRegistration.
                    int[] updateReasons = null;

                    // в первую очередь пробуем регистрироваться с помощью модуля который был передан в контексте
                    var fiscalModule = (!regAlreadyCreated) ? (!fmAlreadyCreated ? (forceReregistration ? GetFiscalModule(true) : GetFiscalCore(true).BaseFiscalModule.CreateFiscalModule()) : GetFiscalModules(true).FirstOrDefault(r => r.FiscalMemoryNumber?.Equals(context.FmNumber) == true) ?? GetFiscalCore(true).BaseFiscalModule.CreateFiscalModule()) : GetFiscalModule(true);

                    FnRecord regRecord;
                    AuthDataDTO authData;
                    // The number is read before anything changes, so it is null for a fresh module
                    // and carries over on reregistration. The next step also turns a forced update
                    // into a reregistration when the chosen module already holds registration
                    // data, even if the context had no registration number.
                    var registrationNumber = fiscalModule.RegistrationData?.RegistrationNumber;

                    // проверяем что на найденном модуле мы уже регистрировались
                    if (regAlreadyCreated == false && forceReregistration && fiscalModule.RegistrationData != null)
                        regAlreadyCreated = true;

                    // The inner catches convert every error into an RPCException. The outer catch
                    // then stops a module that never got set up before rethrowing, whatever the
                    // error was.
                    try
                    {
                        try
                        {
                            // The module takes in the request before login, so its own request
                            // handling runs first.
                            fiscalModule.ProcessRegistrationRequest(request);

                            // If login returns null, a placeholder is built whose fields are empty
                            // apart from the company name and TIN taken from the request.
                            authData = fiscalModule.DoUserLogin(username, password) ?? new AuthDataDTO(string.Empty, string.Empty, string.Empty, string.Empty, companyName, tin);
                            // Registration needs a closed shift. The date and time check comes
                            // next, with its flag set to false.
                            if (fiscalModule.GetState().ShiftOpened)
                                throw new RPCException(FiscalErrorEnum.ERR_FM_SETUP, "Смена должна быть закрыта");
                            SystemTimeHelper.ValidateDateTime(fiscalModule, false);

                            // Request values win, and login data only fills blanks. For example,
                            // an empty "tin" plus a login that returns a TIN means the login's TIN
                            // is recorded.
                            if (string.IsNullOrEmpty(companyName))
                                companyName = authData?.CompanyName;
                            if (string.IsNullOrEmpty(tin))
                                tin = authData?.TIN;

                            // For a first registration, Setup runs only on a module that is not
                            // set up yet. A non-empty fiscal memory number it returns is stored on
                            // the module.
                            if (!regAlreadyCreated)
                            {
                                if (!fiscalModule.HasSetup)
                                {
                                    var fmNumber = fiscalModule.Setup(authData, request);
                                    if (!string.IsNullOrEmpty(fmNumber))
                                        fiscalModule.FiscalMemoryNumber = fmNumber;
                                }
                                regRecord = new FnRecord(FnRecordType.REGISTRATION);
                            }
                            else
                            {
                                // Reregistration expects fiscal memory that is already set up.
                                // Otherwise the call fails with ERR_FN_FORMAT.
                                if (!fiscalModule.HasSetup)
                                    throw new FiscalCoreException(FiscalErrorEnum.ERR_FN_FORMAT, "Фискальное ядро обнаружило данные регистрации, но фискальная память не настроена");

                                regRecord = new FnRecord(FnRecordType.REREGISTRATION);

                                updateReasons = request.GetArrayRaw("updateReasons").Select(Convert.ToInt32).ToArray();
                            }
                            // Location is mandatory. Its absence fails the call with ERR_FM_SETUP
                            // through the catch below.
                            if (string.IsNullOrEmpty(location))
                                throw new FiscalCoreException(FiscalErrorEnum.ERR_FM_SETUP, "Cannot detect GPS location, please provide coordinates manually");
                        }
                        catch (FiscalCoreException fcex)
                        {
                            // Core errors keep their own code.
                            throw new RPCException(fcex);
                        }
                        catch (Exception ex)
                        {
                            // Any other error is logged on the module and reported as ERR_FM_SETUP
                            // with only its message.
                            fiscalModule.Logger.Log(ex);
                            throw new RPCException(FiscalErrorEnum.ERR_FM_SETUP, ex.Message);
                        }
                    }
                    catch
                    {
                        if (!fiscalModule.HasSetup)
                            fiscalModule.Stop();
                        throw;
                    }

                    // Empty optional parts are dropped together with their separator. Postal code,
                    // route, street number and location always appear. For example, "100", "Town",
                    // two empty areas, "Main", "7" and "1.5,2.5" give "100, Town, Main, 7,
                    // 1.5,2.5".
                    var address = $"{postalCode}, {(!string.IsNullOrEmpty(locality) ? locality + ", " : "")}{(!string.IsNullOrEmpty(administrativeArea1) ? administrativeArea1 + ", " : "")}{(!string.IsNullOrEmpty(administrativeArea2) ? administrativeArea2 + ", " : "")}{route}, {streetNumber}, {location}";
                    // The same parts are kept separately, with a fixed country string, for code
                    // that needs the structured address next to the flat one.
                    var addressDTO = new AddressDTO(
                         "Кыргызстан"
                         , postalCode
                         , locality
                         , administrativeArea1
                         , administrativeArea2
                         , route
                         , streetNumber
                         , location
                         );

                    // Combines the request values, the TIN and company name possibly filled from
                    // login, the registration number read earlier, and the core's current time as
                    // the registration date.
                    var registrationData = new RegistrationData(fiscalModule, username
                        , tin, registrationNumber
                        , serialNumber, cashierName
                        , address, place, companyName
                        , taxSystems, vatFlag
                        , businessType, serviceType, taxDepartment, calcTypes
                        , GetFiscalCore(true).Now, addressDTO
                    );
                    // Empty when the request had no activation code.
                    registrationData.ActivationCode = activationCode;

                    try
                    {
                        // Fields go in a fixed order. Repeated tags get one entry per selected
                        // value, so tax systems [1, 4] add two SETTINGS_BIT_FLAG fields, and each
                        // calculation type adds its own SELL_OPERATION_TYPE field.
                        regRecord
                            .Add(TLVField.Make(FnTag.USER_NAME, registrationData.Username))
                            .Add(TLVField.Make(FnTag.USER_TIN, registrationData.UserTIN));

                        foreach (var v in registrationData.TaxSystems)
                            regRecord.Add(TLVField.Make(FnTag.SETTINGS_BIT_FLAG, v));

                        regRecord.Add(TLVField.Make(FnTag.ENABLE_VAT, registrationData.VatFlag)).Add(TLVField.Make(FnTag.BUSINESS_TYPE_CODE, registrationData.BusinessType)).Add(TLVField.Make(FnTag.BUSINESS_USE_TYPE, registrationData.ServiceType)).Add(TLVField.Make(FnTag.TAX_ORGAN_CODE, registrationData.TaxDepartment));

                        foreach (var v in registrationData.CalcTypes)
                            regRecord.Add(TLVField.Make(FnTag.SELL_OPERATION_TYPE, v));

                        regRecord
                            .Add(TLVField.Make(FnTag.FD_DATETIME, registrationData.RegistrationDate))
                            .Add(TLVField.Make(FnTag.KKM_SERIAL_NUMBER, registrationData.SerialNumber))
                            .Add(TLVField.Make(FnTag.CASHIER_NAME, registrationData.CashierName))
                            .Add(TLVField.Make(FnTag.PAYMENT_ADDRESS, registrationData.Address))
                            .Add(TLVField.Make(FnTag.COMPANY_PLACE, registrationData.Place))
                            .Add(TLVField.Make(FnTag.AGENT_TYPE, 1u)); // default

                        // The module receives the record before it is processed, along with the
                        // raw request, the lists and the update reasons, which are null for a
                        // first registration.
                        fiscalModule.ProcessRegistration(authData, regRecord, registrationData, addressDTO, request, taxSystems, calcTypes, updateReasons);

                        // The update-reason field is appended after ProcessRegistration and only
                        // for a reregistration, built as a bitmask from the reason codes read
                        // earlier.
                        if (regRecord.Type == FnRecordType.REREGISTRATION)
                        {
                            regRecord.Add(TLVField.Make(FnTag.UPDATE_REASON, updateReasons.toBitmask()));
                        }

                        // The processed record replaces the local one, and that processed record
                        // is the one printed below.
                        regRecord = fiscalModule.ProcessDocument(regRecord);

                        // Stores the data on the module, and then sets the defaults on the same
                        // object.
                        fiscalModule.UpdateRegistrationData(registrationData);
                        // The defaults take the first selected entries. calcTypes and taxSystems
                        // are known to be non-empty from the checks above.
                        registrationData.DefaultTaxSystem = taxSystems[0];
                        registrationData.DefaultCalcType = calcTypes[0];
                        // The backup and the report come last, after the record and the data have
                        // been stored.
                        fiscalModule.FiscalCore.FiscalService.ServiceBackupManager.CreateBackupBackground(fiscalModule);

                        fiscalModule.PrintRegistrationReport(regRecord, registrationData);
                    }
                    catch (FiscalCoreException fcex)
                    {
                        // The exception is written to the console and then converted, keeping the
                        // core's error code.
                        Console.WriteLine(fcex);
                        throw new RPCException(fcex);
                    }
                }
            }
        }

        [RPCMethod(MethodName = "updateRESTData")]
        public void UpdateRESTData(RPCRequest request, RequestContext context)
        {
            try
            {
                // Missing credentials become empty strings rather than failing the call.
                var username = request.IsProvided("username") ? request.GetString("username") : "";
                var password = request.IsProvided("password") ? request.GetString("password") : "";
                // Without a context, the core's base module fetches the data. Otherwise the
                // request's module does.
                var fiscalModule = context.Empty ? GetFiscalCore(true).BaseFiscalModule : GetFiscalModule(true);

                var authData = fiscalModule.DoUserLoginWithCache(username, password);
                fiscalModule.UpdateRESTData(authData);
                // load base catalog, because we don't know which version is the newest right now
                if (GetFiscalCore(true).FiscalModules.Length > 0)
                {
                    GetFiscalModule(false).LoadBaseCatalog(authData);
                }
                // The whole service restarts after the refresh, whatever module was used.
                mainFiscalService.Restart();
            }
            catch (Exception ex)
            {
                // Every failure, including one from login, becomes ERR_FM_SETUP with only its
                // message.
                throw new RPCException(FiscalErrorEnum.ERR_FM_SETUP, ex.Message);
            }
        }

        [RPCMethod(MethodName = "getRESTData")]
        public void GetRESTData(RPCRequest request, RequestContext context)
        {
            try
            {
                // Data is refreshed when it has never been loaded or when "forced" is true.
                // Credentials are required only in that case.
                if (!GetFiscalCore(true).RestDataLoaded || (request.IsProvided("forced") && request.GetBool("forced")))
                {
                    if (!request.IsProvided("username") || !request.IsProvided("password"))
                    {
                        throw new FiscalCoreException(FiscalErrorEnum.ERR_FM_SETUP, "Параметры username и password обязательны для первого/принудительного запроса данных");
                    }

                    // Runs the refresh handler, which also restarts the service, before any list
                    // is read below.
                    UpdateRESTData(request, context);
                }

                // The scope is lower-cased, so "TaxRates" matches "taxrates". A missing scope
                // means "all".
                var scope = request.IsProvided("scope") ? request.GetString("scope").ToLower() : "all";
                // Both rate lists are built before the switch and sorted by rate. Only "all" and
                // "taxrates" use them.
                var stTaxRatesJson = new JArray(GetFiscalCore(true).GetTaxRates(TaxType.ST).OrderBy(t => t.Rate).Select(t => t.ToJSON()).ToArray());
                var vatTaxRatesJson = new JArray(GetFiscalCore(true).GetTaxRates(TaxType.VAT).OrderBy(t => t.Rate).Select(t => t.ToJSON()).ToArray());
                switch (scope)
                {
                    case "all":
                        // Each list is sorted by bit number or code, so the output order is stable
                        // across calls.
                        request.Put("taxSystems", new JArray(GetFiscalCore(true).AvailTaxSystems.OrderBy(t => t.BitNumber).Select(t => t.ToJSON()).ToArray()));
                        request.Put("calcItems", new JArray(GetFiscalCore(true).AvailCalcItems.OrderBy(t => t.BitNumber).Select(t => t.ToJSON()).ToArray()));
                        request.Put("taxDepartments", new JArray(GetFiscalCore(true).AvailTaxDepartments.OrderBy(t => t.Code).Select(t => t.ToJSON()).ToArray()));
                        request.Put("businessTypes", new JArray(GetFiscalCore(true).AvailBusinessTypes.OrderBy(t => t.Code).Select(t => t.ToJSON()).ToArray()));
                        request.Put("serviceTypes", new JArray(GetFiscalCore(true).AvailServiceTypes.OrderBy(t => t.Code).Select(t => t.ToJSON()).ToArray()));
                        request.Put("reregistrationReasons", new JArray(GetFiscalCore(true).ReregistrationReasons.OrderBy(t => t.BitNumber).Select(t => t.ToJSON()).ToArray()));

                        request.Put("taxRates", new JObject { { "st", stTaxRatesJson }, { "vat", vatTaxRatesJson } });
                        break;
                    case "taxsystems":
                        request.Put("taxSystems", new JArray(GetFiscalCore(true).AvailTaxSystems.OrderBy(t => t.BitNumber).Select(t => t.ToJSON()).ToArray()));
                        break;
                    case "calcitems":
                        request.Put("calcItems", new JArray(GetFiscalCore(true).AvailCalcItems.OrderBy(t => t.BitNumber).Select(t => t.ToJSON()).ToArray()));
                        break;
                    case "taxdepartments":
                        request.Put("taxDepartments", new JArray(GetFiscalCore(true).AvailTaxDepartments.OrderBy(t => t.Code).Select(t => t.ToJSON()).ToArray()));
                        break;
                    case "businesstypes":
                        request.Put("businessTypes", new JArray(GetFiscalCore(true).AvailBusinessTypes.OrderBy(t => t.Code).Select(t => t.ToJSON()).ToArray()));
                        break;
                    case "servicetypes":
                        request.Put("serviceTypes", new JArray(GetFiscalCore(true).AvailServiceTypes.OrderBy(t => t.Code).Select(t => t.ToJSON()).ToArray()));
                        break;
                    case "reregistrationreasons":
                        request.Put("reregistrationReasons", new JArray(GetFiscalCore(true).ReregistrationReasons.OrderBy(t => t.BitNumber).Select(t => t.ToJSON()).ToArray()));
                        break;
                    case "taxrates":
                        request.Put("taxRates", new JObject { { "st", stTaxRatesJson }, { "vat", vatTaxRatesJson } });
                        break;
                    default:
                        // An unknown scope throws here. The outer catch turns it into ERR_FM_SETUP
                        // with this message.
                        throw new FiscalCoreException(FiscalErrorEnum.ERR_FM_SETUP, "Scope " + scope + " is not supported");
                }
            }
            catch (Exception ex)
            {
                throw new RPCException(FiscalErrorEnum.ERR_FM_SETUP, ex.Message);
            }
        }

        [RPCMethod(MethodName = "getNetworkConfigs")]
        public void GetNetworkConfigs(RPCRequest request)
        {
            try
            {
                var profilesFile = "networkProfiles.KG.json";
                // Reads the profile file from the "tools" folder under the core's base folder on
                // every call, so edits to the file are seen without a restart.
                var jObject = Helper.parseJson(File.ReadAllText(System.IO.Path.Combine(Core.FiscalCore.BASE_FOLDER, "tools", profilesFile)));
                // The object for the base module's mode is picked from that file.
                var jConfigs = Helper.getObject(jObject, GetFiscalCore(false).BaseFiscalModule.Mode, true);
                request.Put("configs", jConfigs);
            }
            catch (Exception ex)
            {
                // Any failure, including a missing file or a missing mode, is reported as
                // ERR_FN_SETUP.
                throw new RPCException(FiscalErrorEnum.ERR_FN_SETUP, ex.Message);
            }
        }

        [RPCMethod(MethodName = "getNetworkConfig")]
        public void GetNetworkConfig(RPCRequest request)
        {
            // Returns the six stored settings as they are, without validating them.
            var networkConfig = GetFiscalCore(false).NetworkConfig;

            request.Put("ofdAddress", networkConfig.OfdAddress);
            request.Put("ofdPort", networkConfig.OfdPort);
            request.Put("restUrl", networkConfig.RestUrl);
            request.Put("receiptUrl", networkConfig.ReceiptUrl);
            request.Put("receiptWebsite", networkConfig.ReceiptWebSite);
            request.Put("ffdVersion", networkConfig.FFDVersion);
        }

        [RPCMethod(MethodName = "setNetworkConfig")]
        public void SetNetworkConfig(RPCRequest request)
        {
            try
            {
                // A partial update: only the keys present in the request are overwritten. The port
                // is stored as a string, and ffdVersion as an integer.
                var networkConfig = GetFiscalCore(false).NetworkConfig;

                if (request.IsProvided("ofdAddress"))
                    networkConfig.OfdAddress = request.GetString("ofdAddress");
                if (request.IsProvided("ofdPort"))
                    networkConfig.OfdPort = request.GetString("ofdPort");
                if (request.IsProvided("restUrl"))
                    networkConfig.RestUrl = request.GetString("restUrl");
                if (request.IsProvided("receiptUrl"))
                    networkConfig.ReceiptUrl = request.GetString("receiptUrl");
                if (request.IsProvided("receiptWebsite"))
                    networkConfig.ReceiptWebSite = request.GetString("receiptWebsite");
                if (request.IsProvided("ffdVersion"))
                    networkConfig.FFDVersion = request.GetInt("ffdVersion");

                // The settings object is assigned back to the core, and the whole service restarts
                // afterwards.
                GetFiscalCore(true).NetworkConfig = networkConfig;
                mainFiscalService.Restart();
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }
        }

        [RPCMethod(MethodName = "getDateTime")]
        public void GetDateTime(RPCRequest request)
        {
            // Uses the core's clock, the same Now that registration stamps on its records.
            request.Put("dateTime", GetFiscalCore(false).Now);
        }

        [RPCMethod(MethodName = "getLicenseStatus")]
        public void GetLicenseStatus(RPCRequest request)
        {
            var fiscalModule = GetFiscalModule(true);
            // The license is validated before it is read, so the answer reflects that validation
            // rather than an older result.
            fiscalModule.ValidateLicense(false);

            if (fiscalModule.IsLicenseValid())
            {
                request.Put("isLicenseValid", true);
                request.Put("licenseExpirationDate", fiscalModule.GetLicenseExpirationDate().dateToStringShort());
            }
            else
            {
                request.Put("isLicenseValid", false);
                // When the license is invalid, the enum statuses are sent as their integer values
                // together with the message.
                request.Put("licenseStatus", (int)fiscalModule.GetLicenseStatus());
                request.Put("licenseServerStatus", (int)fiscalModule.GetLicenseServerStatus());
                request.Put("licenseMessage", fiscalModule.GetLicenseMessage());
            }
        }

        [RPCMethod(MethodName = "getAllRegistrations")]
        public void GetAllRegistrations(RPCRequest request)
        {
            var fiscalModules = GetFiscalModules(true);

            var registrationsJson = new JArray();

            // Adds one JSON entry per module of the current core. An empty module list gives an
            // empty array.
            foreach (var fiscalModule in fiscalModules)
            {
                var regJson = new JObject();regJson.put("coreMode", fiscalModule.Mode);
                regJson.put("isFmSetup", fiscalModule.HasSetup);regJson.put("fmNumber", fiscalModule.FiscalMemoryNumber);regJson.put("fmExpirationDate", fiscalModule.FiscalMemoryExpirationDate.dateToUrlStringWithSeconds());

                RegistrationData registrationData = null;

                // A failure while reading registration data is swallowed, and that module is
                // reported as not registered.
                try
                {
                    registrationData = fiscalModule.RegistrationData;
                }
                catch { }

                regJson.put("isRegistered", registrationData != null);regJson.put("registrationNumber", registrationData?.RegistrationNumber);regJson.put("registrationData", registrationData?.ToJSON());
                // Lets the module add fields of its own to its entry.
                fiscalModule.FillAdditionalRegistrationData(regJson);
                registrationsJson.Add(regJson);
            }

            request.Put("registrations", registrationsJson);
        }

        [RPCMethod(MethodName = "getRegistrationStatus")]
        public void GetRegistrationStatus(RPCRequest request)
        {
            BaseFiscalModuleWrapper baseFiscalModule = GetFiscalCore(false).BaseFiscalModule;

            request.Put("coreMode", baseFiscalModule.Mode);
            // Defaults are written first, so the response still has these keys if the module
            // lookup below throws. Later Put calls replace them.
            request.Put("isFmSetup", false);request.Put("fmNumber", null);request.Put("fmExpirationDate", null);

            RegistrationData registrationData = null;

            // Any failure, including having no module, is swallowed. The response then reports
            // false or null for the module fields.
            try
            {
                var fiscalModule = GetFiscalModule(true);
                request.Put("isFmSetup", fiscalModule.HasSetup);request.Put("fmNumber", fiscalModule.FiscalMemoryNumber);request.Put("fmExpirationDate", fiscalModule.FiscalMemoryExpirationDate.dateToUrlStringWithSeconds());

                registrationData = fiscalModule.RegistrationData;
            }
            catch { }

            request.Put("isRegistered", registrationData != null);request.Put("registrationNumber", registrationData?.RegistrationNumber);request.Put("registrationData", registrationData?.ToJSON());
        }

        [RPCMethod(MethodName = "printLastDocument")]
        public void PrintLastDocument(RPCRequest request)
        {
            try
            {
                var fiscalModule = GetFiscalModule(true);
                var printerDocument = fiscalModule.LastPrinterDocument;

                // With no stored document nothing is printed and no bitmaps are returned.
                if (printerDocument != null)
                {
                    // Only the first receipt output from the options is used.
                    var printOptions = new PrintOptions(request);

                    if (printerDocument.Document == null)
                    {
                        // A document without rows is printed as plain text at its stored font
                        // size. The two false arguments take the immediatePrint and ignoreFailed
                        // positions seen in PrintText below.
                        var bitmaps = GetFiscalModule(true).Printer.PrintText(printerDocument.FontSize, printerDocument.Text, "lastDocument", printOptions.ReceiptOutputs.FirstOrDefault(), false, false);

                        if (bitmaps != null)
                            request.Put("bitmaps", bitmaps);
                    }
                    else
                    {
                        // A document with rows is printed from those rows together with its stored
                        // data.
                        var bitmaps = GetFiscalModule(true).Printer.PrintRows(printerDocument.Document.Rows, "lastDocument", printerDocument.Data, printOptions.ReceiptOutputs.FirstOrDefault(), false, false);

                        if (bitmaps != null)
                            request.Put("bitmaps", bitmaps);
                    }
                }
            }
            catch (FiscalCoreException fcex)
            {
                throw new RPCException(fcex);
            }
        }

        [RPCMethod(MethodName = "printLastWithdrawal")]
        public void PrintLastWithdrawal(RPCRequest request)
        {
            try
            {
                var fiscalModule = GetFiscalModule(true);
                var printerDocument = fiscalModule.LastWithdrawalDocument;

                if (printerDocument != null)
                {
                    var printOptions = new PrintOptions(request);
                    // Prints the stored text under the "lastDocument" name with the first receipt
                    // output.
                    var bitmaps = GetFiscalModule(true).Printer.PrintText(printerDocument.FontSize, printerDocument.Text, "lastDocument", printOptions.ReceiptOutputs.FirstOrDefault(), false, false);
                    if (bitmaps != null)
                        request.Put("bitmaps", bitmaps);
                }
            }
            catch (FiscalCoreException fcex)
            {
                throw new RPCException(fcex);
            }
        }

        [RPCMethod(MethodName = "printLastZReport")]
        public void PrintLastZReport(RPCRequest request)
        {
            try
            {
                var fiscalModule = GetFiscalModule(true);
                var printerDocument = fiscalModule.LastZReport;

                if (printerDocument != null)
                {
                    var printOptions = new PrintOptions(request);
                    // Prints the stored text under the "lastZReport" name with the first receipt
                    // output.
                    var bitmaps = GetFiscalModule(true).Printer.PrintText(printerDocument.FontSize, printerDocument.Text, "lastZReport", printOptions.ReceiptOutputs.FirstOrDefault(), false, false);
                    if (bitmaps != null)
                        request.Put("bitmaps", bitmaps);
                }
            }
            catch (FiscalCoreException fcex)
            {
                throw new RPCException(fcex);
            }
        }

        [RPCMethod(MethodName = "printTotalsReport")]
        public void PrintTotalsReport(RPCRequest request)
        {
            var printToBitmaps = request.IsProvided("printToBitmaps") && request.GetBool("printToBitmaps");
            try
            {
                // Bitmaps are returned only when the module produces them. The receipt returned
                // through the out parameter is not used.
                var ret = GetFiscalModule(true).PrintTotalsReport(new PrintOptions(request), out var fiscalReceipt);
                if (ret != null)
                    request.Put("bitmaps", ret);
            }
            catch (FiscalCoreException fcex)
            {
                throw new RPCException(fcex);
            }
        }

        [RPCMethod(MethodName = "printShiftTotalReport")]
        public void PrintShiftTotalReport(RPCRequest request)
        {
            // Both bounds are parsed as local time. This happens outside the try, so a parse error
            // is not converted into an RPCException.
            var from = Helper.parseDate(request.GetString("from"), DateTimeStyles.AssumeLocal);
            var to = Helper.parseDate(request.GetString("to"), DateTimeStyles.AssumeLocal);

            var printToBitmaps = request.IsProvided("printToBitmaps") && request.GetBool("printToBitmaps");
            try
            {
                var ret = GetFiscalModule(true).PrintShiftTotalReport(from, to, new PrintOptions(request), out var fiscalReceipt);
                if (ret != null)
                    request.Put("bitmaps", ret);
            }
            catch (FiscalCoreException fcex)
            {
                throw new RPCException(fcex);
            }
        }

        [RPCMethod(MethodName = "printText")]
        public void PrintText(RPCRequest request)
        {
            var text = request.GetString("text");
            // Both flags default to false when absent.
            var immediatePrint = request.IsProvided("immediatePrint") && request.GetBool("immediatePrint");
            var printOptions = new PrintOptions(request);
            var ignoreFailed = request.IsProvided("ignoreFailed") && request.GetBool("ignoreFailed");
            try
            {
                GetFiscalModule(false).Printer.PrintText(0, text, null, printOptions.ReceiptOutputs.FirstOrDefault(), immediatePrint, ignoreFailed);
            }
            catch (FiscalCoreException fcex)
            {
                throw new RPCException(fcex);
            }
        }

        [RPCMethod(MethodName = "clearCache")]
        public void ClearCache(RPCRequest request, RequestContext context)
        {
            var core = GetFiscalCore(false);
            // Clears the cache of this core's web server for the calling context.
            core.FiscalService.GetWebServerForCore(core).ClearCache(context);
        }


        [RPCMethod(MethodName = "auth")]
        public void Auth(RPCRequest request, RequestContext context)
        {
            var pinCode = request.GetString("pin");
            BaseFiscalModuleWrapper baseFiscalModule;
            try
            {
                // Falls back to the core's base module when no module can be found for the
                // request, so a PIN login still works.
                baseFiscalModule = GetFiscalModule(false);
            }
            catch (Exception)
            {
                baseFiscalModule = GetFiscalCore(false).BaseFiscalModule;
            }
            baseFiscalModule.Auth(pinCode);
            request.Put("user", baseFiscalModule.CurrentUser.ToJson());
        }

        [RPCMethod(MethodName = "logout")]
        public void Logout()
        {
            GetFiscalModule(true).Logout();
        }
        [RPCMethod(MethodName = "getCashiers")]
        public void GetCashiers(RPCRequest request)
        {
            // Keeps users that hold at least one CASHIER role and returns their short JSON form.
            request.Put("cashiers", new JArray(GetFiscalModule(true).Users.GetAllUsers().Where(u => u.Roles.Any(r => r.Type == RoleTypeEnum.CASHIER)).Select(c => c.ToShortJson()).ToArray()));
        }
        [RPCMethod(MethodName = "validateUserData")]
        public void ValidateUserData(RPCRequest request)
        {
            try
            {
                // Absent fields are passed as null rather than empty strings.
                var email = request.IsProvided("email") ? request.GetString("email") : null;
                var phone = request.IsProvided("phone") ? request.GetString("phone") : null;

                GetFiscalModule(true).SenderService.Validate(email, phone);
            }
            catch (FiscalCoreException fcex)
            {
                throw new RPCException(fcex);
            }
        }

        [RPCMethod(MethodName = "closeFN")]
        public void CloseFN(RPCRequest request)
        {
            try
            {
                // The date and time check runs before any parameter is read, so a bad clock fails
                // the call first.
                SystemTimeHelper.ValidateDateTime(GetFiscalModule(true), false);

                var cashierName = request.GetString("cashierName");
                // Missing credentials become empty strings.
                var username = request.IsProvided("username") ? request.GetString("username") : "";
                var password = request.IsProvided("password") ? request.GetString("password") : "";

                GetFiscalModule(true).CloseFN(username, password, cashierName);
            }
            catch (FiscalCoreException fcex)
            {
                throw new RPCException(fcex);
            }
        }

        /// <summary>
        /// The reader this service lends to a remote SmartCardFacade ("http:" reader name on
        /// another service), held from its getSmartCardConfig until terminateSmartCard.
        /// </summary>
        private SmartCardFacade remoteSmartCard;
        /// <summary>
        /// The same object guards opening and clearing remoteSmartCard, and it is handed to
        /// ExecuteWithLock for each packet exchange.
        /// </summary>
        private readonly object remoteSmartCardLock = new object();

        /// <summary>
        /// Opens the first reader of this machine; external ("http:") readers are skipped, so a
        /// remote reader is never lent on. Without a reader the facade refuses with its error.
        /// </summary>
        private SmartCardFacade GetRemoteSmartCard()
        {
            lock (remoteSmartCardLock)
            {
                try
                {
                    // The ??= opens the reader once and reuses it until terminateSmartCard clears
                    // it. If opening throws, the field stays null and the next call tries again.
                    return remoteSmartCard ??= SmartCardFacade.GetCardFacade(SmartCardFacade.GetSmartCardReaders(GetFiscalCore(false)).FirstOrDefault(r => !r.StartsWith("http:")));
                }
                catch (PCSCException ex)
                {
                    // Reader errors are reported as SMARTCARD_ERROR with their message. Core
                    // errors keep their own code.
                    throw new RPCException(FiscalErrorEnum.SMARTCARD_ERROR, ex.Message);
                }
                catch (FiscalCoreException ex)
                {
                    throw new RPCException(ex);
                }
            }
        }

        [RPCMethod(MethodName = "getSmartCardConfig")]
        public void GetSmartCardConfig(RPCRequest request)
        {
            // The first step of a session, because it opens the reader if it is not open yet.
            request.Put("maxBuffer", GetRemoteSmartCard().MaxBuffer);
        }

        /// <summary>
        /// Sends the remote side's APDU to the local card; the reply goes back whole, with its
        /// status word, for the remote side to check.
        /// </summary>
        [RPCMethod(MethodName = "sendSmartCardAPDU")]
        public void SendSmartCardAPDU(RPCRequest request)
        {
            // Opening stays outside the try because GetRemoteSmartCard already converts its own
            // errors.
            var card = GetRemoteSmartCard();
            try
            {
                // The packet arrives as Base64, and the reply is sent back in Base64.
                var answer = card.ExecuteWithLock(remoteSmartCardLock, () => card.SendPacket(request.GetBase64Bytes("packet"), false));
                request.Put("responsePacket", Helper.bytesToBase64(answer));
            }
            catch (PCSCException ex)
            {
                throw new RPCException(FiscalErrorEnum.SMARTCARD_ERROR, ex.Message);
            }
            catch (FiscalCoreException ex)
            {
                throw new RPCException(ex);
            }
        }

        [RPCMethod(MethodName = "terminateSmartCard")]
        public void TerminateSmartCard(RPCRequest request)
        {
            lock (remoteSmartCardLock)
            {
                // Does nothing when no reader is open. After it runs, the next smart card call
                // opens a fresh facade.
                remoteSmartCard?.Dispose();
                remoteSmartCard = null;
            }
        }
    }
}
