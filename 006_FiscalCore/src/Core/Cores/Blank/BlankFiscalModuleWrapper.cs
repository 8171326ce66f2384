using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Commons.DTO;
using Commons.Fiscal;
using Commons.Utils;
using FiscalCore.Core.Commons;
using FiscalCore.Core.DTO;
using FiscalCore.RPC;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.Cores.Blank
{
    /// <summary>
    /// The test engine (port 4449, when "enableBlankCore" is set). It is its own fiscal memory and
    /// needs nothing outside: it registers from the register call's fields or from an activation
    /// code without the tax portal, numbers its documents, signs each with an HMAC of the document
    /// under the module's own key, and keeps the shift state and counters in the module's storage.
    /// FiscalCore gives it zero default tax rates and backups skip it.
    /// </summary>
    public class BlankFiscalModuleWrapper : BaseFiscalModuleWrapper, IBlankFiscalModuleWrapper
    {
        public const string FM_MODE = "BLANK";
        public const string MODEL_NAME = "RenvoNex-B";
        public const string MODEL_VERSION = "1.0";
        public const string QR_URL = "https://tax.salyk.kg/tax-web-control/client/api/v1/ticket";

        private const string COUNTERS_KEY = "blankCounters";
        private const string KEY_KEY = "blankKey";

        /// <summary>
        /// The registration document of a registration from an activation code, printed when the
        /// background registration finishes.
        /// </summary>
        private FnRecord activationRecord;

        public BlankFiscalModuleWrapper()
        {
            logTag = "Blank Module";
        }

        public BlankFiscalModuleWrapper(FiscalCore fiscalCore) : base(fiscalCore)
        {
            logTag = "Blank Module";
        }

        protected override BaseFiscalModuleWrapper CreateFiscalModuleInternal(FiscalCore fiscalCore)
        {
            return new BlankFiscalModuleWrapper(fiscalCore);
        }

        public override string Mode => FM_MODE;
        public override string Version => MODEL_VERSION;
        public override string ModelName => MODEL_NAME;
        public override string ModelVersion => MODEL_VERSION;
        public override int FFDVersion => fiscalCore.NetworkConfig.FFDVersion;
        public override bool IsTestNetwork => true;
        public override bool HasSetup => !string.IsNullOrEmpty(FiscalMemoryNumber);

        /// <summary>
        /// No OFD and no portal; only the receipt QR link is used.
        /// </summary>
        public override NetworkConfig GetDefaultNetworkConfig()
        {
            return new NetworkConfig(string.Empty, string.Empty, string.Empty, QR_URL, "tax.salyk.kg", 100);
        }

        public override void InitBackgroundInternal()
        {
        }

        public override void Init(bool fullInit)
        {
        }

        /// <summary>
        /// The blank memory keeps no rate table.
        /// </summary>
        public override void SetTaxRates(TaxType taxType, byte[] rates)
        {
        }

        /// <summary>
        /// No portal: the login is taken as given, company and TIN come from the request.
        /// </summary>
        protected override AuthDataDTO DoUserLoginInternal(string username, string password)
        {
            return new AuthDataDTO(username, password, string.Empty, null, string.Empty, string.Empty);
        }

        /// <summary>
        /// A new memory: a 16-digit number, a year of life and the module's signing key.
        /// </summary>
        public override string Setup(AuthDataDTO authData, RPCRequest rpcRequest)
        {
            preferences.Set(KEY_KEY, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
            preferences.Set(COUNTERS_KEY, CountersJson.Create());
            FiscalMemoryExpirationDate = fiscalCore.Now.AddYears(1);
            return "9999" + RandomDigits(12);
        }

        /// <summary>
        /// The register call without a username carries only the activation code: the module
        /// registers itself at once, with the data of a registered module of this engine, or else
        /// with test data made from the code.
        /// </summary>
        public override void ProcessRegistrationRequest(RPCRequest request)
        {
            if (!request.IsProvided("activationCode") || request.IsProvided("username"))
                return;

            string code = request.GetString("activationCode");
            RegistrationData source = fiscalCore.FiscalModules.Select(m => m.RegistrationData).FirstOrDefault(r => r != null);
            FiscalMemoryNumber = Setup(null, request);

            string tin = source?.UserTIN ?? DigitsOf(code, 14);
            var data = new RegistrationData(this, string.Empty, tin, null,
                source?.SerialNumber ?? "BLANK" + FiscalMemoryNumber.Substring(8),
                source?.CashierName ?? "Кассир",
                source?.Address ?? "Тестовый адрес",
                source?.Place ?? "Тестовая касса",
                source?.CompanyName ?? "Тестовый налогоплательщик " + code,
                source?.TaxSystems ?? new byte[] { 0 }, source?.VatFlag ?? false,
                source?.BusinessType ?? 0, source?.ServiceType ?? 0, source?.TaxDepartment ?? 0,
                source?.CalcTypes ?? new byte[] { 1 }, fiscalCore.Now, source?.AddressDTO);
            data.ActivationCode = code;

            var record = new FnRecord(FnRecordType.REGISTRATION);
            record.Add(TLVField.Make(FnTag.USER_NAME, data.CompanyName))
                .Add(TLVField.Make(FnTag.USER_TIN, data.UserTIN));
            foreach (byte v in data.TaxSystems)
                record.Add(TLVField.Make(FnTag.SETTINGS_BIT_FLAG, v));
            record.Add(TLVField.Make(FnTag.ENABLE_VAT, data.VatFlag))
                .Add(TLVField.Make(FnTag.BUSINESS_TYPE_CODE, data.BusinessType))
                .Add(TLVField.Make(FnTag.BUSINESS_USE_TYPE, data.ServiceType))
                .Add(TLVField.Make(FnTag.TAX_ORGAN_CODE, data.TaxDepartment));
            foreach (byte v in data.CalcTypes)
                record.Add(TLVField.Make(FnTag.SELL_OPERATION_TYPE, v));
            record.Add(TLVField.Make(FnTag.FD_DATETIME, data.RegistrationDate))
                .Add(TLVField.Make(FnTag.KKM_SERIAL_NUMBER, data.SerialNumber))
                .Add(TLVField.Make(FnTag.CASHIER_NAME, data.CashierName))
                .Add(TLVField.Make(FnTag.PAYMENT_ADDRESS, data.Address))
                .Add(TLVField.Make(FnTag.COMPANY_PLACE, data.Place))
                .Add(TLVField.Make(FnTag.AGENT_TYPE, 1u));

            ProcessRegistration(null, record, data, data.AddressDTO, request, data.TaxSystems, data.CalcTypes, null);
            activationRecord = ProcessDocument(record);
            UpdateRegistrationData(data);
            data.DefaultTaxSystem = data.TaxSystems[0];
            data.DefaultCalcType = data.CalcTypes[0];
            Log("Registered from activation code, FM " + FiscalMemoryNumber);
        }

        /// <summary>
        /// The registration number is made here; a re-registration keeps it.
        /// </summary>
        public override void ProcessRegistrationInternal(AuthDataDTO authData, FnRecord fnRecord, RegistrationData registrationData, AddressDTO addressData, RPCRequest request, byte[] taxSystems, byte[] calcTypes, int[] updateReasons)
        {
            if (string.IsNullOrEmpty(registrationData.RegistrationNumber))
                registrationData.RegistrationNumber = "0000" + RandomDigits(12);
            fnRecord.Put(TLVField.Make(FnTag.FN_EXPIRATION_DATE, FiscalMemoryExpirationDate));
        }

        public override void PrintRegistrationReport(FnRecord fnRecord, RegistrationData regData)
        {
            base.PrintRegistrationReport(fnRecord ?? activationRecord, regData);
            activationRecord = null;
        }

        public override FiscalModuleStateDTO GetState()
        {
            JObject counters = LoadCounters();
            return new FiscalModuleStateDTO(this, counters.Value<bool>("shiftOpened"), FiscalMemoryExpirationDate, (uint)counters.Value<long>("shiftNumber"));
        }

        public override uint GetShiftNumber()
        {
            return (uint)LoadCounters().Value<long>("shiftNumber");
        }

        protected override STLVField GetCountersInternal()
        {
            return CountersJson.ToShiftCounters(LoadCounters(), FiscalMemoryNumber, registrationData?.RegistrationNumber);
        }

        protected override STLVField GetTotalCountersInternal()
        {
            return CountersJson.ToTotalCounters(LoadCounters(), FiscalMemoryNumber, registrationData?.RegistrationNumber);
        }

        /// <summary>
        /// Fiscalises the document here: checks the shift, gives it the next FD number, the shift
        /// number (and the receipt number in the shift), books it in the counters and signs it.
        /// </summary>
        protected override FnRecord ProcessDocumentInternal(FnRecord data, out FnRecord internalDocument)
        {
            lock (fmLock)
            {
                JObject counters = LoadCounters();
                if (counters.Value<bool>("closed"))
                    throw new FiscalCoreException(FiscalErrorEnum.FISCAL_MODULE_ERROR, "Фискальный модуль " + FiscalMemoryNumber + " закрыт");
                bool shiftOpened = counters.Value<bool>("shiftOpened");
                if (data.Type == FnRecordType.OPEN_SHIFT_REPORT && shiftOpened)
                    throw new FiscalCoreException(FiscalErrorEnum.FORMAT_OR_LOGIC_ERROR, "Смена уже открыта", ShiftErrorCodesEnum.SHIFT_ALREADY_OPENED, 0);
                if ((data.Type == FnRecordType.BILL || data.Type == FnRecordType.CLOSE_SHIFT_REPORT) && !shiftOpened)
                    throw new FiscalCoreException(FiscalErrorEnum.FORMAT_OR_LOGIC_ERROR, "Смена не открыта", ShiftErrorCodesEnum.SHIFT_NOT_OPENED, 0);

                counters["fdNumber"] = counters.Value<long>("fdNumber") + 1;
                CountersJson.Add(counters, data.Type, CountersJson.GetBill(data));

                data.Put(TLVField.Make(FnTag.FD_NUMBER, (uint)counters.Value<long>("fdNumber")));
                data.Put(TLVField.Make(FnTag.SHIFT_NUMBER, (uint)counters.Value<long>("shiftNumber")));
                if (data.Type == FnRecordType.BILL)
                    data.Put(TLVField.Make(FnTag.BILL_NUMBER, (uint)counters["shift"].Value<long>("bills")));
                if (!data.HasField(FnTag.DATE_TIME))
                    data.Put(TLVField.Make(FnTag.DATE_TIME, fiscalCore.Now));
                data.Put(TLVField.Make(FnTag.FN_SERIAL_NUMBER, FiscalMemoryNumber));
                data.Put(TLVField.Make(FnTag.DOCUMENT_FISCAL_MARK, Sign(data)));

                preferences.Set(COUNTERS_KEY, counters);
            }
            internalDocument = data;
            return data;
        }

        /// <summary>
        /// The fiscal sign: the first four bytes of the HMAC-SHA256 of the serialized document
        /// under the module's key, as the six-byte mark.
        /// </summary>
        private byte[] Sign(FnRecord record)
        {
            string key = preferences.GetString(KEY_KEY);
            if (string.IsNullOrEmpty(key))
            {
                key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
                preferences.Set(KEY_KEY, key);
            }
            using var hmac = new HMACSHA256(Convert.FromBase64String(key));
            byte[] hash = hmac.ComputeHash(record.Serialize(true, false));
            return Helper.GetFPDBytes(new BigInteger(Helper.bytesToUInt(hash, 0)));
        }

        private JObject LoadCounters()
        {
            return preferences.GetJObject(COUNTERS_KEY) ?? CountersJson.Create();
        }

        private static string RandomDigits(int count)
        {
            var result = new StringBuilder();
            for (int i = 0; i < count; i++)
                result.Append(RandomNumberGenerator.GetInt32(10));
            return result.ToString();
        }

        /// <summary>
        /// A number of the given length made from the text (a test TIN from an activation code).
        /// </summary>
        private static string DigitsOf(string text, int count)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            return string.Concat(hash.Take(count).Select(b => (char)('0' + b % 10)));
        }

        /// <summary>
        /// The blank engine loads no reference lists, nor the portal's catalog.
        /// </summary>
        public override void UpdateRESTData(AuthDataDTO authData)
        {
        }

        public override void LoadBaseCatalog(AuthDataDTO authData)
        {
        }

        public override void StartCloseFN()
        {
        }

        /// <summary>
        /// After the closing document the memory takes no more documents.
        /// </summary>
        public override void FinishCloseFNInternal()
        {
            lock (fmLock)
            {
                JObject counters = LoadCounters();
                counters["closed"] = true;
                preferences.Set(COUNTERS_KEY, counters);
            }
        }

        public override long GetQueueSize()
        {
            return 0;
        }

        public override string GetSelfTestData()
        {
            return "Тестовое ядро\tбез ОФД";
        }

        public override void StopInternal()
        {
        }
    }
}
