/*
 * Adapts a native software fiscal module to the fiscal core's wrapper contract and pairs it with
 * the tax service's REST API. One native module is held in a static field, so every wrapper
 * instance shares it, and a static counter blocks a second registered instance. The module is
 * created lazily under fmLock and started only once it holds keys and a fiscal memory number.
 * Setup obtains those keys by sending the module's public key over REST, and registration sends
 * the point's details plus a module token. Receipts, counters and shift state are exchanged with
 * the module as serialized TLV bytes.
 */
using FiscalCore.Core.Commons;
using FiscalCore.Core.Cores.HardwareFiscal;
using FiscalCore.Core.DTO;
using FiscalCore.Core.Cores.SoftwareFiscal;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Commons.Utils;
using Commons.DTO;
using System;
using System.IO;
using Commons.Fiscal;
using System.Globalization;
using System.Net;
using System.Text;
using System.Net.Http;
using FiscalCore.RPC;
using FiscalCore.Core;
using System.Linq;
using Newtonsoft.Json;
using Commons.Utils.Other;
using JNISharp;

namespace FiscalCore.Core.Cores.SoftwareFiscal {
  public class SoftwareFiscalModuleWrapper : BaseFiscalModuleWrapper {
    /// <summary>
    /// Mode name; it is also the name of the subfolder under the core's data folder where the
    /// native module keeps its storage.
    /// </summary>
    public const string FM_MODE = "SOFTWARE_FISCAL";
    public const string OFD_ADDRESS = "kkmsrv.salyk.kg";
    public const string OFD_PORT = "30040";
    public const string REST_API_URL = "https://lk.salyk.kg/web-control";
    public const string QR_URL = "https://tax.salyk.kg/tax-web-control/client/api/v1/ticket";
    public const string MODEL_NAME = "RenvoNex-F";
    public const string MODEL_VERSION = "1.0";
    /// <summary>
    /// Counts instances built with registration data present. CreateFiscalModuleInternal refuses to
    /// build another while it is above zero, and StopInternal lowers it.
    /// </summary>
    private static int modulesCreated;
    /// <summary>
    /// Static, so every wrapper in the process shares one native module. It is null until
    /// InitNativeModule runs, and again after StopInternal or a failed background init.
    /// </summary>
    private static NativeFiscalModule fiscalModule;
    public SoftwareFiscalModuleWrapper() { }
    /// <summary>
    /// The counter goes up only when the base constructor leaves registrationData set; an
    /// unregistered instance does not block later creation.
    /// </summary>
    public SoftwareFiscalModuleWrapper(FiscalCore fiscalCore) : base(fiscalCore) {
      if (registrationData != null) {
        modulesCreated++;
      }
    }
    protected override BaseFiscalModuleWrapper CreateFiscalModuleInternal(FiscalCore fiscalCore) {
      // One registered software core per process: once a registered instance exists, any further
      // creation attempt fails with an initialization error.
      if (modulesCreated > 0) {
        throw new FiscalCoreException(FiscalErrorEnum.INITIALIZATION, "Программное ядро не поддерживает множественные регистрации");
      }
      return new SoftwareFiscalModuleWrapper(fiscalCore);
    }
    public override string Mode {
      get {
        return FM_MODE;
      }
    }
    public override string Version {
      get {
        return fiscalModule.Version;
      }
    }
    public override string ModelName {
      get {
        return MODEL_NAME;
      }
    }
    public override string ModelVersion {
      get {
        return MODEL_VERSION;
      }
    }
    public override int FFDVersion {
      get {
        return 200;
      }
    }
    /// <summary>
    /// Chooses test or production by comparing the configured OFD address, as an exact string, with
    /// two fixed hosts; any other value counts as production.
    /// </summary>
    public override bool IsTestNetwork {
      get {
        return fiscalCore.NetworkConfig.OfdAddress.Equals("203.0.113.170") || fiscalCore.NetworkConfig.OfdAddress.Equals("kkm.test-vendor.example");
      }
    }
    public override NetworkConfig GetDefaultNetworkConfig() {
      // Builds defaults from the class constants plus FFDVersion, so a change to those constants
      // changes what new configurations get.
      return new NetworkConfig(OFD_ADDRESS, OFD_PORT, REST_API_URL, QR_URL, "tax.salyk.kg", FFDVersion);
    }

    public override void InitBackgroundInternal() {
      // Runs under fmLock, like Init. Any failure is only logged and the shared module is set back
      // to null, so the next InitNativeModule call builds a fresh module instead of reusing a
      // half-initialized one.
      lock (fmLock) {
        try {
          InitNativeModule(false);
        } catch (System.Exception e) {
          System.Console.WriteLine(e);
          fiscalModule = null;
        }
      }
    }
    /// <summary>
    /// Creates the shared module on first use, then starts it if needed. With initIfNotSetup false
    /// (background init) a module with no keys or fiscal memory number stays stopped; with true
    /// (Init) it is started regardless.
    /// </summary>
    private void InitNativeModule(bool initIfNotSetup) {
      if (fiscalModule == null) {
        NativeFiscalModule module = new NativeFiscalModule();
        // Storage lives under DATA_FOLDER/SOFTWARE_FISCAL/storage; the folder is created first so
        // the native Init call can write there.
        string dataFolder = Path.Combine(FiscalCore.DATA_FOLDER, FM_MODE);
        if (!Directory.Exists(dataFolder)) {
          Directory.CreateDirectory(dataFolder);
        }
        module.Init("63725", Path.Combine(dataFolder, "storage"), fiscalCore.NetworkConfig.OfdAddress, fiscalCore.NetworkConfig.OfdPort, false);
        // Assigned only after Init succeeds, so an exception in Init leaves the static field null.
        fiscalModule = module;
      }
      // HasSetup reads fiscalModule, which is why the module must be assigned before this check.
      if ((HasSetup || initIfNotSetup) && !fiscalModule.IsRunning()) {
        fiscalModule.Start();
      }
    }

    public override void Init(bool fullInit) {
      lock (fmLock) {
        // The fullInit flag is not used; this always initializes and starts the module even when
        // it has no setup yet.
        InitNativeModule(true);
      }
    }

    /// <summary>
    /// Native errors are wrapped through ProcessException with the operation name, the same way the
    /// other native calls here are wrapped.
    /// </summary>
    public override void SetTaxRates(TaxType taxType, byte[] rates) {
      try {
        fiscalModule.SetTaxRates(taxType, rates);
      } catch (System.Exception e) {
        throw ProcessException(e, "SetTaxRates");
      }
    }
    /// <summary>
    /// Two sequential calls: login returns an access token, and that token is sent in the
    /// access-token header of the /me request. The result holds the credentials, the token, and the
    /// name and tin taken from the legalPerson object.
    /// </summary>
    protected override AuthDataDTO DoUserLoginInternal(string username, string password) {
      string accessToken;
      //1 - Аутентификация
      using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new System.Uri(fiscalCore.NetworkConfig.RestUrl + "/login"))) {
        JObject body = new JObject {
          ["login"] = username,
          ["password"] = password
        };
        request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
        using (HttpResponseMessage response = httpClient.Send(request)) {
          switch (response.StatusCode) {
            case HttpStatusCode.OK:
              accessToken = Helper.getString(Helper.parseJson(response.Content.ReadAsStringAsync().Result), "accessToken");
              break;
            // A 401 on login becomes a readable wrong-login-or-password error. Any other non-200
            // status goes through ProcessException.
            case HttpStatusCode.Unauthorized:
              throw new FiscalCoreException(FiscalErrorEnum.INITIALIZATION, "Некорректный логин или пароль");
            default:
              throw ProcessException(response, true);
          }
        }
      }

      JObject businessInfo;
      //2 - Получение информации о бизнес-субъекте
      using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new System.Uri(fiscalCore.NetworkConfig.RestUrl + "/me"))) {
        request.Headers.Add("access-token", accessToken);
        using (HttpResponseMessage response = httpClient.Send(request)) {
          if (response.StatusCode == HttpStatusCode.OK) {
            // The third argument asks Helper.getObject to treat legalPerson as required.
            businessInfo = Helper.getObject(Helper.parseJson(response.Content.ReadAsStringAsync().Result), "legalPerson", true);
          } else {
            throw ProcessException(response, true);
          }
        }
      }
      return new AuthDataDTO(username, password, accessToken, null, Helper.getString(businessInfo, "name"), Helper.getString(businessInfo, "tin"));
    }
    /// <summary>
    /// True only when the module reports ready and a fiscal memory number is known. Any exception,
    /// including a null shared module before init, is logged and reported as false.
    /// </summary>
    public override bool HasSetup {
      get {
        try {
          return fiscalModule.IsReady() && !string.IsNullOrEmpty(FiscalMemoryNumber);
        } catch (System.Exception e) {
          System.Console.WriteLine(e);
        }
        return false;
      }
    }
    /// <summary>
    /// Returns the fiscal memory number. A module that is not yet ready is set up over REST. A
    /// ready module is only activated, and the number is then read from its counters. Either way
    /// the module is started if it is not running.
    /// </summary>
    public override string Setup(AuthDataDTO authData, RPCRequest rpcRequest) {
      string fmNumber;
      try {
        if (!fiscalModule.IsReady()) {
          using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new System.Uri(fiscalCore.NetworkConfig.RestUrl + "/api/lk/fiscalmemory/generate"))) {
            request.Headers.Add("access-token", authData.AccessToken);
            // The request body is the module's raw public key bytes; the server answers with the
            // fmNumber and a list of typed keys.
            request.Content = new ByteArrayContent(fiscalModule.GetPublicKey());

            byte[] dfmKey = null, mfmKey = null, afmKey = null, mcmKey = null, acmKey = null;
            using (HttpResponseMessage response = httpClient.Send(request)) {
              if (response.StatusCode != HttpStatusCode.OK) {
                throw ProcessException(response, true);
              }
              JObject jObj = Helper.parseJson(response.Content.ReadAsStringAsync().Result);
              fmNumber = Helper.getString(jObj, "fmNumber");
              JArray keysArray = Helper.getArray(jObj, "keys");
              for (int i = 0; i < keysArray.Count; i++) {
                JObject keyObj = (JObject) keysArray[i];
                String keyType = Helper.getString(keyObj, "type");
                // Keys are matched by their type field. Unknown types are skipped, and a type the
                // server leaves out stays null when passed to fiscalModule.Setup.
                switch (keyType) {
                  case "DFM":
                    dfmKey = Helper.decodeHexString(Helper.getString(keyObj, "value"));
                    break;
                  case "MFM":
                    mfmKey = Helper.decodeHexString(Helper.getString(keyObj, "value"));
                    break;
                  case "AFM":
                    afmKey = Helper.decodeHexString(Helper.getString(keyObj, "value"));
                    break;
                  case "MCM":
                    mcmKey = Helper.decodeHexString(Helper.getString(keyObj, "value"));
                    break;
                  case "ACM":
                    acmKey = Helper.decodeHexString(Helper.getString(keyObj, "value"));
                    break;
                }
              }
            }
            fiscalModule.Setup(fmNumber, dfmKey, mfmKey, afmKey, mcmKey, acmKey);
          }
        } else {
          //уже инициализирован, активация
          fmNumber = GetCountersInternal().GetTLV(FnTag.FN_NUMBER).Value.ToString();
        }
        if (!fiscalModule.IsRunning()) {
          fiscalModule.Start();
        }
        return fmNumber;
      } catch (System.Exception e) {
        // Every failure, including the counters read in the already-ready branch, is reported
        // under the generate endpoint's name.
        throw ProcessException(e, "/api/lk/fiscalmemory/generate");
      }
    }

    public override void ProcessRegistrationRequest(RPCRequest request) { }

    /// <summary>
    /// Sends registration (POST) or re-registration (PUT), depending on whether fnRecord is a
    /// REG_REPORT. It first refreshes all reference lists through UpdateRESTData, so a failure
    /// there stops the registration before any body is built.
    /// </summary>
    public override void ProcessRegistrationInternal(AuthDataDTO authData, FnRecord fnRecord, RegistrationData registrationData, AddressDTO addressData, RPCRequest request, byte[] taxSystems, byte[] calcTypes, int[] updateReasons) {
      // Label passed to ProcessException. It stays "Registration" for errors while the body is
      // built and becomes the endpoint path once the request is chosen.
      string METHOD_NAME = "Registration";
      try {
        UpdateRESTData(authData);
        JObject body = new JObject();
        Helper.put(body, "fiscalMemoryNumber", FiscalMemoryNumber);
        // Only re-registration carries the existing registration number and the update reasons.
        if (fnRecord.Type == FnRecordType.REG_REPORT) {
          Helper.put(body, "regNumber", registrationData.RegistrationNumber);
          Helper.put(body, "updateReasons", Helper.toJArray(updateReasons));
        }
        JObject jAddress = new JObject();
        Helper.put(jAddress, "streetNumber", addressData.StreetNumber);
        Helper.put(jAddress, "route", addressData.Route);
        Helper.put(jAddress, "postalCode", addressData.PostalCode);
        Helper.put(jAddress, "locality", addressData.Locality);
        Helper.put(jAddress, "administrativeArea1", addressData.AdministrativeArea1);
        Helper.put(jAddress, "administrativeArea2", addressData.AdministrativeArea2);
        Helper.put(jAddress, "location", addressData.Location);
        Helper.put(jAddress, "country", addressData.CountryName);
        Helper.put(body, "address", jAddress);
        Helper.put(body, "storeName", registrationData.Place);
        Helper.put(body, "taxSystems", Helper.toJArray(taxSystems));
        Helper.put(body, "vatPayer", registrationData.VatFlag);
        Helper.put(body, "entrepreneurshipObject", registrationData.BusinessType);
        Helper.put(body, "businessActivity", registrationData.ServiceType);
        Helper.put(body, "taxAuthorityDepartment", registrationData.TaxDepartment);
        Helper.put(body, "calcItemAttributes", Helper.toJArray(calcTypes));
        Helper.put(body, "model", fiscalCore.ModelName);
        Helper.put(body, "version", fiscalCore.ModelVersion);
        Helper.put(body, "sn", registrationData.SerialNumber);
        Helper.put(body, "internalNumber", "2");
        // Token produced by the native module, also used in the path of the close request in
        // StartCloseFN.
        Helper.put(body, "hash", fiscalModule.MakeToken());

        if (fnRecord.Type == FnRecordType.REG_REPORT) {//перерегистрация
          METHOD_NAME = "/service-api/update/cash-register";
          using (HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Put, new System.Uri(fiscalCore.NetworkConfig.RestUrl + "/service-api/update/cash-register"))) {
            httpRequest.Headers.Add("access-token", authData.AccessToken);
            httpRequest.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            using (HttpResponseMessage httpResponse = httpClient.Send(httpRequest)) {
              // Re-registration succeeds only with 204 No Content; any other status, 200 included,
              // is turned into an exception.
              if (httpResponse.StatusCode != HttpStatusCode.NoContent) {
                throw ProcessException(httpResponse, true);
              }
            }
          }
        } else { //регистрация
          METHOD_NAME = "/service-api/register/cash-register";
          using (HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Post, new System.Uri(fiscalCore.NetworkConfig.RestUrl + "/service-api/register/cash-register"))) {
            httpRequest.Headers.Add("access-token", authData.AccessToken);
            httpRequest.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            using (HttpResponseMessage httpResponse = httpClient.Send(httpRequest)) {
              if (httpResponse.StatusCode != HttpStatusCode.OK) {
                throw ProcessException(httpResponse, true);
              }
              JObject responseBody = Helper.parseJson(httpResponse.Content.ReadAsStringAsync().Result);
              // New registration takes the registration number assigned by the server and stores
              // it in registrationData. It also adds the fiscal memory expiry date, parsed as
              // local time, to fnRecord as FN_VALID_DATE.
              registrationData.RegistrationNumber = Helper.getString(responseBody, "regNumber");
              fnRecord.Add(TLVField.Make(FnTag.FN_VALID_DATE, Helper.parseDate(Helper.getString(responseBody, "fnExpirationDate"), DateTimeStyles.AssumeLocal)));
            }
          }
        }
      } catch (System.Exception e) {
        throw ProcessException(e, METHOD_NAME);
      }
    }
    public override FiscalModuleStateDTO GetState() {
      try {
        // The state is built from the module's shift flag and expiry date. On success, earlier
        // monitoring events for this tag are cleared; on failure, the wrapped error's message is
        // recorded as an event and then thrown.
        FiscalModuleStateDTO state = new FiscalModuleStateDTO(this, fiscalModule.IsShiftOpened(), fiscalModule.GetExpirationDate(), null);
        MonitoringFacade?.ClearEvents("Fiscal Core", logTag);
        return state;
      } catch (System.Exception e) {
        FiscalCoreException exp = ProcessException(e, "GetState");
        MonitoringFacade?.AddErrorEvent("Fiscal Core", logTag, exp.Message);
        throw exp;
      }
    }
    /// <summary>
    /// The record is serialized, processed by the native module, and its reply deserialized.
    /// ProcessFinishedDocument then handles the result. No separate internal document is ever
    /// produced, so the out parameter is always null.
    /// </summary>
    protected override FnRecord ProcessDocumentInternal(FnRecord data, out FnRecord internalDocument) {
      internalDocument = null;
      try {
        FnRecord result = FnRecord.Deserialize(fiscalModule.ProcessDocument(data.Serialize()));
        ProcessFinishedDocument(result);
        return result;
      } catch (System.Exception e) {
        throw ProcessException(e, "ProcessDocument");
      }
    }

    public override uint GetShiftNumber() {
      // The shift number comes from the SHIFT_NUMBER field of the counters the module reports.
      return (uint)GetCountersInternal().GetTLV(FnTag.SHIFT_NUMBER).Value;
    }
    protected override STLVField GetCountersInternal() {
      try {
        STLVField cnt = new STLVField(FnTag.COUNTERS);
        // The native counters are a flat run of TLV fields, parsed from offset 0 and wrapped in
        // one COUNTERS structure.
        var fields = FnRecord.ParseFields(fiscalModule.GetCounters(), 0);
        cnt.SetFields(fields);
        return cnt;
      } catch (System.Exception e) {
        throw ProcessException(e, "Counters");
      }
    }
    /// <summary>
    /// Totals are built the same way, from the same GetCounters call as GetCountersInternal.
    /// </summary>
    protected override STLVField GetTotalCountersInternal() {
      try {
        STLVField cnt = new STLVField(FnTag.COUNTERS);
        var fields = FnRecord.ParseFields(fiscalModule.GetCounters(), 0);
        cnt.SetFields(fields);
        return cnt;
      } catch (System.Exception e) {
        throw ProcessException(e, "Counters");
      }
    }
    /// <summary>
    /// Refreshes six reference lists in fiscalCore from the REST API, one GET each, all with the
    /// caller's access token. Response status is not checked; each body is parsed directly as a
    /// JSON array.
    /// </summary>
    public override void UpdateRESTData(AuthDataDTO authData) {
      using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new System.Uri(fiscalCore.NetworkConfig.RestUrl + "/open/tax-systems?onlyActive=true"))) {
        request.Headers.Add("access-token", authData.AccessToken);
        using (HttpResponseMessage response = httpClient.Send(request)) {
          var taxSystems = Helper.parseJsonArray(response.Content.ReadAsStringAsync().Result);
          // OfType skips array elements that are not objects; the resulting list replaces the
          // core's tax systems.
          fiscalCore.SetTaxSystems(taxSystems.OfType<JObject>().Select(obj => new TaxSystemDTO(Helper.getInt(obj, "code"), Helper.getString(obj, "taxName"))).ToList());
        }
      }
      using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new System.Uri(fiscalCore.NetworkConfig.RestUrl + "/open/tax-rates?onlyActive=true"))) {
        request.Headers.Add("access-token", authData.AccessToken);
        using (HttpResponseMessage response = httpClient.Send(request)) {
          var taxRates = Helper.parseJsonArray(response.Content.ReadAsStringAsync().Result);
          List<TaxRateDTO> vatRatesList = new List<TaxRateDTO>();
          List<TaxRateDTO> stRatesList = new List<TaxRateDTO>();
          // This loop casts each element to JObject, so an element that is not an object throws,
          // whereas the OfType queries skip it. Rates are split by taxRateType into VAT and ST
          // lists; any other type is left out of both.
          foreach (JObject obj in taxRates) {
            switch (Helper.getString(obj, "taxRateType")) {
              case "VAT":
                // The rate code is narrowed from int to byte.
                vatRatesList.Add(new TaxRateDTO(Helper.getInt(obj, "id"), (byte)Helper.getInt(obj, "code"), Helper.getDecimal(obj, "taxRateValue")));
                break;
              case "ST":
                stRatesList.Add(new TaxRateDTO(Helper.getInt(obj, "id"), (byte)Helper.getInt(obj, "code"), Helper.getDecimal(obj, "taxRateValue")));
                break;
            }
          }
          fiscalCore.SetTaxRates(vatRatesList, stRatesList);
        }
      }
      using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new System.Uri(fiscalCore.NetworkConfig.RestUrl + "/open/calc-item-attributes?onlyActive=true"))) {
        request.Headers.Add("access-token", authData.AccessToken);
        using (HttpResponseMessage response = httpClient.Send(request)) {
          var calcItemAttributes = Helper.parseJsonArray(response.Content.ReadAsStringAsync().Result);
          fiscalCore.SetCalcItems(calcItemAttributes.OfType<JObject>().Select(obj => new CalcItemDTO(Helper.getInt(obj, "code"), Helper.getString(obj, "attributeName"))).ToList());
        }
      }
      using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new System.Uri(fiscalCore.NetworkConfig.RestUrl + "/open/tax-authority-departments"))) {
        request.Headers.Add("access-token", authData.AccessToken);
        using (HttpResponseMessage response = httpClient.Send(request)) {
          var taxAuthorityDepartments = Helper.parseJsonArray(response.Content.ReadAsStringAsync().Result);
          fiscalCore.SetTaxDepartments(taxAuthorityDepartments.OfType<JObject>().Select(obj => new TaxDepartmentDTO(Helper.getInt(obj, "code"), Helper.getString(obj, "name"))).ToList());
        }
      }
      using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new System.Uri(fiscalCore.NetworkConfig.RestUrl + "/open/entrepreneurship-objects"))) {
        request.Headers.Add("access-token", authData.AccessToken);
        using (HttpResponseMessage response = httpClient.Send(request)) {
          var businessTypes = Helper.parseJsonArray(response.Content.ReadAsStringAsync().Result);
          fiscalCore.SetBusinessTypes(businessTypes.OfType<JObject>().Select(obj => new BusinessTypeDTO(Helper.getInt(obj, "code"), Helper.getString(obj, "name"))).ToList());
        }
      }
      using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new System.Uri(fiscalCore.NetworkConfig.RestUrl + "/open/business-activities"))) {
        request.Headers.Add("access-token", authData.AccessToken);
        using (HttpResponseMessage response = httpClient.Send(request)) {
          var serviceTypes = Helper.parseJsonArray(response.Content.ReadAsStringAsync().Result);
          fiscalCore.SetServiceTypes(serviceTypes.OfType<JObject>().Select(obj => new ServiceTypeDTO(Helper.getInt(obj, "code"), Helper.getString(obj, "name"))).ToList());
        }
      }
    }
    /// <summary>
    /// Asks the server to disable this fiscal memory. The number and the module token go in the
    /// path, the body is empty, and no access-token header is sent.
    /// </summary>
    public override void StartCloseFN() {
      try {
        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, new System.Uri(fiscalCore.NetworkConfig.RestUrl + "/service-api/disable/fn/" + FiscalMemoryNumber + "/hash/" + fiscalModule.MakeToken()))) {
          request.Content = new ByteArrayContent(new byte[] { });
          // A non-success response status is turned into an exception, as are transport errors.
          using (HttpResponseMessage response = httpClient.Send(request)) {
            if (!response.IsSuccessStatusCode) {
              throw ProcessException(response, true);
            }
          }
        }
      } catch (System.Exception e) {
        throw ProcessException(e, "/service-api/disable/fn/");
      }
    }
    /// <summary>
    /// Nothing is left to do locally once StartCloseFN has succeeded.
    /// </summary>
    public override void FinishCloseFNInternal() { }
    public override long GetQueueSize() {
      return fiscalModule.GetQueueSize();
    }
    public override string GetSelfTestData() {
      // One tab-separated label and value line: the number of documents waiting in the module's
      // queue.
      return "Документов в очереди\t" + fiscalModule.GetQueueSize();
    }
    /// <summary>
    /// A failure in Stop is only logged; the module is still disposed and cleared, so the next
    /// InitNativeModule builds a new one. The registration counter is lowered even when no module
    /// existed.
    /// </summary>
    public override void StopInternal() {
      if (fiscalModule != null) {
        try {
          fiscalModule.Stop();
        } catch (System.Exception e) {
          System.Console.WriteLine(e);
        }
        fiscalModule.Dispose();
        fiscalModule = null;
      }
      modulesCreated--;
    }
  }
}
