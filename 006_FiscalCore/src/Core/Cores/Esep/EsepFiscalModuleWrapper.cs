/*
 * Connects the fiscal core to an external fiscal service over HTTP at a configured URL. It turns
 * the core's documents into JSON requests and reads the results back from the PDF receipts the
 * service returns. Every call goes through ExecuteRequest, which adds the token and
 * registration-number headers, logs in again on 401, re-verifies the PIN or restarts the local
 * javaw process on certain error codes, and retries once. Connection settings, the access token,
 * the tax settings and the last shift number live in preferences: InitPreferences loads them, and
 * registration, auth and receipt parsing write them. ProcessRegistrationRequest has to run first,
 * because it stores the URL, credentials and PIN that every request depends on.
 */
using System.Net;
using Commons;
using FiscalCore;
using FiscalCore.Core;
using FiscalCore.Core.Cores;
using FiscalCore.Core.DTO;
using FiscalCore.Core.Printer.Receipts;
using FiscalCore.RPC;
using FiscalCore.RPC.Handlers.Internal;
using FiscalCore.Utils;
using FiscalCore.Utils.Externals;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Commons.Utils;
using Commons.Fiscal;
using FiscalCore.Core.Commons;
using Commons.DTO;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace FiscalCore.Core.Cores.Esep
{

    public class EsepFiscalModuleWrapper : BaseFiscalModuleWrapper, IExternalFiscalModuleWrapper
    {
        /// <summary>
        /// Relative folder of the local javaw launcher. RestartEsep places it under %LOCALAPPDATA%
        /// or under a Windows user profile's AppData\Local.
        /// </summary>
        private const string ESEP_PATH = @"Programs\Fiscal Connector\bin";
        /// <summary>
        /// Process name used to find running launcher processes and to ask the tray handler to
        /// restart them.
        /// </summary>
        private const string ESEP_LAUNCHER = "javaw";
        /// <summary>
        /// CheckEsepRunning starts the launcher with these arguments.
        /// </summary>
        private const string TEST_ESEP_ARGS = "-m kg.salyk.esepdriverdesktop/kg.salyk.esepdriverdesktop.Main ACTIVE_PROFILE=test";
        /// <summary>
        /// RestartEsep uses these instead of the test arguments whenever IsTestNetwork is false.
        /// </summary>
        private const string PROD_ESEP_ARGS = "-m kg.salyk.esepdriverdesktop/kg.salyk.esepdriverdesktop.Main ACTIVE_PROFILE=prod";


        public const string FM_MODE = "ESEP";
        public const string MODEL_NAME = "RenvoNex-F";
        public const string MODEL_VERSION = "1.0";
        public const string REST_API_URL = "https://lk.salyk.kg/web-control";
        public const string QR_URL = "https://tax.salyk.kg/tax-web-control/client/api/v1/ticket";
        /// <summary>
        /// Matches six digits framed by ", " and "," (for example ", 123456,") in the joined
        /// address lines of an open-shift receipt. Group 1 holds the digits.
        /// </summary>
        private static readonly Regex POSTAL_CODE_REGEX = new Regex(", (\\d{6}),");

        /// <summary>
        /// Base URI for every command. ExecuteRequest resolves each command with new Uri(base,
        /// command), so a base without a trailing slash loses its last path segment.
        /// </summary>
        private Uri serviceUrl;
        private string login;
        private string password;
        private string registrationNumber;
        /// <summary>
        /// Sent with registrationNumber by VerifyPin.
        /// </summary>
        private string pin;
        /// <summary>
        /// Set from auth replies and persisted under "sessionData" by UpdateSessionData. When it is
        /// null or empty, requests carry no Authorization header.
        /// </summary>
        private string accessToken;
        private string serialNumber;
        /// <summary>
        /// Environment.TickCount64 value, in milliseconds, of the last restart attempt. RestartEsep
        /// uses it to skip restarts less than 3 s apart.
        /// </summary>
        private long lastRestartTime;
        private bool vatFlag;
        /// <summary>
        /// When true, the error codes that would restart the local process and any transport
        /// failure throw immediately instead of restarting and retrying.
        /// </summary>
        private bool disableRestart = false;
        /// <summary>
        /// These three totals are parsed by SyncCash from report text, converted by
        /// Helper.createMoney, and handed to cashRegister.ReSyncCash. A label missing from a report
        /// keeps the previous value.
        /// </summary>
        private BigInteger depositedAmount = BigInteger.Zero;
        private BigInteger withdrawnAmount = BigInteger.Zero;
        private BigInteger cash = BigInteger.Zero;
        /// <summary>
        /// Allowed VAT/ST/calculation-type combinations from the service. An empty array is what
        /// makes the tax methods call LoadTaxRates first.
        /// </summary>
        private TaxSettings[] taxSettings = new TaxSettings[0];

        public EsepFiscalModuleWrapper() : base()
        {
        }

        public EsepFiscalModuleWrapper(FiscalCore fiscalCore) : base(fiscalCore)
        {
        }

        /// <summary>
        /// Factory the base class uses to build a new instance bound to the given core.
        /// </summary>
        protected override BaseFiscalModuleWrapper CreateFiscalModuleInternal(FiscalCore fiscalCore)
        {
            return new EsepFiscalModuleWrapper(fiscalCore);
        }        

        public override string Mode => FM_MODE;
        public override string Version => MODEL_VERSION;
        public override string ModelName => MODEL_NAME;
        public override string ModelVersion => MODEL_VERSION;
        /// <summary>
        /// Taken from the core's network config rather than fixed here.
        /// </summary>
        public override int FFDVersion => fiscalCore.NetworkConfig.FFDVersion;
        /// <summary>
        /// Always false, so RestartEsep always picks PROD_ESEP_ARGS.
        /// </summary>
        public override bool IsTestNetwork => false;

        public override NetworkConfig GetDefaultNetworkConfig()
        {
            return new NetworkConfig("", "", REST_API_URL, QR_URL, "tax.salyk.kg", 100);
        }

        public override void InitBackgroundInternal()
        {
            InitPreferences();
        }

        /// <summary>
        /// Copies stored settings into fields. It runs at background init and again inside
        /// ProcessRegistrationRequest after new values are stored. A failure while reading tax
        /// settings is logged and leaves the previous array in place.
        /// </summary>
        private void InitPreferences()
        {
            serviceUrl = new Uri(preferences.GetString("serviceUrl"));
            login = preferences.GetString("login");
            password = preferences.GetString("password");
            registrationNumber = preferences.GetString("registrationNumber");
            serialNumber = preferences.GetString("serialNumber");
            pin = preferences.GetString("pin");
            vatFlag = preferences.GetBool("vatFlag", true);
            disableRestart = preferences.GetBool("disableRestart", false);
            // Reads the token from the {"accessToken": ...} object written by UpdateSessionData. A
            // missing object or key leaves it null.
            JObject jSession = preferences.GetJObject("sessionData");
            accessToken = jSession?["accessToken"]?.ToString();
            try
            {
                // Same {"taxSettings":[...]} shape that LoadTaxRates saves.
                JObject taxSettingsObj = preferences.GetJObject("taxSettings");
                if (taxSettingsObj != null && taxSettingsObj.ContainsKey("taxSettings"))
                {
                    JArray taxArray = Helper.getArray(taxSettingsObj, "taxSettings");
                    this.taxSettings = taxArray.Select(t => t.ToObject<TaxSettings>()).ToArray();
                }
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        }

        /// <summary>
        /// Adds the connection details to the registration record. Password and PIN are not
        /// included.
        /// </summary>
        public override void FillAdditionalRegistrationData(JObject data)
        {
            data["serviceUrl"] = serviceUrl.ToString();
            data["login"] = login;
            data["serialNumber"] = serialNumber;
            data["vatFlag"] =vatFlag;
        }

        /// <summary>
        /// The service holds the device state, so there is nothing to initialise here.
        /// </summary>
        public override void Init(bool fullInit)
        {
        }

        /// <summary>
        /// Rates come only from LoadTaxRates, so values passed here are ignored.
        /// </summary>
        public override void SetTaxRates(TaxType taxType, byte[] rates)
        {
        }

        /// <summary>
        /// Prefers the setting whose calculation type equals the default, then the first setting,
        /// then an empty TaxSettings whose codes are 0. Example: settings (calc 1, VAT 2, ST 0) and
        /// (calc 3, VAT 1, ST 1) with default calc 3 give VAT code 1 and ST code 1. With default
        /// calc 5 they give VAT code 2 and ST code 0.
        /// </summary>
        public override TaxRate GetDefaultTaxRate(TaxType type)
        {            
            if (taxSettings.Length == 0)
            {
                LoadTaxRates();
            }
            TaxSettings tax = taxSettings?.FirstOrDefault(t => t.CalculationItemAttributeCode == GetDefaultCalcType()) ?? taxSettings?.FirstOrDefault() ?? new TaxSettings();
            switch (type)
            {
                case TaxType.VAT:
                    return fiscalCore.GetTaxRate(type, tax.VatRate);
                case TaxType.ST:
                    return fiscalCore.GetTaxRate(type, tax.StRate);
                default:
                    throw new ArgumentException(nameof(type));
            }
        }

        /// <summary>
        /// True only when at least one allowed setting uses this code. The pairing with the other
        /// tax or the calculation type is checked by IsValidCombination, not here.
        /// </summary>
        public override bool IsValidTaxRate(TaxType type, byte taxNum)
        {
            if (taxSettings.Length == 0)
            {
                LoadTaxRates();
            }
            // The ?. makes each arm a nullable bool, so result is null only when taxSettings
            // itself is null, which becomes false below.
            var result = type switch
            {
                TaxType.VAT => taxSettings?.Any(t => t.VatRate == taxNum),
                TaxType.ST => taxSettings?.Any(t => t.StRate == taxNum),
                _ => throw new ArgumentException(nameof(type))
            };
            return result ?? false;
        }
        /// <summary>
        /// Checks the code against the service's list before the base lookup. The message names ST
        /// (НСП) or VAT (НДС).
        /// </summary>
        public override TaxRate GetTaxRate(TaxType type, byte taxNum)
        {
            if (taxSettings.Length == 0)
            {
                LoadTaxRates();
            }
            if (!IsValidTaxRate(type, taxNum)) {
                if (type == TaxType.ST) {
                    throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMS, $"Не найдена ставка НСП с кодом {taxNum}");
                }
                throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMS, $"Не найдена ставка НДС с кодом {taxNum}");
            }
            return base.GetTaxRate(type, taxNum);
        }

        /// <summary>
        /// The base maps the percentage to a core code, and that code must then appear in
        /// taxSettings. A rate the core knows but the service doesn't allow still throws.
        /// </summary>
        public override TaxRate GetTaxRate(TaxType type, decimal taxRate)
        {
            if (taxSettings.Length == 0)
            {
                LoadTaxRates();
            }
            var result = base.GetTaxRate(type, taxRate);
            if (!IsValidTaxRate(type, result.Code)) {
                if (type == TaxType.ST)
                {
                    throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMS, $"Не найдена ставка НСП {taxRate}%");
                }
                throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMS, $"Не найдена ставка НДС {taxRate}%");
            }
            return result;
        }

        /// <summary>
        /// True only when some allowed setting has this calculation type.
        /// </summary>
        public override bool IsValidCalcType(byte calcType)
        {
            if (taxSettings.Length == 0)
            {
                LoadTaxRates();
            }
            return taxSettings?.Any(t => t.CalculationItemAttributeCode == calcType) == true;
        }

        /// <summary>
        /// All three codes must match in one setting. Valid codes spread over different settings
        /// don't count.
        /// </summary>
        public override bool IsValidCombination(byte stNum, byte vatNum, byte calcType)
        {
            if (taxSettings.Length == 0)
            {
                LoadTaxRates();
            }
            return taxSettings?.Any(t => t.StRate == stNum && t.VatRate == vatNum && t.CalculationItemAttributeCode == calcType) == true;
        }

        /// <summary>
        /// Logs in through SendAuth and returns only the token DTO. The fiscal memory number and
        /// the new RegistrationData are discarded, though SendAuth still updates the existing
        /// registrationData in place.
        /// </summary>
        protected override AuthDataDTO DoUserLoginInternal(string username, string password)
        {
            return SendAuth(username, password, out string fmNumber, out RegistrationData regData);
        }

        /// <summary>
        /// Logs in with the given credentials, using allowAuthorization=false. When the call returns
        /// 401 the reply is parsed without another login attempt. The method builds new
        /// RegistrationData from the reply and also updates the current registrationData in place
        /// when one exists.
        /// </summary>
        private AuthDataDTO SendAuth(string username, string password, out string fmNumber, out RegistrationData regData)
        {
            // Captured before the request and used as the registration date only when no
            // registrationData exists yet.
            var t = fiscalCore.Now;
            JObject req = new JObject {
                ["login"] = username,
                ["password"] = password
            };
            // With allowAuthorization false, the request body holding the password is not logged,
            // and a 401 is not answered with another login.
            JObject resp = ExecuteRequest<JObject>("auth", req, false, true);
            string newAccessToken = Helper.getString(resp, "accessToken");
            string companyName = Helper.getString(resp, "fullName");
            string cashierName = Helper.getString(resp, "cashierName");
            string tin = Helper.getString(resp, "tin");
            string regNum = Helper.getString(resp, "registrationNumber");
            fmNumber = Helper.getString(resp, "fiscalMemoryNumber");
            // Each JSON element is cast to byte.
            byte[] taxSystems = Helper.getArray(resp, "taxSystemCodes").Select(t => (byte)t).ToArray();
            byte[] calcTypes = Helper.getArray(resp, "calcItemAttrCodes").Select(t => (byte)t).ToArray();
            string locationAddress = Helper.getString(resp, "locationOriginalAddress");
            int businessType = Helper.getInt(resp, "entrepreneurshipObjectCode");
            int serviceType = Helper.getInt(resp, "businessActivityCode");
            int taxAuthorityCode = Helper.getInt(resp, "taxAuthorityDepartmentCode");            
            // Keeps the current default calculation type while the service still lists it,
            // otherwise takes the first listed one. Example: current default 3 with reply [1,3]
            // stays 3, while reply [1,2] gives 1.
            byte calcType = registrationData != null && calcTypes.Contains(registrationData.DefaultCalcType) ? registrationData.DefaultCalcType : calcTypes[0];
            // The first tax system in the reply always becomes the default.
            byte taxSystem = taxSystems[0];
            // Only the country and the street part are filled, from the service's location
            // address.
            var address = new AddressDTO("Кыргызстан", String.Empty, locationAddress, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty);

            // Place and registration date carry over from the existing data. Without existing data
            // they fall back to the company name and t.
            regData = new RegistrationData(this, username, tin, regNum, serialNumber, cashierName, locationAddress, registrationData?.Place ?? companyName, companyName, taxSystems, vatFlag, businessType, serviceType, taxAuthorityCode, calcTypes, registrationData?.RegistrationDate ?? t, address)
            {
                DefaultTaxSystem = taxSystem,
                DefaultCalcType = calcType,
            };
            if (registrationData != null) {
                registrationData.RegistrationNumber = regNum;
                registrationData.CompanyName = companyName;
                registrationData.Address = locationAddress;
                registrationData.UserTIN = tin;
                registrationData.BusinessType = businessType;
                registrationData.ServiceType = serviceType;
                registrationData.TaxDepartment = taxAuthorityCode;
                registrationData.TaxSystems = taxSystems;
                registrationData.CalcTypes = calcTypes;
                registrationData.DefaultTaxSystem = taxSystem;
                registrationData.DefaultCalcType = calcType;
                registrationData.CashierName = cashierName;
            }
            // Returns the submitted credentials with the new token.
            return new AuthDataDTO(username, password, newAccessToken, null, companyName, tin);
        }
        /// <summary>
        /// True once ProcessRegistrationRequest has stored the fiscal memory number from the
        /// service.
        /// </summary>
        public override bool HasSetup => FiscalMemoryNumber != null;
        public BigInteger DepositedAmount => depositedAmount;
        public BigInteger WithdrawnAmount => withdrawnAmount;
        public BigInteger Cash => cash;

        /// <summary>
        /// Sends one command: a GET when data is null, otherwise a POST of compact JSON. The result
        /// is a PdfHelper for PDF replies, a JArray when T is JArray and the body parses as one, or
        /// else a JObject. allowAuthorization permits one re-login on 401, and canRetry permits one
        /// restart or PIN re-verification. A returned PdfHelper belongs to the caller, who must
        /// dispose it.
        /// </summary>
        private T ExecuteRequest<T>(string command, JObject data, bool allowAuthorization = true, bool canRetry = true)
        {
            CheckIsRunning();
            // The whole exchange, including retries, runs under requestLock. Nested calls to
            // ExecuteRequest, SendAuth and VerifyPin re-enter it on the same thread, which C#
            // locks allow.
            lock (requestLock)
            {
                Uri uri = new Uri(serviceUrl, command);
                using (var request = new HttpRequestMessage())
                {
                    // Request logging happens only when allowAuthorization is true, which leaves
                    // out the auth call and any repeat after a re-login.
                    if (logTransportData && allowAuthorization)
                    {
                        if (data != null)
                        {
                            Log($"{uri}: {ToLogData(data)}");
                        } else
                        {
                            Log($"{uri}");
                        }
                    }
                    request.RequestUri = uri;
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        // The token itself is passed as the header's scheme value, with no
                        // separate parameter.
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(accessToken);
                    }
                    // Every call asks for PDF output and names the registration number.
                    request.Headers.Add("Response-Type", "PDF");
                    request.Headers.Add("Registration-Number", registrationNumber);
                    if (data != null)
                    {
                        request.Content = new StringContent(data.ToString(Formatting.None), System.Text.Encoding.UTF8, "application/json");
                        request.Method = HttpMethod.Post;
                    } else
                    {
                        request.Method = HttpMethod.Get;
                    }
                    try
                    {
                        using var response = httpClient.Send(request);
                        // On 401 with authorization allowed, it logs in with the stored login and
                        // password, persists the new token, and repeats once with
                        // allowAuthorization false, so a second 401 falls through to body parsing.
                        // canRetry is reset to its default of true for that repeat.
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            if (allowAuthorization)
                            {
                                AuthDataDTO session = SendAuth(login, password, out string fmNumber, out RegistrationData regData);
                                accessToken = session.AccessToken;
                                UpdateSessionData();
                                return ExecuteRequest<T>(command, data, false);
                            }
                        }
                        var respContent = response.Content;
                        // A PDF reply is wrapped as a stream without reading it. Callers that
                        // expect a PdfHelper get one only through this branch.
                        if ("application/pdf".Equals(respContent?.Headers.ContentType?.MediaType))
                        {
                            return (T)(object)new PdfHelper(respContent.ReadAsStream());
                        } else
                        {
                            // Blocks on the body read while requestLock is held.
                            string resp = respContent.ReadAsStringAsync().Result;
                            JToken respObject = null;
                            try
                            {
                                // For JArray requests it tries an array first. If that fails, it
                                // parses an object, so an error object returned to an array
                                // request is still checked for errorCode below.
                                if (typeof(T) == typeof(JArray)) {
                                    try
                                    {
                                        JArray array = Helper.parseJsonArray(resp);
                                        Log(array.ToString(Formatting.None));
                                        return (T)(object)array;
                                    } catch
                                    {
                                    }
                                }
                                respObject = Helper.parseJson(resp);
                            }
                            catch (Exception)
                            {
                                if (logTransportData)
                                {
                                    Log(resp);
                                }
                                throw;
                            }
                            if (logTransportData)
                            {
                                Log(ToLogData((JObject)respObject));
                            }
                            JObject respJson = respObject as JObject;
                            if (respJson.ContainsKey("errorCode"))
                            {
                                int errorCode = Helper.getInt(respJson, "errorCode");
                                switch (errorCode)                                                  
                                {
                                    // For these three codes it restarts the local process and
                                    // repeats once with canRetry false, keeping
                                    // allowAuthorization. When restarts are disabled or the retry
                                    // is spent, it throws with the service message and the code.
                                    case 4007:
                                    case 4009:
                                    case 40416:
                                        {
                                            if (canRetry && !disableRestart)
                                            {
                                                Log(ToLogData(respJson));
                                                RestartEsep();
                                                return ExecuteRequest<T>(command, data, allowAuthorization, false);                                                
                                            }
                                            throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMS, Helper.getString(respJson, "message"), 0, errorCode);
                                        }
                                    // The service is asking for the PIN to be verified again.
                                    // VerifyPin goes back through ExecuteRequest. The original
                                    // request is then repeated once with canRetry=false, and a
                                    // repeated 40417 or one on verify-pin itself throws.
                                    case 40417:
                                        if (canRetry && !command.Equals("verify-pin", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            VerifyPin();
                                            return ExecuteRequest<T>(command, data, allowAuthorization, false);
                                        }
                                        throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMS, Helper.getString(respJson, "message"), 0, errorCode);
                                    // On state-shift only, this code is replaced by
                                    // {"shiftOpened": true}. GetState then sees an open shift with
                                    // no openShiftDateTime.
                                    case 40920:
                                        if (command.Equals("state-shift", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            respJson = new JObject
                                            {
                                                ["shiftOpened"] = true
                                            };
                                        } else
                                        {
                                            throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMS, Helper.getString(respJson, "message"), 0, errorCode);
                                        }
                                        break;
                                    default:
                                        throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMS, Helper.getString(respJson, "message"), 0, errorCode);

                                }
                            }
                            // A reply carrying "error" instead of "errorCode" becomes
                            // EXTERNAL_DEVICE_ERROR with that text.
                            if (respJson.ContainsKey("error"))
                            {
                                throw new FiscalCoreException(FiscalErrorEnum.EXTERNAL_DEVICE_ERROR, Helper.getString(respJson, "error"));
                            }
                            return (T)(object)respJson;
                        }
                    } catch (FiscalCoreException)
                    {
                        throw;
                    } catch (Exception ex) {
                        if (canRetry && !disableRestart)
                        {
                            Log(ex);
                            RestartEsep();
                            return ExecuteRequest<T>(command, data, allowAuthorization, false);
                        }
                        throw ProcessException(ex, uri.ToString());
                    }
                }
            }
        }
        /// <summary>
        /// Windows only. If the launcher exists under the expanded ESEP_PATH and no javaw process
        /// runs from that exact file, it starts one in all desktop sessions with the test-profile
        /// arguments and waits one second.
        /// </summary>
        private void CheckEsepRunning()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                string esepPath = Environment.ExpandEnvironmentVariables(ESEP_PATH);
                string esepLauncher = Path.Combine(esepPath, "javaw.exe");
                if (File.Exists(esepLauncher))
                {
                    if (!Process.GetProcessesByName(ESEP_LAUNCHER).Any(p => esepLauncher.Equals(p.MainModule?.FileName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        ExternalsFacade.StartAppInAllDesktopSession(esepLauncher, TEST_ESEP_ARGS, esepPath);
                        Thread.Sleep(1000);
                    }
                }
            }
        }
        /// <summary>
        /// Best-effort restart of the local javaw service. Errors are only logged, and callers of
        /// ExecuteRequest repeat their request whether or not the restart succeeded.
        /// </summary>
        private void RestartEsep()
        {
            // Skips restarts less than 3000 ms after the last attempt. Example: last attempt at
            // tick 100000 and now 101500 gives a 1500 difference, so it returns at once.
            if (Math.Abs(lastRestartTime - Environment.TickCount64) < 3000)
            {
                return;
            }
            // On other platforms nothing happens and the caller simply retries.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                lastRestartTime = Environment.TickCount64;
                Log("Attempt to restart ESEP");
                try
                {
                    // Looks first in the current account's local app data folder.
                    string esepPath = Path.Combine(Environment.ExpandEnvironmentVariables("%LOCALAPPDATA%"), EsepFiscalModuleWrapper.ESEP_PATH);
                    if (!File.Exists(Path.Combine(esepPath, "javaw.exe")))
                    {
                        // Otherwise it scans the user profile folders listed in the registry and
                        // stops at the first one whose AppData\Local contains the launcher.
                        using (var regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList"))
                        {
                            if (regKey != null)
                            {
                                foreach (var subKey in regKey.GetSubKeyNames())
                                {
                                    using (var k = regKey.OpenSubKey(subKey))
                                    {
                                        string path = k?.GetValue("ProfileImagePath") as string;
                                        if (!string.IsNullOrEmpty(path))
                                        {
                                            var altPath = Path.Combine(path, "AppData", "Local", EsepFiscalModuleWrapper.ESEP_PATH);
                                            if (File.Exists(Path.Combine(esepPath = altPath, "javaw.exe")))
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    string esepArgs = IsTestNetwork ? TEST_ESEP_ARGS : PROD_ESEP_ARGS;
                    Log($"Attempt to restart {ESEP_LAUNCHER} processes in {esepPath} with args {esepArgs}");
                    // The tray handler performs the restart. A failure result throws into the
                    // catch below, where it is logged.
                    var result = TrayHandler.RequestProcessRestart(ESEP_LAUNCHER, esepPath, esepArgs);
                    
                    if (result.Success)
                    {
                        // Polls serviceUrl every 500 ms for up to 10 s until any HTTP response
                        // arrives, then waits another 5 s. In the worst case this is 20 polls,
                        // about 10 s, plus 5 s, so roughly 15 s.
                        var waitTime = 10000;
                        while (waitTime > 0)
                        {
                            try
                            {
                                var response = httpClient.GetAsync(serviceUrl).Result;
                                response.Dispose();
                                break;
                            } catch
                            {

                            }
                            waitTime -= 500;
                            Thread.Sleep(500);
                        }
                        
                        Thread.Sleep(5000);
                        Log("Restart complete");
                    } else
                    {
                        throw new Exception(result.Error);
                    }
                }
                catch (Exception ex)
                {
                    Log(ex);
                }
            }
        }

        /// <summary>
        /// Masks accessToken, password and pin on a deep copy so the logged object is untouched.
        /// Only top-level keys are masked.
        /// </summary>
        private string ToLogData(JObject data)
        {
            var clone = (JObject)data.DeepClone();
            if (clone.ContainsKey("accessToken"))
            {
                clone["accessToken"] = "****";
            }
            if (clone.ContainsKey("password"))
            {
                clone["password"] = "****";
            }
            if (clone.ContainsKey("pin"))
            {
                clone["pin"] = "****";
            }
            return clone.ToString(Formatting.None);
        }

        /// <summary>
        /// Sends the stored registration number and PIN through ExecuteRequest, so it can itself
        /// re-login or restart. After setup, a different fiscal module number in the reply throws.
        /// Before setup there is nothing to compare. On success it stores the memory expiration
        /// date.
        /// </summary>
        private void VerifyPin()
        {
            JObject req = new JObject
            {
                ["registrationNumber"] = registrationNumber,
                ["pin"] = pin
            };
            JObject resp =  ExecuteRequest<JObject>("verify-pin", req);
            string fmNum = Helper.getString(resp, "fiscalModuleNumber");
            if (HasSetup && !FiscalMemoryNumber.Equals(fmNum))
            {

                throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMS, $"Несовпадение номера фискального модуля {fmNum}/{FiscalMemoryNumber}");
            }
            FiscalMemoryExpirationDate = Helper.getDateTime(resp, "fmExpirationDate");
        }

        /// <summary>
        /// Registration happens in ProcessRegistrationRequest, so there is nothing to do here.
        /// </summary>
        public override void ProcessRegistrationInternal(AuthDataDTO authData, FnRecord fnRecord, RegistrationData registrationData, AddressDTO addressData, RPCRequest request, byte[] taxSystems, byte[] calcTypes, int[] updateReasons)
        {
        }

        /// <summary>
        /// Combines the stored shift number with the service's shift state. A closed shift, or a
        /// stored number of 0, is reported with a null shift number.
        /// </summary>
        public override FiscalModuleStateDTO GetState()
        {
            var t = fiscalCore.Now;
            uint shiftNum = GetShiftNumber();
            JObject shiftResp = ExecuteRequest<JObject>("state-shift", null);
            bool opened = Helper.getBool(shiftResp, "shiftOpened");
            // Default open date comes from SystemTimeHelper, and the service's openShiftDateTime
            // replaces it when present and non-empty.
            var shiftOpenedDate = SystemTimeHelper.GetOpenShiftDate(this);
            if (shiftResp.ContainsKey("openShiftDateTime") && !string.IsNullOrEmpty(Helper.getString(shiftResp, "openShiftDateTime")))
            {
                shiftOpenedDate = Helper.getDateTime(shiftResp, "openShiftDateTime");
            }
            else if (t - shiftOpenedDate < TimeSpan.FromDays(1))
            {
                shiftOpenedDate = t.AddDays(-1);
            }
            if (!opened)
            {
                shiftNum = 0;
            }
            return new FiscalModuleStateDTO(this, opened, FiscalMemoryExpirationDate, shiftNum > 0 ? shiftNum : null)
            {
                ShiftOpenedDate = shiftOpenedDate,
            };
        }

        public override uint GetShiftNumber()
        {
            // Value last written by ParseLine when a receipt's shift number was parsed.
            return (uint)Preferences.GetLong("shiftNumber");
        }

        /// <summary>
        /// Splits the text into lines and puts each parsed field into the record, replacing any
        /// field with the same tag.
        /// </summary>
        private void ParseReceipt(FnRecord record, string text, IDictionary<string, FnTag> sourceMap, int direction = -1)
        {
            foreach (var tlv in ParseReceipt(text.Split('\n'), sourceMap, direction))
            {
                record.Put(tlv);
            }
        }

        private IBinaryField[] ParseReceipt(string text, IDictionary<string, FnTag> sourceMap, int direction = -1)
        {
            return ParseReceipt(text.Split('\n'), sourceMap, direction);
        }

        /// <summary>
        /// Scans lines for labels in a copy of the map, so the caller's map is unchanged. Each
        /// label is used once, at its first match in scan direction, and scanning stops when every
        /// label is found. direction &gt; 0 scans top-down. Otherwise it scans bottom-up, so the
        /// last occurrence in the text wins: if "ФД" appears twice, the lower value is used.
        /// </summary>
        private IBinaryField[] ParseReceipt(string[] lines, IDictionary<string, FnTag> sourceMap, int direction = -1)
        {
            var result = new List<IBinaryField>();
            var map = new Dictionary<string, FnTag>(sourceMap);
            if (direction > 0)
            {
                for (int i = 0; i < lines.Length; i++)
                {
                    ParseLine(lines, ref i, map, result);
                    if (map.Count == 0)
                    {
                        break;
                    }
                }
            }
            else
            {
                for (int i = lines.Length - 1; i >= 0; i--)
                {
                    ParseLine(lines, ref i, map, result);
                    if (map.Count == 0)
                    {
                        break;
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Compares the trimmed line exactly with the labels still in the map and reads the value
        /// from the following line. Only the 1194 section tag is handled among section tags; other
        /// section tags produce no field.
        /// </summary>
        private void ParseLine(string[] lines, ref int i, IDictionary<string, FnTag> map, List<IBinaryField> result)
        {
            var line = lines[i]?.Trim();
            if (string.IsNullOrEmpty(line))
            {
                return;
            }
            FnTag tag;
            if (map.Remove(line, out tag))
            {
                // Lines from the label downward, so the section's subheadings are searched only
                // below the label.
                var subLines = lines.Skip(i).ToArray();
                switch (tag.GetFieldType())
                {
                    case FnFieldType.SECTION:
                        {
                            if (tag == FnTag.DOCUMENT_BY_TYPES_TLV_1194)
                            {
                                Dictionary<string, FnTag> subMap = new Dictionary<string, FnTag>()
                                {
                                    ["Чеки"] = FnTag.COUNT_OF_DOCUMENTS_OF_CURRENT_SHIFT_1135,
                                    ["Наличными"] = FnTag.MONEY_COUNT_TLV_1136,
                                    ["Безналичными"] = FnTag.NON_CASH_SETTLEMENTS_COUNT_TLV_1138,
                                };
                                // Builds one sub-section per operation type, each holding its
                                // receipt count, cash amount and cashless amount.
                                var section = STLVField.Make(FnTag.DOCUMENT_BY_TYPES_TLV_1194);
                                section.Add(ParseSubField(subLines, "ПРОДАЖА", FnTag.MONEY_INCOME_TLV_1129, subMap));
                                section.Add(ParseSubField(subLines, "ВОЗВРАТ ПРОДАЖИ", FnTag.MONEY_INCOME_RETURN_TLV_1130, subMap));
                                section.Add(ParseSubField(subLines, "ПОКУПКА", FnTag.MONEY_EXPENDITURE_TLV_1131, subMap));
                                section.Add(ParseSubField(subLines, "ВОЗВРАТ ПОКУПКИ", FnTag.MONEY_EXPENDITURE_RETURN_TLV_1132, subMap));
                                // Example: 5 sale receipts and 1 sale return give 1118 = 6,
                                // document number 1111 = 7 and 1134 = 6 inside the section.
                                uint receiptCount = 0;
                                foreach (STLVField byType in section.Fields.OfType<STLVField>())
                                {
                                    receiptCount += (uint)(byType.GetTLV(FnTag.COUNT_OF_DOCUMENTS_OF_CURRENT_SHIFT_1135)?.Value ?? 0U);
                                    // Per-type total of cash plus cashless, in the money units
                                    // stored by the fields. Example: 150000 plus 50000 gives
                                    // 200000 under tag 1201.
                                    BigInteger cash = (BigInteger)(byType.GetTLV(FnTag.MONEY_COUNT_TLV_1136)?.Value ?? BigInteger.Zero) + (BigInteger)(byType.GetTLV(FnTag.NON_CASH_SETTLEMENTS_COUNT_TLV_1138)?.Value ?? BigInteger.Zero);
                                    byType.Add(TLVField.Make(FnTag.TOTAL_CASH_IN_SHIFT_1201, cash));
                                }

                                result.Add(TLVField.Make(FnTag.AGGREGATE_COUNT_OF_DOCUMENTS_TLV_1118, receiptCount));
                                result.Add(TLVField.Make(FnTag.DOCUMENT_NUMBER_TLV_1111, receiptCount + 1));
                                section.Add(TLVField.Make(FnTag.AGGREGATE_DOCUMENT_COUNT_1134, receiptCount));
                                result.Add(section);
                                return;
                            } 
                            break;
                        }
                    default:
                        {
                            // Moves to the value line. In a forward scan the loop's increment then
                            // skips past it. In a backward scan the loop's decrement returns to
                            // the label, which has already been removed from the map.
                            ++i;
                            var field = GetField(tag, lines[i]);
                            if (tag == FnTag.SHIFT_NUMBER_IN_FISCAL_DOCUMENT_1038)
                            {
                                Preferences.Set("shiftNumber", (uint)field.Value);
                            }
                            result.Add(field);
                            break;
                        }
                }                
            }
        }

        /// <summary>
        /// Finds the first line exactly equal to the heading (untrimmed), then parses subMap labels
        /// forward from there, taking the first match for each label at or below it. Returns null
        /// when the heading is absent.
        /// </summary>
        private IBinaryField ParseSubField(string[] lines, string line, FnTag tag, Dictionary<string, FnTag> subMap)
        {
            for (int i = 0; i < lines.Length;i++) {

                if (string.Equals(line, lines[i]))
                {
                    var result = STLVField.Make(tag);
                    foreach (var field in ParseReceipt(lines.Skip(i).ToArray(), subMap, 1))
                    {
                        result.Add(field);
                    }
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// Converts value text by the tag's field type. VLN is read as a ushort. The 1077 signature
        /// is parsed as a big integer and turned into FPD bytes, and other blocks are read as hex.
        /// Parse failures other than FiscalCoreException become EXTERNAL_DEVICE_ERROR, and unlisted
        /// types return null.
        /// </summary>
        private TLVField GetField(FnTag tag, string value)
        {
            try
            {
                switch (tag.GetFieldType())
                {
                    case FnFieldType.BYTE:
                        return TLVField.Make(tag, Helper.parseByte(value));
                    case FnFieldType.USHORT:
                        return TLVField.Make(tag, Helper.parseUShort(value));
                    case FnFieldType.UINT:
                        return TLVField.Make(tag, Helper.parseUInt(value));
                    case FnFieldType.VLN:
                        return TLVField.Make(tag, Helper.parseUShort(value));
                    case FnFieldType.MONEY:
                        return TLVField.Make(tag, Helper.createMoney(Helper.parseDecimal(value)));
                    case FnFieldType.QUANTITY:
                        return TLVField.Make(tag, Helper.parseDecimal(value));
                    case FnFieldType.DATE_TIME:
                        return TLVField.Make(tag, Helper.parseDate(value, System.Globalization.DateTimeStyles.AssumeLocal));
                    case FnFieldType.TXT:
                        return TLVField.Make(tag, value);
                    case FnFieldType.BLK:
                        {
                            if (tag == FnTag.DOCUMENT_PRIVATE_SIGN_1077)
                            {
                                return TLVField.Make(tag, Helper.GetFPDBytes(Helper.parseBigInteger(value)));
                            }
                            return TLVField.Make(tag, Helper.decodeHexString(value));
                        }
                }
            } catch (FiscalCoreException)
            {
                throw;
            } 
            catch (Exception ex)
            {
                throw new FiscalCoreException(FiscalErrorEnum.EXTERNAL_DEVICE_ERROR, ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Reads the shift counters from the X-report PDF text. It parses the shift number and the
        /// per-type section from the bottom up, then refreshes the cash totals from the same text.
        /// </summary>
        protected override STLVField GetCountersInternal()
        {
            using PdfHelper resp = ExecuteRequest<PdfHelper>("x-report", null);
            string text = resp.ToText();
            var result = new STLVField(FnTag.COUNTERS_TLV_1157);
            Dictionary<string, FnTag> map = new Dictionary<string, FnTag>()
            {
                ["Номер смены"] = FnTag.SHIFT_NUMBER_IN_FISCAL_DOCUMENT_1038,
                ["СМЕНА"] = FnTag.DOCUMENT_BY_TYPES_TLV_1194,
            };
            foreach (IBinaryField field in ParseReceipt(text, map, -1))
            {
                result.Add(field);
            }
            SyncCash(text);

            // The shift's document and receipt numbers, under the tags the shift state reads.
            result.Put(TLVField.Make(FnTag.DOCUMENT_NUMBER_1040, (uint)result.GetTLV(FnTag.DOCUMENT_NUMBER_TLV_1111).Value));
            result.Put(TLVField.Make(FnTag.BILL_NUMBER_1063, (uint)result.GetTLV(FnTag.AGGREGATE_COUNT_OF_DOCUMENTS_TLV_1118).Value));
            // Identifies the device as the service reports it and as stored in registration data.
            result.Put(TLVField.Make(FnTag.FISCAL_MEMORY_NUMBER_1041, FiscalMemoryNumber));
            result.Put(TLVField.Make(FnTag.REGISTRATION_NUMBER_OF_ECR_1037, registrationData.RegistrationNumber));
            return result;
        }

        /// <summary>
        /// Each of the three labels is matched against a lowercased, untrimmed line, and only its
        /// first occurrence counts. The amount is read from the next line. Example: the lines
        /// "Внесения" then "1000.00" set depositedAmount to 1000.00 in money units.
        /// </summary>
        private void SyncCash(string text)
        {
            var lines = text.Split("\n");
            var parsed = new HashSet<string>();
            for (var i = 0; i < lines.Length; ++i)
            {
                var v = lines[i].ToLower();
                if (!parsed.Contains(v))
                {
                    switch (v)
                    {
                        case "внесения":
                            depositedAmount = Helper.createMoney(lines[i + 1].Trim());
                            parsed.Add(v);
                            break;
                        case "изъятия":
                            withdrawnAmount = Helper.createMoney(lines[i + 1].Trim());
                            parsed.Add(v);
                            break;
                        case "итого в кассе":
                            cash = Helper.createMoney(lines[i + 1].Trim());
                            parsed.Add(v);
                            break;
                        default:
                            continue;
                    }
                }
            }
            // Pushes the three totals, including any kept from earlier reports, into the cash
            // register.
            cashRegister.ReSyncCash(cash, depositedAmount, withdrawnAmount);
        }

        protected override STLVField GetTotalCountersInternal()
        {
            // Intermediate total counters are not supported, so this always throws.
            throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMS, "Это ядро не поддерживает промежуточные итоговые счётчики");
        }

        public override string ServiceVersion => "FiscalConnector 1.0";

        public override string Setup(AuthDataDTO authData, RPCRequest rpcRequest)
        {
            // Returns the fiscal memory number supplied in the request.
            return rpcRequest.GetString("regFmNumber");
        }

        /// <summary>
        /// Runs under requestLock so no request can see a half-updated configuration.
        /// </summary>
        public override void ProcessRegistrationRequest(RPCRequest request)
        {
            lock(requestLock) {
                preferences.Set("serviceUrl", request.GetString("serviceUrl"));
                preferences.Set("login", request.GetString("login"));
                preferences.Set("password", request.GetString("password"));
                preferences.Set("registrationNumber", request.GetString("registrationNumber"));
                preferences.Set("serialNumber", request.GetString("serialNumber"));
                preferences.Set("pin", request.GetString("pin"));
                preferences.Set("vatFlag", request.GetBool("vatFlag"));

                // The order matters: the fields must be reloaded before VerifyPin and SendAuth,
                // which read serviceUrl, registrationNumber, pin, login and password from them.
                InitPreferences();
                VerifyPin();

                AuthDataDTO session = SendAuth(login, password, out string fmNumber, out RegistrationData regData);
                UpdateStoredLogin(login, password);
                UpdateRESTData(session);
                // The service's fiscal memory number is taken only on the first setup. Later ones
                // keep the stored number, which VerifyPin has already compared.
                if (!HasSetup) { 
                    FiscalMemoryNumber = fmNumber; 
                }
                accessToken = session.AccessToken;
                UpdateSessionData();
                UpdateRegistrationData(regData);
            }
        }

        /// <summary>
        /// Gets a fresh token without persisting it. SendAuth still updates any existing
        /// registrationData in place.
        /// </summary>
        private void SendAuthDataInternal()
        {
            lock (requestLock)
            {
                AuthDataDTO session = SendAuth(login, password, out string fmNumber, out RegistrationData regData);
                accessToken = session.AccessToken;
            }
        }
        private void UpdateSessionData()
        {
            preferences.Set("sessionData", new JObject
            {
                ["accessToken"] = accessToken
            });
        }

        /// <summary>
        /// Maps each record type to its service command and fills the record from the returned
        /// receipt. Every exception is converted by ProcessException at the end.
        /// </summary>
        protected override FnRecord ProcessDocumentInternal(FnRecord data, out FnRecord internalDocument)
        {
            internalDocument = null;
            try
            {
                // Adds the device identifiers when the record lacks them and the values are known.
                if (!data.HasField(FnTag.FISCAL_MEMORY_NUMBER_1041) && !string.IsNullOrEmpty(FiscalMemoryNumber))
                {
                    data.Add(TLVField.Make(FnTag.FISCAL_MEMORY_NUMBER_1041, FiscalMemoryNumber));
                }
                if (!data.HasField(FnTag.REGISTRATION_NUMBER_OF_ECR_1037) && !string.IsNullOrEmpty(registrationNumber))
                {
                    data.Add(TLVField.Make(FnTag.REGISTRATION_NUMBER_OF_ECR_1037, registrationNumber));
                }
                switch (data.Type)
                {
                    case FnRecordType.OPEN_SHIFT_2:
                        {
                            // Refreshes the token and the allowed tax combinations before opening
                            // the shift.
                            SendAuthDataInternal();
                            LoadTaxRates();

                            var resp = ExecuteRequest<PdfHelper>("open-shift", new JObject());
                            try
                            {
                                Dictionary<string, FnTag> map = new Dictionary<string, FnTag>()
                                {
                                    ["Номер смены"] = FnTag.SHIFT_NUMBER_IN_FISCAL_DOCUMENT_1038,
                                    ["ФД"] = FnTag.FN_DOCUMENT_NUMBER_1040,
                                    ["ФПД"] = FnTag.DOCUMENT_PRIVATE_SIGN_1077
                                };

                                var text = resp.ToText();
                                try
                                {
                                    // Joins the lines after the first four up to a line equal to
                                    // "КАССИР" (case-insensitive, untrimmed), using spaces, and
                                    // takes the result as the registered address.
                                    var addressValue = String.Join(" ", text.Split('\n').Skip(4).TakeWhile(l => !"КАССИР".Equals(l, StringComparison.InvariantCultureIgnoreCase)));
                                    var match = POSTAL_CODE_REGEX.Match(addressValue);
                                    if (match.Success)
                                    {
                                        // Example: "Shop A, 123456, City, Street" gives Place
                                        // "Shop A", postal code "123456" and Address "123456,
                                        // City, Street", because the substring starts right after
                                        // the matched comma.
                                        var postalIndex = addressValue.IndexOf(match.Value, StringComparison.InvariantCultureIgnoreCase);
                                        var preAddress = addressValue.Substring(0, postalIndex);
                                        registrationData.Place = preAddress.Trim();
                                        registrationData.AddressDTO.PostalCode = match.Groups[1].Value;
                                        registrationData.Address = addressValue.Substring(postalIndex + 1).Trim();
                                        registrationData.Save();
                                    }
                                } catch (Exception ex)
                                {
                                    Log(ex);
                                }
                                // Fills shift number, document number and signature from the
                                // bottom of the receipt.
                                ParseReceipt(data, text, map);
                            }
                            finally
                            {
                                resp?.Dispose();
                            }
                            break;
                        }
                    case FnRecordType.DOCUMENT:
                        {
                            // Builds the receipt request from the record's position sub-fields.
                            var req = new JObject();
                            var positions = new JArray();                            
                            foreach (var tlv in data.Fields)
                            {
                                switch (tlv.Tag)
                                {
                                    case FnTag.SUPERTLV_DOCUMENT_UNIT_1059:
                                        {
                                            var t = tlv as STLVField;
                                            JObject position = new JObject();
                                            Helper.put(position, "calcItemAttributeCode", t.GetTLV(FnTag.CALCULATION_ITEM_ATTRIBUTE_CODE_1067).Value);
                                            Helper.put(position, "cost", Helper.toMoneyDecimal((BigInteger)t.GetTLV(FnTag.FULL_COST_1043).Value));
                                            Helper.put(position, "name", t.GetTLV(FnTag.ITEM_NAME_1030).Value);
                                            // Marking code as UTF-8 text from the 1162 bytes. It
                                            // is compared against empty when merging duplicate
                                            // positions below.
                                            Helper.put(position, "sgtin", System.Text.Encoding.UTF8.GetString((byte[])t.GetTLV(FnTag.QR_CODE_DATA_1162).Value));
                                            Helper.put(position, "price", Helper.toPriceDecimal(t.GetTLV(FnTag.UNIT_PRICE_1076).Value));
                                            Helper.put(position, "quantity", t.GetTLV(FnTag.QUANTITY_1023).Value);
                                            Helper.put(position, "st", t.GetTLV(FnTag.ST_RATE_1014).Value);
                                            Helper.put(position, "vat", t.GetTLV(FnTag.VAT_RATE_1010).Value);
                                            // Unit of measure is always sent as UNDEFINED.
                                            Helper.put(position, "measure", "UNDEFINED");
                                            positions.Add(position);
                                            break;
                                        }
                                }
                            }
                            // Merges positions with the same key, which is "c_" plus the code or
                            // "n_" plus the name, followed by the price. Example: two
                            // "n_Bread_25.00" lines with quantities 1 and 2 become one line with
                            // quantity 3 and the costs summed.
                            var positionHashes = new Dictionary<string, JObject>();
                            // Iterates a copy, so removing merged duplicates from positions
                            // doesn't disturb the loop.
                            foreach (var object1 in positions.OfType<JObject>().ToArray())
                            {
                                string key = Helper.getString(object1, "sgtin");
                                if (string.IsNullOrEmpty(key))
                                {
                                    key = "n_" + Helper.getString(object1, "name");
                                }
                                else
                                {
                                    key = "c_" + key;
                                }
                                key = $"{key}_{Helper.getDecimal(object1, "price")}";
                                if (!positionHashes.TryAdd(key, object1))
                                {
                                    positionHashes[key]["quantity"] = Helper.getDecimal(positionHashes[key], "quantity") + Helper.getDecimal(object1, "quantity");
                                    positionHashes[key]["cost"] = Helper.getDecimal(positionHashes[key], "cost") + Helper.getDecimal(object1, "cost");
                                    positions.Remove(object1);
                                }

                            }
                            var totalCashSum = Helper.toMoneyDecimal((BigInteger)data.GetTLV(FnTag.TOTAL_CASH_SUM_1031).Value);
                            var totalCashlessSum = Helper.toMoneyDecimal((BigInteger)data.GetTLV(FnTag.TOTAL_CASHLESS_SUM_1081).Value);
                            var totalSum = Helper.toMoneyDecimal((BigInteger)data.GetTLV(FnTag.TOTAL_SUM_1020).Value);

                            Helper.put(req, "positions", positions);
                            Helper.put(req, "taxSystem", data.GetTLV(FnTag.TAX_SYSTEM_1033).Value);
                            Helper.put(req, "totalCashSum", totalCashSum);
                            Helper.put(req, "totalCashlessSum", totalCashlessSum);
                            Helper.put(req, "totalSum", totalSum);
                            // The paid sum always equals the total, and deliverySum is always 0.
                            Helper.put(req, "paySum", totalSum);
                            Helper.put(req, "deliverySum", 0);
                            string operationType = "";

                            // Receipt types 1 to 4 map to the service's operation names. Any other
                            // value sends an empty string.
                            switch ((byte)data.GetTLV(FnTag.CHECK_TYPE_1054).Value)
                            {
                                case 1: operationType = "INCOME"; break;
                                case 2: operationType = "INCOME_RETURN"; break;
                                case 3: operationType = "EXPENDITURE"; break;
                                case 4: operationType = "EXPENDITURE_RETURN"; break;
                            }
                            Helper.put(req, "operationType", operationType);

                            // Correction receipts also carry the referenced document number and
                            // fiscal module serial.
                            if (data.HasField(FnTag.CORRECTION_PARAMETER_FD_NUMBER_1063))
                            {
                                Helper.put(req, "originFdNumber", data.GetTLV(FnTag.CORRECTION_PARAMETER_FD_NUMBER_1063).Value);
                                Helper.put(req, "originFnSerialNumber", data.GetTLV(FnTag.CORRECTION_PARAMETER_FN_MANUFACTURING_NUMBER_1064).Value);
                            }
                            // A FiscalCoreException with ExtCode2 of 5000 waits 0.5 s and resends,
                            // up to 100 times (about 50 s). Other errors propagate, and the loop
                            // ends once the wrapper is disposed.
                            var retries = 0;
                            while (!isDisposed)
                            {
                                try
                                {
                                    var resp = ExecuteRequest<PdfHelper>("cash-register/receipt", req);
                                    try
                                    {
                                        Dictionary<string, FnTag> map = new Dictionary<string, FnTag>()
                                        {
                                            ["Номер смены"] = FnTag.SHIFT_NUMBER_IN_FISCAL_DOCUMENT_1038,
                                            ["ФД"] = FnTag.FN_DOCUMENT_NUMBER_1040,
                                            ["ФПД"] = FnTag.DOCUMENT_PRIVATE_SIGN_1077
                                        };
                                        var text = resp.ToText();
                                        // The first pass reads shift number, document number and
                                        // signature bottom-up. The second pass reads "Чек"
                                        // top-down for tag 1042.
                                        ParseReceipt(data, text, map);

                                        map = new Dictionary<string, FnTag>()
                                        {
                                            ["Чек"] = FnTag.FISCAL_REG_NUMBER_1042
                                        };
                                        ParseReceipt(data, text, map, 1);
                                    }
                                    finally
                                    {
                                        resp?.Dispose();
                                    }
                                    return data;
                                }
                                catch (FiscalCoreException ex)
                                {
                                    if (ex.ExtCode2 == 5000 && retries < 100)
                                    {
                                        ++retries;
                                        Thread.Sleep(500);
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                }
                            }
                            break;
                        }
                    // Used here to close the shift: the drawer balance is withdrawn, then the
                    // shift is closed and its report parsed.
                    case FnRecordType.CASH_TRANSACTION:
                        {
                            // A GET of the current cash state. A positive totalAmount is withdrawn
                            // before closing, and the withdrawal PDF is disposed unread.
                            var state = ExecuteRequest<JObject>("cash-transaction", null);
                            decimal amount = default;
                            if (state.ContainsKey("totalAmount"))
                            {
                            amount = Helper.getDecimal(state, "totalAmount");
                            if (amount > 0)    
                            {
                                    using (var resp = ExecuteRequest<PdfHelper>("cash-transaction/withdraw", new JObject { ["amount"] = amount })) { }  
                                }
                            }
                            using (var resp = ExecuteRequest<PdfHelper>("close-shift", new JObject()))
                            {
                                Dictionary<string, FnTag> map = new Dictionary<string, FnTag>()
                                {
                                    ["Номер смены"] = FnTag.SHIFT_NUMBER_IN_FISCAL_DOCUMENT_1038,
                                    ["ФД"] = FnTag.FN_DOCUMENT_NUMBER_1040,
                                    ["ФПД"] = FnTag.DOCUMENT_PRIVATE_SIGN_1077,
                                    ["СМЕНА"] = FnTag.DOCUMENT_BY_TYPES_TLV_1194
                                };
                                var text = resp.ToText();
                                ParseReceipt(data, text, map);
                                // Refreshes the cash totals from the closing report.
                                SyncCash(text);
                            }
                            break;
                        }
                    case FnRecordType.DEPOSIT:
                    case FnRecordType.WITHDRAWAL:
                    case FnRecordType.CONFIDENTIAL_INFO:
                        {
                            // Deposits and withdrawals are sent by RegisterDepositInternal and
                            // RegisterWithdrawalInternal, so the record is returned unchanged.
                            return data;
                        }
                    default:
                        throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMS, "Unsupported document type " + data.Type.ToString());
                }
            } catch (Exception ex)
            {
                throw ProcessException(ex, "ProcessDocumentInternal");
            }
            return data;
        }

        /// <summary>
        /// Takes the text after the last underscore of each rate string as the percentage (for
        /// "A_12" that is "12") and maps it to a core code. It then replaces the whole list and
        /// persists it in the shape InitPreferences reads.
        /// </summary>
        private void LoadTaxRates()
        {
            var response = ExecuteRequest<JArray>("cash-register/available-tax-rates", null);
            var taxSettings = new List<TaxSettings>();
            foreach (var t in response.OfType<JObject>())
            {
                var vat = fiscalCore.GetTaxRate(TaxType.VAT, Helper.parseDecimal(Helper.getString(t, "vatRate").Split("_").Last())).Code;
                var st = fiscalCore.GetTaxRate(TaxType.ST, Helper.parseDecimal(Helper.getString(t, "stRate").Split("_").Last())).Code;
                var calcType = Helper.getInt(t, "calculationItemAttributeCode");
                taxSettings.Add(new TaxSettings
                {
                    VatRate = vat,
                    StRate = st,
                    CalculationItemAttributeCode = (byte)calcType
                });
            }
            this.taxSettings = taxSettings.ToArray();
            Preferences.Set("taxSettings", new JObject { ["taxSettings"] = new JArray(taxSettings.Select(JObject.FromObject))});
        }

        /// <summary>
        /// The service call comes first, so a failed deposit never reaches the base bookkeeping.
        /// The returned PDF is disposed unread.
        /// </summary>
        protected override void RegisterDepositInternal(string cashierName, BigInteger amount)
        {
            var requestCommand = "cash-transaction/deposit";
            JObject requestData = new JObject();
            requestData["amount"] = Helper.toMoneyDecimal(amount);

            using (var response = ExecuteRequest<PdfHelper>(requestCommand, requestData)) { }
            base.RegisterDepositInternal(cashierName, amount);
        }

        /// <summary>
        /// Same order as deposits: the service withdrawal, then the base bookkeeping.
        /// </summary>
        protected override void RegisterWithdrawalInternal(string cashierName, BigInteger amount, bool? withdrawPos)
        {
            var requestCommand = "cash-transaction/withdraw";
            JObject requestData = new JObject();
            requestData["amount"] = Helper.toMoneyDecimal(amount);

            using (var response = ExecuteRequest<PdfHelper>(requestCommand, requestData)) { }
            base.RegisterWithdrawalInternal(cashierName, amount, withdrawPos);
        }

        public override void PrintRegistrationReport(FnRecord fnRecord, RegistrationData regData)
        {
            // Prints only a one-line text notice instead of a full registration report.
            Printer.PrintText(0, $"Внешнее ядро {regData.RegistrationNumber}/{FiscalMemoryNumber} ({regData.Place}) успешно прошло регистрацию", "reg_report");
        }       

        public override void UpdateRESTData(AuthDataDTO authData)
        {
            UpdateRESTDataInternal(authData);
        }

        public override void StartCloseFN()
        {
        }

        public override void FinishCloseFNInternal()
        {
        }

        public override long GetQueueSize()
        {
            return 0;
        }

        public override string GetSelfTestData()
        {
            return null;
        }

        /// <summary>
        /// Defers closing the shift until after the current request, under the cashier name
        /// "InternalCashier", and reports the expired shift as handled.
        /// </summary>
        public override bool ProcessExpiredShift()
        {

            fiscalCore.GetCurrentContext().AddPostRequestAction(() =>
            {
                CloseShift("InternalCashier", true, new PrintOptions(), out var _);
                return;
            });
            return true;
        }

        public override void PrintCloseFNReport(FnRecord fnRecord, RegistrationData registrationData)
        {
            Printer.PrintText(0, "Внешнее ядро " + registrationData.RegistrationNumber + " успешно закрыто", "close_fn_report");
        }

        public override byte GetCalcTypeFor(TaxRate iVatRate, TaxRate iStRate)
        {
            // Missing rates fall back to the core defaults. The first setting matching both codes
            // gives the calculation type, and otherwise the base decides. Example: VAT code 2 and
            // ST code 0 matching setting (calc 1, VAT 2, ST 0) give 1.
            iVatRate = iVatRate ?? fiscalCore.GetDefaultTaxRate(TaxType.VAT);
            iStRate = iStRate ?? fiscalCore.GetDefaultTaxRate(TaxType.ST);
            var ts = taxSettings?.FirstOrDefault(ts => ts.VatRate == iVatRate.Code && ts.StRate == iStRate.Code);
            if (ts != null)
            {
                return (byte) ts.CalculationItemAttributeCode;
            }
            return base.GetCalcTypeFor(iVatRate, iStRate);
        }

        public override TaxRate GetTaxRateFor(byte calcType, TaxType taxType)
        {
            if (taxSettings != null)
            {
                // Uses the first setting with this calculation type. Without one, the base
                // decides.
                var ts = taxSettings.FirstOrDefault(ts => ts.CalculationItemAttributeCode == calcType);
                if (ts != null)
                {
                    byte taxRateCode = taxType == TaxType.VAT ? ts.VatRate : ts.StRate;
                    return fiscalCore.GetTaxRate(taxType, taxRateCode);
                }
            }

            return base.GetTaxRateFor(calcType, taxType);
        }

        public override decimal ProcessQuantity(decimal quantity)
        {
            // Rounds to 4 decimals after base processing. Example: 1.23456 becomes 1.2346.
            return Math.Round(base.ProcessQuantity(quantity), 4);
        }

        public override void StopInternal()
        {
        }


        /// <summary>
        /// One allowed combination. The JSON names match the persisted preference shape, where the
        /// rates are stored as core codes. The service's own rate strings are converted by
        /// LoadTaxRates and not deserialized here.
        /// </summary>
        private class TaxSettings
        {
            [JsonProperty("vatRate")]
            public byte VatRate { get; set; }
            [JsonProperty("stRate")]
            public byte StRate { get; set; }
            [JsonProperty("calculationItemAttributeCode")]
            public int CalculationItemAttributeCode { get; set; }
        }
    }
}
