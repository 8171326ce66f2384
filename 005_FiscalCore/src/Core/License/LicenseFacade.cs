/*
 * Checks the fiscal module's license against a remote license service and turns the reply into the
 * module's license state and server status. It also keeps a signed "graceData" preference that
 * lets the module report a grace period while offline or after a bad reply. `UpdateLicense` sends
 * one GET request carrying the registration identifiers and environment details. A 401 reply, a
 * reply missing required keys, a parse error or any exception falls back to `HasGracePeriod`.
 * `SaveGracePeriod` and `RemoveGracePeriod` write and delete the record that `HasGracePeriod`
 * later checks. `UpdateConfigData` applies server-supplied settings when the configuration version
 * changes.
 */
using Commons.Utils;
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using FiscalCore.Utils;
using System.Net.Http;
using System.Text;
using FiscalCore.RPC.Handlers.Internal;
using FiscalCore.Core.DTO;
using System.Reflection;

namespace FiscalCore.Core.License
{
    public static class LicenseFacade
    {
        private const string LICENSE_URL = "https://lk.license-server.example/BackSLK/hs/Back/GetKKT/";

        private const string LICENSE_USERNAME = "info@license-server.example";

        private const string LICENSE_PASSWORD = "<LICENSE_PASSWORD>";

        /// <summary>
        /// Prefixed to each grace record before hashing. A stored record verifies only if its hash
        /// was made with this same prefix.
        /// </summary>
        private const string HASH_KEY = "<HASH_KEY>";

        /// <summary>
        /// Returns false only when the module has no registration data. Every other path returns
        /// true, including network failures and unusable replies, which are recorded through
        /// `SetLicenseState` and `SetLicenseServerStatus` instead.
        /// </summary>
        public static bool UpdateLicense(BaseFiscalModuleWrapper fiscalModule)
        {
            // Default expiry reported in error states and whenever the reply gives no usable date.
            DateTime expirationDate = new DateTime(1970, 1, 1);
            bool nagVersion = false;
            bool hasError = false;
            try
            {
                RegistrationData regData = fiscalModule.RegistrationData;
                if (regData == null)
                    return false;
                fiscalModule.SetLicenseServerStatus(LicenseServerStatusEnum.CHECKING);
                string serNr = Helper.EscapeURI(regData.SerialNumber);
                string fmMode = fiscalModule.Mode;
                string fmFiscMemNumber = fiscalModule.FiscalMemoryNumber;
                // module version
                string confVer = Assembly.GetEntryAssembly().GetName().Version.ToString();
                string myServVer = fiscalModule.FiscalCore.ServiceVersion;
                string platform = "Windows";
                string isOs = Environment.OSVersion.ToString();
                string vendor = Helper.GetDeviceVendor();
                string dev = Helper.GetDeviceModel();
                string typeProcessor = Helper.GetCPUInfo();
                string deviceId = Helper.GetSystemUUID();
                string tipPlatform = "Windows";
                // Values that can vary are escaped for the URL. The fixed platform strings and the
                // numeric queue size are added as they are.
                string schQueryLine = "?konf=newcasfiscalservice&konfver=" + Helper.EscapeURI(confVer) + "&platf=" + platform + "&versionOS=" + Helper.EscapeURI(isOs) + "&vendor=" + Helper.EscapeURI(vendor) + "&device=" + Helper.EscapeURI(dev) + "&Processor=" + Helper.EscapeURI(typeProcessor) + "&TipPlatform=" + tipPlatform + "&ident=" + Helper.EscapeURI(deviceId) + "&KolChekov=" + fiscalModule.GetQueueSize().ToString() + "&fmMode=" + Helper.EscapeURI(fmMode) + "&tin=" + Helper.EscapeURI(regData.UserTIN);
                string pairs = LICENSE_USERNAME + ":" + LICENSE_PASSWORD;
                string valueBase64 = Convert.ToBase64String(Encoding.ASCII.GetBytes(pairs));
                DateTime localNow;
                // `NowUnsafe` is used when `Now` throws, so the expiry comparison below still has
                // a time.
                try
                {
                    localNow = fiscalModule.FiscalCore.Now;
                } catch (Exception ex2)
                {
                    localNow = fiscalModule.FiscalCore.NowUnsafe;
                }
                // The serial number, fiscal memory number and registration number form path
                // segments after the base address.
                using (var request = new HttpRequestMessage(HttpMethod.Get, new Uri(LICENSE_URL + serNr + "/" + fmFiscMemNumber + "/" + regData.RegistrationNumber + schQueryLine)))
                {
                    request.Headers.Add("Authorization", "Basic " + valueBase64);
                    using (var httpClient = Helper.CreateHttpClient(false))
                    using (HttpResponseMessage response = httpClient.Send(request))
                    {
                        int statusCode = (int)response.StatusCode;
                        // An authorization failure is handled without reading the body. A valid
                        // grace record yields GRACE_PERIOD or GRACE_BLOCK up to its end date;
                        // otherwise the state is ERROR. It is GRACE_BLOCK if the stored record
                        // carried the blocked flag, even when it has expired.
                        if (statusCode == 401)
                        {
                            if (HasGracePeriod(fiscalModule, out DateTime gracePeriod, out bool blocked))
                            {
                                fiscalModule.SetLicenseState(blocked ? LicenseStatusEnum.GRACE_BLOCK : LicenseStatusEnum.GRACE_PERIOD, gracePeriod, null, null);
                                fiscalModule.SetLicenseServerStatus(LicenseServerStatusEnum.MALFORMED_SERVER_RESPONSE);
                                return true; // For work offline
                            }
                            else
                            {
                                fiscalModule.SetLicenseState(blocked ? LicenseStatusEnum.GRACE_BLOCK : LicenseStatusEnum.ERROR, expirationDate, null, null);
                                fiscalModule.SetLicenseServerStatus(LicenseServerStatusEnum.MALFORMED_SERVER_RESPONSE);
                                return true; // For work offline
                            }
                        }
                        // The body is read synchronously. A body that is not JSON is rethrown with
                        // the body as the message, so it reaches the outer catch and is reported
                        // as an unreachable server.
                        string responseBody = response.Content.ReadAsStringAsync().Result;
                        JObject wrappedResponse;
                        try
                        {
                            wrappedResponse = Helper.parseJson(responseBody);
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(responseBody);
                        }
                        // Optional text fields are escaped. Balance and message stay null when
                        // absent; the description becomes empty.
                        string balance = wrappedResponse.ContainsKey("Баланс") ? Helper.escapeChars(Helper.getString(wrappedResponse, "Баланс")) : null;
                        string desc = wrappedResponse.ContainsKey("desc") ? Helper.escapeChars(Helper.getString(wrappedResponse, "desc")) : "";
                        string servermMessage = wrappedResponse.ContainsKey("Сообщение") ? Helper.escapeChars(Helper.getString(wrappedResponse, "Сообщение")) : null;
                        // Configuration is applied before the license fields are examined, so it
                        // takes effect even when the license check below fails.
                        if (wrappedResponse.ContainsKey("configData"))
                        {
                            UpdateConfigData(fiscalModule, wrappedResponse);
                        }
                        // A server message is shown to the user. A failure to show it is logged
                        // and does not stop the license check.
                        if (!string.IsNullOrEmpty(servermMessage))
                        {
                            try
                            {
                                TrayHandler.RequestUserMessage(servermMessage);
                            }
                            catch (Exception ex) 
                            {
                                fiscalModule.Logger.Log(ex);
                            }
                        }
                        // All four keys are required. A reply missing any of them takes the grace
                        // fallback below.
                        if (wrappedResponse != null && wrappedResponse.ContainsKey("ОтсутствуетВБазе") && wrappedResponse.ContainsKey("Отключен") && wrappedResponse.ContainsKey("ДействуетДо") && wrappedResponse.ContainsKey("ВерсияWindows"))
                        {
                            // A registration the server does not know is reported as EXPIRED with
                            // the default date, and the grace record is removed. The server status
                            // is still OK.
                            if (Helper.getBool(wrappedResponse, "ОтсутствуетВБазе"))
                            {
                                fiscalModule.SetLicenseServerStatus(LicenseServerStatusEnum.OK);
                                fiscalModule.SetLicenseState(LicenseStatusEnum.EXPIRED, expirationDate, balance, desc);
                                RemoveGracePeriod(fiscalModule);
                                return true; // If key doesn't exist, it doesn't prevent me continuing working
                            }
                            else
                            {
                                try
                                {
                                    // The grace length defaults to 3 days unless the reply
                                    // supplies ПериодОжидания.
                                    int graceDays = 3;
                                    if (wrappedResponse.ContainsKey("ПериодОжидания"))
                                    {
                                        graceDays = Helper.getInt(wrappedResponse, "ПериодОжидания");
                                    }
                                    bool blocked = Helper.getBool(wrappedResponse, "Отключен");
                                    if (!blocked)
                                    {
                                        expirationDate = Helper.parseURLDate(Helper.getString(wrappedResponse, "ДействуетДо"));
                                        // `nagVersion` becomes true only when ДействуетДо is later
                                        // than the local time. That refreshes the grace record; an
                                        // expiry at or before now deletes it.
                                        if (expirationDate > localNow)
                                        {
                                            nagVersion = true;
                                        }
                                        if (nagVersion)
                                        {
                                            SaveGracePeriod(fiscalModule, localNow, expirationDate, graceDays, false);
                                        }
                                        else
                                        {
                                            RemoveGracePeriod(fiscalModule);
                                        }
                                        // A service version below the reply's ВерсияWindows wins
                                        // over the other outcomes. The state is VERSION_EXPIRED
                                        // with the parsed expiry, and the method returns early.
                                        if (!Helper.IsVersionGreaterOrEqual(myServVer, Helper.getString(wrappedResponse, "ВерсияWindows")))
                                        {
                                            fiscalModule.SetLicenseState(LicenseStatusEnum.VERSION_EXPIRED, expirationDate, balance, desc);
                                            fiscalModule.SetLicenseServerStatus(LicenseServerStatusEnum.OK);
                                            return true; // we have a success, just not compatible version
                                        }
                                    }
                                    else
                                    {
                                        // `expirationDate` is still the default here, so
                                        // `SaveGracePeriod` clamps the end to it. The record never
                                        // validates, but it carries the blocked flag, which makes
                                        // later fallbacks report GRACE_BLOCK.
                                        blocked = true;
                                        SaveGracePeriod(fiscalModule, localNow, expirationDate, 0, true);
                                    }
                                    // The final state is NONE for a license expiring in the
                                    // future, GRACE_BLOCK when disabled, and ERROR when expired.
                                    fiscalModule.SetLicenseState(nagVersion ? LicenseStatusEnum.NONE : blocked ? LicenseStatusEnum.GRACE_BLOCK : LicenseStatusEnum.ERROR, expirationDate, balance, desc);
                                    fiscalModule.SetLicenseServerStatus(LicenseServerStatusEnum.OK);
                                }
                                catch (Exception ex)
                                {

                                    // A failure while reading the reply fields falls back to a
                                    // valid grace record if there is one. Otherwise the exception
                                    // is rethrown, and the outer catch replaces the MALFORMED
                                    // status set here with LICENSE_SERVER_UNREACHABLE.
                                    if (HasGracePeriod(fiscalModule, out DateTime gracePeriod, out bool blocked))
                                    {
                                        fiscalModule.FiscalCore.Logger.Log("LICENSE_CHECK", ex);
                                        fiscalModule.SetLicenseState(blocked ? LicenseStatusEnum.GRACE_BLOCK : LicenseStatusEnum.GRACE_PERIOD, gracePeriod, balance, desc);
                                        fiscalModule.SetLicenseServerStatus(LicenseServerStatusEnum.MALFORMED_SERVER_RESPONSE);
                                        return true;
                                    }
                                    else
                                    {
                                        fiscalModule.SetLicenseState(blocked ? LicenseStatusEnum.GRACE_BLOCK : LicenseStatusEnum.ERROR, expirationDate, balance, desc);
                                        fiscalModule.SetLicenseServerStatus(LicenseServerStatusEnum.MALFORMED_SERVER_RESPONSE);
                                        throw;
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (HasGracePeriod(fiscalModule, out DateTime gracePeriod, out bool blocked))
                            {
                                fiscalModule.SetLicenseState(blocked ? LicenseStatusEnum.GRACE_BLOCK : LicenseStatusEnum.GRACE_PERIOD, gracePeriod, balance, desc);
                                fiscalModule.SetLicenseServerStatus(LicenseServerStatusEnum.MALFORMED_SERVER_RESPONSE);
                                return true; // For work offline
                            }
                            else
                            {
                                fiscalModule.SetLicenseState(blocked ? LicenseStatusEnum.GRACE_BLOCK : LicenseStatusEnum.ERROR, expirationDate, balance, desc);
                                fiscalModule.SetLicenseServerStatus(LicenseServerStatusEnum.MALFORMED_SERVER_RESPONSE);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the failure and raises a "License" monitoring error. It then reports a
                // valid grace record with the server marked unreachable, or ERROR (GRACE_BLOCK if
                // the record carried the blocked flag).
                hasError = true;
                fiscalModule.FiscalCore.Logger.Log("LICENSE_CHECK", ex);
                fiscalModule.MonitoringFacade?.AddErrorEvent("License", null, ex.Message);
                if (HasGracePeriod(fiscalModule, out DateTime gracePeriod, out bool blocked))
                {
                    fiscalModule.SetLicenseState(blocked ? LicenseStatusEnum.GRACE_BLOCK : LicenseStatusEnum.GRACE_PERIOD, gracePeriod, null, null);
                    fiscalModule.SetLicenseServerStatus(LicenseServerStatusEnum.LICENSE_SERVER_UNREACHABLE);

                    return true; // For work offline
                }
                else
                {
                    fiscalModule.SetLicenseState(blocked ? LicenseStatusEnum.GRACE_BLOCK : LicenseStatusEnum.ERROR, expirationDate, null, null);
                    fiscalModule.SetLicenseServerStatus(LicenseServerStatusEnum.LICENSE_SERVER_UNREACHABLE);
                }
            }
            finally
            {
                // Monitoring events for "License" are cleared only when no exception reached the
                // catch above. This includes the early return for missing registration data.
                if (!hasError)
                    fiscalModule.MonitoringFacade?.ClearEvents("License", null);
            }
            return true;
        }

        private static void RemoveGracePeriod(BaseFiscalModuleWrapper fiscalModule)
        {
            fiscalModule.Preferences.Remove("graceData");
        }

        /// <summary>
        /// Returns true only for a record whose fiscal memory number matches the module, whose end
        /// is later than now, and whose hash verifies. `graceDate` then receives the end. `blocked`
        /// is set from the record before these checks, so callers see it even when the method
        /// returns false.
        /// </summary>
        private static bool HasGracePeriod(BaseFiscalModuleWrapper fiscalModule, out DateTime graceDate, out bool blocked)
        {
            graceDate = new DateTime(1970, 1, 1);
            blocked = false;
            try
            {
                string graceData = fiscalModule.Preferences.GetString("graceData", null);
                if (!string.IsNullOrEmpty(graceData))
                {
                    string gracePeriod = Helper.fromBase64String(graceData);
                    // A record has five '|'-separated parts: fiscal memory number, two Unix
                    // timestamps, a flag, and the hash. Fewer parts count as no grace period.
                    string[] splittedGraceData = gracePeriod.Split('|');
                    if (splittedGraceData.Length > 4)
                    {
                        string fiscalMemoryNumber = splittedGraceData[0];
                        DateTime graceStart = Helper.unixTimestampToDate(uint.Parse(splittedGraceData[1]));
                        DateTime openShiftDate = Utils.SystemTimeHelper.GetOpenShiftDate(fiscalModule);
                        DateTime currentDate;
                        try
                        {
                            currentDate = fiscalModule.FiscalCore.Now;
                        }
                        catch (Exception ex)
                        {
                            currentDate = fiscalModule.FiscalCore.NowUnsafe;
                        }
                        DateTime graceEnd = Helper.unixTimestampToDate(uint.Parse(splittedGraceData[2]));
                        // If the clock reads earlier than the open shift's date, the shift date is
                        // used instead, so the comparison never uses a time before the current
                        // shift opened.
                        if (currentDate < openShiftDate)
                        {
                            currentDate = openShiftDate;
                        }
                        blocked = int.Parse(splittedGraceData[3]) != 0;
                        string hash = splittedGraceData.Last();
                        if (fiscalMemoryNumber == fiscalModule.FiscalMemoryNumber && graceEnd > currentDate)
                        {
                            // The hash is recomputed over every part except the last, with
                            // HASH_KEY as a prefix, the same way `SaveGracePeriod` builds it.
                            string dataWithouHash = string.Join("|", splittedGraceData.Take(splittedGraceData.Length - 1));
                            string generatedHash = Helper.ToSha256(HASH_KEY + dataWithouHash);
                            if (generatedHash.Equals(hash))
                            {
                                graceDate = graceEnd;
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) 
            {
                fiscalModule.FiscalCore.Logger.Log("LICENSE_CHECK", ex);
            }
            return false;
        }

        private static void SaveGracePeriod(BaseFiscalModuleWrapper fiscalModule, DateTime date, DateTime expirationDate, int graceDays, bool blocked)
        {
            // The grace end is the given time plus the grace days, clamped to the expiry. From day
            // 1 with 3 days and expiry on day 10 the end is day 4; with expiry on day 2 it is day
            // 2.
            DateTime newDate = date.AddDays(graceDays);
            if (newDate > expirationDate)
            {
                newDate = expirationDate;
            }
            // The blocked flag is written as a nonzero number; `HasGracePeriod` treats any nonzero
            // value as blocked. The hash is appended and the whole record is Base64-encoded.
            string graceData = $"{fiscalModule.FiscalMemoryNumber}|{Helper.toUnixTimestamp(expirationDate)}|{Helper.toUnixTimestamp(newDate)}|{(blocked ? 4445 : 0)}";
            string hash = Helper.ToSha256(HASH_KEY + graceData);
            fiscalModule.Preferences.Set("graceData", Helper.ToBase64String(graceData + "|" + hash));
        }

        /// <summary>
        /// Runs only when the reply has configVersion and it differs from the stored version; the
        /// stored version defaults to empty. Only the listed keys that are present are copied.
        /// </summary>
        private static void UpdateConfigData(BaseFiscalModuleWrapper fiscalModule, JObject data)
        {
            try
            {
                if (!data.ContainsKey("configVersion")) return;
                string configVersion = Helper.getString(data, "configVersion");
                string prefVersion = fiscalModule.Preferences.GetString("configVersion", string.Empty);
                if (!prefVersion.Equals(configVersion))
                {
                    JObject configData = Helper.getObject(data, "configData", true);

                    if (configData.ContainsKey("paymentSystems"))
                    {
                        fiscalModule.Preferences.Set("paymentSystems", Helper.getObject(configData, "paymentSystems", true));
                    }
                    if (configData.ContainsKey("moduleSettings"))
                    {
                        JObject moduleSettings = Helper.getObject(configData, "moduleSettings", true);
                        if (moduleSettings.ContainsKey("receiptUploadEnabled"))
                        {
                            fiscalModule.Preferences.Set("receiptUploadEnabled", Helper.getBool(moduleSettings, "receiptUploadEnabled"));
                        }
                        if (moduleSettings.ContainsKey("receiptUploadServer"))
                        {
                            fiscalModule.Preferences.Set("receiptUploadServer", Helper.getString(moduleSettings, "receiptUploadServer"));
                        }
                        if (moduleSettings.ContainsKey("internalReceiptUploadEnabled"))
                        {
                            fiscalModule.Preferences.Set("internalReceiptUploadEnabled", Helper.getBool(moduleSettings, "internalReceiptUploadEnabled"));
                        }
                    }
                    // The version is stored and the restart requested only after every copy
                    // succeeds. An exception before this point is logged, and the same version is
                    // retried on the next reply.
                    fiscalModule.Preferences.Set("configVersion", configVersion);
                    fiscalModule.SoftRestart();
                }
            }
            catch (Exception ex)
            {
                fiscalModule.Logger.Log("CONFIG", ex);
            }
        }
    }
}
