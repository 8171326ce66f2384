using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Commons.DTO;
using Commons.Fiscal;
using Commons.Utils;
using FiscalCore.Core.Commons;
using FiscalCore.Core.DTO;
using FiscalCore.RPC;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.Cores.Cloud
{
    /// <summary>
    /// The default engine (port 4445): the fiscal memory lives in a cloud fiscal service. The
    /// service's address is the network config's OFD address and port (commons/setNetworkConfig;
    /// an address without a scheme is reached over https). Every call is
    /// POST &lt;service&gt;/api/&lt;path&gt; with a JSON body, answered with HTTP 200 and JSON, or an
    /// error status with { message }:
    /// <list type="bullet">
    /// <item>fm/activate { activationCode?, tin?, serialNumber? } → { fmNumber, token, expirationDate, registration? }:
    /// a new memory (the same one again for a used code); registration, in the stored
    /// RegistrationData layout, when the code stands for a registered register.</item>
    /// <item>fm/&lt;FM&gt;/state → { shiftOpened, shiftNumber, fdNumber, closed }</item>
    /// <item>fm/&lt;FM&gt;/documents { type, dateTime, data (the serialized document, base64), bill? } →
    /// { fdNumber, shiftNumber, billNumber, fiscalSign }; bill is { recType, total, cash, cashless, prepaid, postpaid }.</item>
    /// <item>fm/&lt;FM&gt;/counters → the counters as CountersJson describes them</item>
    /// <item>fm/&lt;FM&gt;/close → { closed }</item>
    /// </list>
    /// The fm/&lt;FM&gt; calls carry "Authorization: Bearer &lt;token&gt;". A login registers
    /// through the tax portal (RestUrl), as the other engines do.
    /// </summary>
    public class CloudFiscalModuleWrapper : BaseFiscalModuleWrapper, IOnlineFiscalModuleWrapper
    {
        public const string FM_MODE = "CLOUD";
        public const string MODEL_NAME = "RenvoNex-C";
        public const string MODEL_VERSION = "1.0";
        public const string CLOUD_ADDRESS = "api.cloud.example";
        public const string CLOUD_PORT = "443";
        public const string REST_API_URL = "https://lk.salyk.kg/web-control";
        public const string QR_URL = "https://tax.salyk.kg/tax-web-control/client/api/v1/ticket";

        private const string TOKEN_KEY = "cloudToken";

        public CloudFiscalModuleWrapper()
        {
            logTag = "Cloud Module";
        }

        public CloudFiscalModuleWrapper(FiscalCore fiscalCore) : base(fiscalCore)
        {
            logTag = "Cloud Module";
        }

        protected override BaseFiscalModuleWrapper CreateFiscalModuleInternal(FiscalCore fiscalCore)
        {
            return new CloudFiscalModuleWrapper(fiscalCore);
        }

        public override string Mode => FM_MODE;
        public override string Version => MODEL_VERSION;
        public override string ModelName => MODEL_NAME;
        public override string ModelVersion => MODEL_VERSION;
        public override int FFDVersion => fiscalCore.NetworkConfig.FFDVersion;
        public override bool HasSetup => !string.IsNullOrEmpty(FiscalMemoryNumber);

        /// <summary>
        /// Any service other than the production one is a test service.
        /// </summary>
        public override bool IsTestNetwork => !CLOUD_ADDRESS.Equals(fiscalCore.NetworkConfig.OfdAddress);

        public override NetworkConfig GetDefaultNetworkConfig()
        {
            return new NetworkConfig(CLOUD_ADDRESS, CLOUD_PORT, REST_API_URL, QR_URL, "tax.salyk.kg", 100);
        }

        private string ServiceUrl
        {
            get
            {
                NetworkConfig config = fiscalCore.NetworkConfig;
                string address = config.OfdAddress.Contains("://") ? config.OfdAddress : "https://" + config.OfdAddress;
                return address.TrimEnd('/') + (string.IsNullOrEmpty(config.OfdPort) ? string.Empty : ":" + config.OfdPort);
            }
        }

        /// <summary>
        /// One call to the cloud service; an error status or a failed connection throws.
        /// </summary>
        private JObject Call(string path, JObject body)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, ServiceUrl + "/api/" + path);
                string token = preferences.GetString(TOKEN_KEY);
                if (!string.IsNullOrEmpty(token))
                    request.Headers.Add("Authorization", "Bearer " + token);
                string text = (body ?? new JObject()).ToString(Formatting.None);
                request.Content = new StringContent(text, Encoding.UTF8, "application/json");
                if (logTransportData)
                    Log(path + " > " + text);

                using HttpResponseMessage response = httpClient.Send(request);
                if (response.StatusCode != HttpStatusCode.OK)
                    throw ProcessException(response, true);
                string answer = response.Content.ReadAsStringAsync().Result;
                if (logTransportData)
                    Log(path + " < " + answer);
                return Helper.parseJson(answer);
            }
            catch (Exception e)
            {
                throw ProcessException(e, path);
            }
        }

        private JObject CallFm(string path, JObject body = null)
        {
            return Call("fm/" + FiscalMemoryNumber + "/" + path, body);
        }

        /// <summary>
        /// Asks the service for a memory and keeps its token and life; returns its number.
        /// </summary>
        private JObject Activate(string activationCode, string tin, string serialNumber)
        {
            JObject answer = Call("fm/activate", new JObject
            {
                ["activationCode"] = activationCode,
                ["tin"] = tin,
                ["serialNumber"] = serialNumber
            });
            preferences.Set(TOKEN_KEY, Helper.getString(answer, "token"));
            FiscalMemoryExpirationDate = Helper.parseDate(Helper.getString(answer, "expirationDate"));
            return answer;
        }

        public override void InitBackgroundInternal()
        {
        }

        public override void Init(bool fullInit)
        {
        }

        /// <summary>
        /// The cloud memory takes the rates from the documents; it keeps no rate table.
        /// </summary>
        public override void SetTaxRates(TaxType taxType, byte[] rates)
        {
        }

        /// <summary>
        /// Tax-portal login: POST /login, then GET /me for the company.
        /// </summary>
        protected override AuthDataDTO DoUserLoginInternal(string username, string password)
        {
            string accessToken;
            using (HttpRequestMessage requestMessage = new(HttpMethod.Post, fiscalCore.NetworkConfig.RestUrl + "/login"))
            {
                requestMessage.Content = new StringContent(new JObject { ["login"] = username, ["password"] = password }.ToString(), Encoding.UTF8, "application/json");
                using HttpResponseMessage httpResponse = httpClient.Send(requestMessage);
                if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                    throw new FiscalCoreException(FiscalErrorEnum.FISCAL_MODULE_ERROR, "Некорректный логин или пароль");
                if (httpResponse.StatusCode != HttpStatusCode.OK)
                    throw ProcessException(httpResponse, true);
                accessToken = Helper.getString(Helper.parseJson(httpResponse.Content.ReadAsStringAsync().Result), "accessToken");
            }

            using HttpRequestMessage meRequest = new(HttpMethod.Get, fiscalCore.NetworkConfig.RestUrl + "/me");
            meRequest.Headers.Add("access-token", accessToken);
            using HttpResponseMessage meResponse = httpClient.Send(meRequest);
            if (meResponse.StatusCode != HttpStatusCode.OK)
                throw ProcessException(meResponse, true);
            JObject legalPerson = Helper.getObject(Helper.parseJson(meResponse.Content.ReadAsStringAsync().Result), "legalPerson");
            return new AuthDataDTO(username, password, accessToken, null, Helper.getString(legalPerson, "name"), Helper.getString(legalPerson, "tin"));
        }

        /// <summary>
        /// A memory for a registration through the portal.
        /// </summary>
        public override string Setup(AuthDataDTO authData, RPCRequest rpcRequest)
        {
            JObject answer = Activate(rpcRequest.IsProvided("activationCode") ? rpcRequest.GetString("activationCode") : null,
                authData?.TIN, rpcRequest.IsProvided("serialNumber") ? rpcRequest.GetString("serialNumber") : null);
            return Helper.getString(answer, "fmNumber");
        }

        /// <summary>
        /// The register call without a username carries only the activation code: the service
        /// knows the register behind it, so the module takes its memory and registration as they
        /// come and is ready.
        /// </summary>
        public override void ProcessRegistrationRequest(RPCRequest request)
        {
            if (!request.IsProvided("activationCode") || request.IsProvided("username"))
                return;

            string code = request.GetString("activationCode");
            JObject answer = Activate(code, null, null);
            JObject registration = Helper.getObject(answer, "registration");
            if (registration == null)
                throw new FiscalCoreException(FiscalErrorEnum.ERR_FM_SETUP, "Код активации " + code + " не связан с регистрацией ККМ");
            FiscalMemoryNumber = Helper.getString(answer, "fmNumber");

            // Read back through the module's storage, as a stored registration is.
            preferences.Set("registrationData", registration);
            RegistrationData data = RegistrationData.load(this)
                ?? throw new FiscalCoreException(FiscalErrorEnum.ERR_FM_SETUP, "Облачный сервис вернул неполные данные регистрации");
            data.ActivationCode = code;
            UpdateRegistrationData(data);
            if (data.TaxSystems.Length > 0)
                data.DefaultTaxSystem = data.TaxSystems[0];
            if (data.CalcTypes.Length > 0)
                data.DefaultCalcType = data.CalcTypes[0];
            Log("Registered from activation code, FM " + FiscalMemoryNumber);
        }

        /// <summary>
        /// (Re)registers the register at the tax portal, as the smart-card engine does; the
        /// portal gives the registration number.
        /// </summary>
        public override void ProcessRegistrationInternal(AuthDataDTO authData, FnRecord fnRecord, RegistrationData registrationData, AddressDTO addressData, RPCRequest request, byte[] taxSystems, byte[] calcTypes, int[] updateReasons)
        {
            bool update = fnRecord.Type == FnRecordType.REREGISTRATION;
            string action = update ? "/service-api/update/cash-register" : "/service-api/register/cash-register";
            try
            {
                UpdateRESTData(authData);

                JObject jo = new() { ["fiscalMemoryNumber"] = FiscalMemoryNumber };
                if (update)
                {
                    jo["regNumber"] = registrationData.RegistrationNumber;
                    jo["updateReasons"] = Helper.toJArray(updateReasons);
                }
                jo["address"] = new JObject
                {
                    ["streetNumber"] = addressData.StreetNumber,
                    ["route"] = addressData.Route,
                    ["postalCode"] = addressData.PostalCode,
                    ["locality"] = addressData.Locality,
                    ["administrativeArea1"] = addressData.AdministrativeArea1,
                    ["administrativeArea2"] = addressData.AdministrativeArea2,
                    ["location"] = addressData.Location,
                    ["country"] = addressData.CountryName
                };
                jo["storeName"] = registrationData.Place;
                jo["taxSystems"] = Helper.toJArray(taxSystems);
                jo["vatPayer"] = registrationData.VatFlag;
                jo["entrepreneurshipObject"] = registrationData.BusinessType;
                jo["businessActivity"] = registrationData.ServiceType;
                jo["taxAuthorityDepartment"] = registrationData.TaxDepartment;
                jo["calcItemAttributes"] = Helper.toJArray(calcTypes);
                jo["model"] = fiscalCore.ModelName;
                jo["version"] = fiscalCore.ModelVersion;
                jo["sn"] = registrationData.SerialNumber;
                jo["internalNumber"] = "1";

                using HttpRequestMessage requestMessage = new(update ? HttpMethod.Put : HttpMethod.Post, fiscalCore.NetworkConfig.RestUrl + action);
                requestMessage.Headers.Add("access-token", authData.AccessToken);
                requestMessage.Content = new StringContent(jo.ToString(), Encoding.UTF8, "application/json");
                using HttpResponseMessage httpResponse = httpClient.Send(requestMessage);
                if (httpResponse.StatusCode != (update ? HttpStatusCode.NoContent : HttpStatusCode.OK))
                    throw ProcessException(httpResponse, true);
                if (!update)
                    registrationData.RegistrationNumber = Helper.getString(Helper.parseJson(httpResponse.Content.ReadAsStringAsync().Result), "regNumber");
                fnRecord.Put(TLVField.Make(FnTag.FN_EXPIRATION_DATE, FiscalMemoryExpirationDate));
            }
            catch (Exception e)
            {
                throw ProcessException(e, action);
            }
        }

        /// <summary>
        /// A module without a memory yet has no shift.
        /// </summary>
        public override FiscalModuleStateDTO GetState()
        {
            if (!HasSetup)
                return new FiscalModuleStateDTO(this, false, FiscalMemoryExpirationDate, 0);
            JObject state = CallFm("state");
            return new FiscalModuleStateDTO(this, Helper.getBool(state, "shiftOpened"), FiscalMemoryExpirationDate, (uint)Helper.getLong(state, "shiftNumber"));
        }

        public override uint GetShiftNumber()
        {
            return (uint)Helper.getLong(CallFm("state"), "shiftNumber");
        }

        protected override STLVField GetCountersInternal()
        {
            return CountersJson.ToShiftCounters(CallFm("counters"), FiscalMemoryNumber, registrationData?.RegistrationNumber);
        }

        protected override STLVField GetTotalCountersInternal()
        {
            return CountersJson.ToTotalCounters(CallFm("counters"), FiscalMemoryNumber, registrationData?.RegistrationNumber);
        }

        /// <summary>
        /// The service numbers and signs the document; its answer completes the record.
        /// </summary>
        protected override FnRecord ProcessDocumentInternal(FnRecord data, out FnRecord internalDocument)
        {
            data.Put(TLVField.Make(FnTag.FN_SERIAL_NUMBER, FiscalMemoryNumber));
            if (!data.HasField(FnTag.DATE_TIME))
                data.Put(TLVField.Make(FnTag.DATE_TIME, fiscalCore.Now));
            JObject answer = CallFm("documents", new JObject
            {
                ["type"] = (int)data.Type,
                ["dateTime"] = Helper.dateToString((DateTime)data.GetTLV(FnTag.DATE_TIME).Value),
                ["data"] = Convert.ToBase64String(data.Serialize(true, false)),
                ["bill"] = CountersJson.GetBill(data)
            });

            data.Put(TLVField.Make(FnTag.FD_NUMBER, (uint)Helper.getLong(answer, "fdNumber")));
            data.Put(TLVField.Make(FnTag.SHIFT_NUMBER, (uint)Helper.getLong(answer, "shiftNumber")));
            if (data.Type == FnRecordType.BILL)
                data.Put(TLVField.Make(FnTag.BILL_NUMBER, (uint)Helper.getLong(answer, "billNumber")));
            data.Put(TLVField.Make(FnTag.DOCUMENT_FISCAL_MARK, Helper.GetFPDBytes(new BigInteger(Helper.getLong(answer, "fiscalSign")))));
            internalDocument = data;
            return data;
        }

        public override void UpdateRESTData(AuthDataDTO authData)
        {
            UpdateRESTDataInternal(authData);
        }

        /// <summary>
        /// A register the portal knows (registered with a login, not by activation code) is taken
        /// off it first, as a card's is, with a hash of the memory's token in place of the card's.
        /// The closing document goes to the service like any other; the memory is closed after it.
        /// </summary>
        public override void StartCloseFN()
        {
            if (!string.IsNullOrEmpty(registrationData?.ActivationCode))
                return;
            string action = "/service-api/disable/fn/" + FiscalMemoryNumber + "/hash/" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(preferences.GetString(TOKEN_KEY) ?? string.Empty)));
            try
            {
                using HttpRequestMessage requestMessage = new(HttpMethod.Put, fiscalCore.NetworkConfig.RestUrl + action);
                using HttpResponseMessage httpResponse = httpClient.Send(requestMessage);
                if (httpResponse.StatusCode != HttpStatusCode.NoContent && httpResponse.StatusCode != HttpStatusCode.OK)
                    throw ProcessException(httpResponse, true);
            }
            catch (Exception e)
            {
                throw ProcessException(e, action);
            }
        }

        public override void FinishCloseFNInternal()
        {
            CallFm("close");
        }

        /// <summary>
        /// Online only: a document is fiscalised or refused at once.
        /// </summary>
        public override long GetQueueSize()
        {
            return 0;
        }

        public override string GetSelfTestData()
        {
            return "Облачный сервис\t" + ServiceUrl;
        }

        public override void StopInternal()
        {
        }
    }
}
