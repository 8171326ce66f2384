/*
 * Declares the vocabulary of the fiscal binary format. FnFieldType names how a field's bytes are
 * encoded and FnRecordType the record kinds. FnTag lists every field tag, each with an FnTagData
 * attribute giving its encoding and byte length, plus many alias names that share those numbers.
 * FnTagDataAttribute reads the attributes by reflection into a static dictionary on first lookup,
 * and TLVField, STLVField and FnRecord query it to choose a parser and enforce lengths. TLVTagEnum
 * mirrors a few tags, and FnTagExtensions gives a second type mapping that reports money fields as
 * MONEY.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace Commons.Fiscal
{
    /// <summary>
    /// Members count from 0 in order, so BYTE is 0, STLV is 9 and MONEY is 10. Each alias below
    /// takes the number of its target, so USHORT == UINT16, and a switch cannot list both names as
    /// cases.
    /// </summary>
    public enum FnFieldType
    {
        BYTE,
        UINT16,
        UINT32,
        /// <summary>
        /// TLVField reads it as a byte when the tag's declared length is 1, and otherwise through
        /// Helper.bytesToUShort, in which case at least 2 bytes are required.
        /// </summary>
        BITMASK,
        /// <summary>
        /// A variable-length integer: TLVField decodes it to a BigInteger and builds at most 6
        /// bytes.
        /// </summary>
        VLN,
        /// <summary>
        /// A fractional variable-length number: built from a decimal, at most 8 bytes.
        /// </summary>
        FVLN,
        /// <summary>
        /// Four bytes read as a uint and turned into a DateTime through Helper.
        /// </summary>
        UNIXTIME,
        /// <summary>
        /// UTF-8 text. The tag's length is a maximum in bytes, and TLVField.Make cuts longer text
        /// down to it.
        /// </summary>
        STRING,
        /// <summary>
        /// Raw bytes kept as they are; TLVField.Make throws when a given array exceeds the tag's
        /// length.
        /// </summary>
        BYTEARRAY,
        /// <summary>
        /// A section of nested fields, parsed by STLVField rather than TLVField.
        /// </summary>
        STLV,
        /// <summary>
        /// A sum of money. No tag is marked with it: FnTag.GetFieldType gives it for the VLN tags,
        /// which Esep reads as decimal text.
        /// </summary>
        MONEY,

        // Esep's names for the same types.
        USHORT = UINT16,
        UINT = UINT32,
        QUANTITY = FVLN,
        DATE_TIME = UNIXTIME,
        TXT = STRING,
        BLK = BYTEARRAY,
        SECTION = STLV,
    }

    /// <summary>
    /// Stored as the record's first two bytes. FnRecord casts any ushort to this type, so a value
    /// with no member still loads and prints as a plain number.
    /// </summary>
    public enum FnRecordType: ushort
    {
        REGISTRATION_REPORT = 1,
        REGISTRATION_CHANGE_REPORT = 11,
        OPEN_SHIFT_REPORT = 2,
        CURRENT_STATE_REPORT = 21,
        BILL       = 3,
        CORRECTION_TICKET = 31,
        ACC_FORM   = 4,
        CORRECTION_ACC_FORM = 41,
        CLOSE_SHIFT_REPORT = 5,
        CLOSE_FN_REPORT = 6,
        OPERATOR_ACK = 7,
        /// <summary>
        /// The local types 1100 to 1102 lie far above the other types, which run from 1 to 7 plus
        /// the two-digit variants up to 41.
        /// </summary>
        DEPOSIT = 1100,
        WITHDRAWAL = 1101,
        /// <summary>
        /// A local record like DEPOSIT and WITHDRAWAL: Esep passes all three through without a
        /// service call.
        /// </summary>
        CONFIDENTIAL_INFO = 1102,

        // Older names of the types above.
        REGISTRATION = REGISTRATION_REPORT,
        /// <summary>
        /// Every alias has the same numeric value as its target, so a record read with type 11
        /// equals REREGISTRATION, FISCAL_UPDATE and REG_REPORT alike. Which name Enum.ToString
        /// returns for a shared value is not fixed, so compare values, not names.
        /// </summary>
        REREGISTRATION = REGISTRATION_CHANGE_REPORT,
        FISCAL_UPDATE = REGISTRATION_CHANGE_REPORT,
        /// <summary>
        /// SoftwareFiscal sends the regNumber and update reasons for it, as for a re-registration.
        /// </summary>
        REG_REPORT = REGISTRATION_CHANGE_REPORT,
        OPEN_SHIFT = OPEN_SHIFT_REPORT,
        OPEN_SHIFT_2 = OPEN_SHIFT_REPORT,
        OpenShift = OPEN_SHIFT_REPORT,
        DOCUMENT = BILL,
        Document = BILL,
        /// <summary>
        /// The receipt that SmartCard reissues with the opposite receipt type after an interrupted
        /// run.
        /// </summary>
        OUTCOME_RETURN_CORRECT = BILL,
        /// <summary>
        /// Esep withdraws the cash and closes the shift for it.
        /// </summary>
        CASH_TRANSACTION = CLOSE_SHIFT_REPORT,
        CloseShift = CLOSE_SHIFT_REPORT,
        CloseArchive = CLOSE_FN_REPORT,
        Deposit = DEPOSIT,
        Withdrawal = WITHDRAWAL
    }

    /// <summary>
    /// Allowed only on fields, which for an enum means its members.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class FnTagDataAttribute: Attribute
    {
        /// <summary>
        /// Built once on the first lookup and shared by every later one; maps each attributed tag
        /// value to its attribute.
        /// </summary>
        private static Dictionary<FnTag, FnTagDataAttribute>? cache;

        /// <summary>
        /// Tags declared without a length get 0, and fixedLength defaults to false.
        /// </summary>
        public FnTagDataAttribute(FnFieldType fieldType, int length = 0, bool fixedLength = false)
        {
            FieldType = fieldType;
            Length = length;
            FixedLength = fixedLength;
        }

        public FnFieldType FieldType { get; }
        public int Length { get; }
        public bool FixedLength { get; }

        /// <summary>
        /// typeof(FnTag).GetFields() also returns the alias members and the enum's hidden value
        /// field. Neither carries the attribute, so only attributed members become keys, and an
        /// alias resolves because it has the same value as its target.
        /// </summary>
        private static void refreshCacheIfNeeded()
        {
            if (cache == null)
            {
                cache = new Dictionary<FnTag, FnTagDataAttribute>();
                foreach (FieldInfo field in typeof(FnTag).GetFields())
                {
                    FnTagDataAttribute? attribute = field.GetCustomAttribute<FnTagDataAttribute>();
                    if (attribute != null)
                    {
                        // GetValue(null) works because enum members are static fields; the boxed
                        // value is cast back to FnTag for the key.
                        cache.Add((FnTag)field.GetValue(null)!, attribute);
                    }
                }
            }
        }

        /// <summary>
        /// Any value with no attributed member, such as an unlisted tag read from a buffer, makes
        /// the dictionary indexer throw KeyNotFoundException. MakeFieldFromBuffer does not catch
        /// it, so it ends a record's parse.
        /// </summary>
        public static FnFieldType GetFieldType(FnTag tag)
        {
            refreshCacheIfNeeded();
            return cache![tag].FieldType;
        }

        /// <summary>
        /// Returns the declared maximum or fixed byte length, or 0 for tags declared without one,
        /// such as the VLN and UINT32 tags.
        /// </summary>
        public static int GetFieldLength(FnTag tag)
        {
            refreshCacheIfNeeded();
            return cache![tag].Length;
        }
    }

    /// <summary>
    /// Each value is the FFD tag number written in hex. For example, 0x03F2 is 3*256+242 = 1010,
    /// the number the alias VAT_RATE_1010 carries, and 0x0435 is 1077 for DOCUMENT_FISCAL_MARK.
    /// </summary>
    public enum FnTag : ushort
    {
        /// <summary>
        /// Tag 0 never becomes a field: MakeFieldFromBuffer returns null on it, so zero bytes end a
        /// field list.
        /// </summary>
        [FnTagData(FnFieldType.BYTE)]
        NONE = 0x0000,
        /// <summary>
        /// STLV lengths are declared only: 114 here, 116 for the OPERATION_*_COUNTERS sections and
        /// 708 for the two summary sections. STLVField sizes a section from its children and does
        /// not read these values.
        /// </summary>
        [FnTagData(FnFieldType.STLV, 114)]
        BILL_TAX_SUMMARY = 0x03EB,
        [FnTagData(FnFieldType.STLV, 15)]
        VAT_SUMMARY = 0x03EE,
        [FnTagData(FnFieldType.STLV, 15)]
        ST_SUMMARY = 0x03EF,
        [FnTagData(FnFieldType.STRING,  64)]
        CUSTOMER_CONTACTS = 0x03F0,
        [FnTagData(FnFieldType.STRING, 256)]
        CASHIER_ADDRESS = 0x03f1,
        [FnTagData(FnFieldType.BYTE)]
        BILL_VAT_RATE = 0x03F2,
        [FnTagData(FnFieldType.VLN)]
        BILL_VAT_SUM = 0x03F3,
        [FnTagData(FnFieldType.UNIXTIME)]
        DATE_TIME = 0x03F4,
        [FnTagData(FnFieldType.STRING, 20)]
        KKT_NUMBER = 0x03F5,
        [FnTagData(FnFieldType.BYTE)]
        BILL_ST_RATE = 0x03f6,
        [FnTagData(FnFieldType.VLN)]
        BILL_ST_SUM = 0x03F7,
        /// <summary>
        /// TLVField.Make(string) cuts text for this tag to at most 14 bytes.
        /// </summary>
        [FnTagData(FnFieldType.STRING, 14, true)]
        OFD_TIN = 0x03f9,
        [FnTagData(FnFieldType.STRING, 14, true)]
        USER_TIN = 0x03fa,
        [FnTagData(FnFieldType.VLN)]
        BILL_AMOUNT = 0x03FC,
        /// <summary>
        /// Example: a 40-letter Cyrillic name is 80 bytes in UTF-8, so TLVField.Make keeps the
        /// first 64 bytes, which is 32 letters, while the field's Value still holds the whole
        /// string.
        /// </summary>
        [FnTagData(FnFieldType.STRING, 64)]
        CASHIER_NAME = 0x03fd,
        [FnTagData(FnFieldType.FVLN)]
        BILL_GOOD_QUANTITY = 0x03FF,
        [FnTagData(FnFieldType.STLV, 114)]
        OPERATION_TAX_SUMMARY = 0x0400,
        [FnTagData(FnFieldType.STRING, 128)]
        BILL_GOOD_NAME = 0x0406,
        [FnTagData(FnFieldType.VLN)]
        BILL_CASH_AMOUNT = 0x0407,
        [FnTagData(FnFieldType.STRING, 16, true)]
        KKT_REGISTER_NUMBER = 0x040d,
        /// <summary>
        /// UINT32 tags hold 4 bytes. TLVField.Make(tag, int) writes any int as a uint, so -1
        /// becomes 4294967295.
        /// </summary>
        [FnTagData(FnFieldType.UINT32)]
        BUSINESS_TYPE = 0x0403,
        [FnTagData(FnFieldType.UINT32)]
        SERVICE_TYPE = 0x0404,
        [FnTagData(FnFieldType.UINT32)]
        TAX_DEPARTMENT = 0x0405,
        [FnTagData(FnFieldType.UINT32)]
        SHIFT_NUMBER = 0x040e,
        [FnTagData(FnFieldType.UINT32)]
        FD_NUMBER = 0x0410,
        [FnTagData(FnFieldType.STRING, 16, true)]
        FN_SERIAL_NUMBER = 0x0411,
        [FnTagData(FnFieldType.UINT32)]
        BILL_NUMBER = 0x0412,
        [FnTagData(FnFieldType.VLN)]
        BILL_GOOD_TOTAL = 0x0413,
        [FnTagData(FnFieldType.STRING, 256)]
        USER_NAME = 0x0418,
        [FnTagData(FnFieldType.UNIXTIME)]
        FN_EXPIRATION_DATE = 0x0419,
        [FnTagData(FnFieldType.BYTE)]
        BILL_REC_TYPE = 0x041e,
        /// <summary>
        /// 0x041f is 1055. This older form is a 2-byte bitmask read as a ushort, while
        /// BILL_TAX_SYSTEM_V2 (0x0409, 1033) is a single byte, so their encodings differ.
        /// </summary>
        [FnTagData(FnFieldType.BITMASK, 2, true)]
        BILL_TAX_SYSTEM = 0x041f,
        [FnTagData(FnFieldType.BYTE)]
        BILL_TAX_SYSTEM_V2 = 0x0409,
        /// <summary>
        /// CALC_ITEMS and CALC_ITEMS_V2 are both 1-byte bitmasks, read as a byte.
        /// </summary>
        [FnTagData(FnFieldType.BITMASK, 1, true)]
        CALC_ITEMS = 0x0422,
        [FnTagData(FnFieldType.BITMASK, 1, true)]
        CALC_ITEMS_V2    = 0x042a,
        /// <summary>
        /// Sections nested inside it are parsed recursively, since STLVField reads each child
        /// through FnRecord.MakeFieldFromBuffer.
        /// </summary>
        [FnTagData(FnFieldType.STLV, 1024)]
        BILL_GOOD = 0x0423,
        [FnTagData(FnFieldType.BITMASK, 1, true)]
        TAX_SYSTEMS_SET_V2 = 0x0408,
        [FnTagData(FnFieldType.BITMASK, 2, true)]
        TAX_SYSTEMS_SET = 0x0426,
        /// <summary>
        /// Six raw bytes; a 7-byte array passed to TLVField.Make throws InvalidParameter.
        /// </summary>
        [FnTagData(FnFieldType.BYTEARRAY, 6, true)]
        DOCUMENT_FISCAL_MARK = 0x0435,
        /// <summary>
        /// BILL_GOOD_PRICE is a VLN (BigInteger, up to 6 bytes) and BILL_GOOD_PRICE_V2 is an FVLN
        /// (decimal, up to 8 bytes), so a price moved between them changes encoding.
        /// </summary>
        [FnTagData(FnFieldType.VLN)]
        BILL_GOOD_PRICE = 0x0437,
        [FnTagData(FnFieldType.FVLN)]
        BILL_GOOD_PRICE_V2 = 0x0434,
        [FnTagData(FnFieldType.VLN)]
        BILL_CASHLESS_AMOUNT = 0x0439,
        [FnTagData(FnFieldType.VLN)]
        BILL_PREPAID_AMOUNT = 0x04bf,
        [FnTagData(FnFieldType.VLN)]
        BILL_POSTPAID_AMOUNT = 0x04c0,
        [FnTagData(FnFieldType.STRING, 12, true)]
        RRN = 0x043a,
        [FnTagData(FnFieldType.STRING, 10, true)]
        CARD_NUMBER_MASK = 0x043b,
        [FnTagData(FnFieldType.UINT32)]
        SHIFT_FDS_AMOUNT = 0x0457,
        [FnTagData(FnFieldType.STRING, 64)]
        TICKET_SENDER_EMAIL = 0x045d,
        [FnTagData(FnFieldType.UINT32)]
        SHIFT_BILL_AMOUNT = 0x045e,
        [FnTagData(FnFieldType.BYTE)]
        VAT_REGISTRATION_MARK = 0x0465,
        [FnTagData(FnFieldType.STLV, 116)]
        OPERATION_INCOME_COUNTERS = 0x0469,
        [FnTagData(FnFieldType.STLV, 116)]
        OPERATION_INCOME_RETURN_COUNTERS = 0x046a,
        [FnTagData(FnFieldType.STLV, 116)]
        OPERATION_EXPENDITURE_COUNTERS = 0x046b,
        [FnTagData(FnFieldType.STLV, 116)]
        OPERATION_EXPENDITURE_RETURN_COUNTERS = 0x046c,
        [FnTagData(FnFieldType.STLV, 472)]
        CORRECTION_TICKETS_COUNTERS = 0x046d,
        [FnTagData(FnFieldType.UINT32)]
        TOTAL_BILLS_AMOUNT = 0x046e,
        [FnTagData(FnFieldType.UINT32)]
        OPERATION_TICKETS_AMOUNT = 0x046f,
        [FnTagData(FnFieldType.VLN)]
        OPERATION_CASH_SUM = 0x0470,
        [FnTagData(FnFieldType.VLN)]
        OPERATION_CASHLESS_SUM = 0x0472,
        [FnTagData(FnFieldType.VLN)]
        OPERATION_PREPAID_SUM = 0x04c2,
        [FnTagData(FnFieldType.VLN)]
        OPERATION_POSTPAID_SUM = 0x04c3,
        [FnTagData(FnFieldType.UINT32)]
        CORRECTION_TICKETS_AMOUNT = 0x0478,
        [FnTagData(FnFieldType.STLV, 144)]
        CORRECTION_INCOME_COUNTERS = 0x0479,
        [FnTagData(FnFieldType.STLV, 144)]
        CORRECTION_EXPENDITURE_COUNTERS = 0x047a,
        [FnTagData(FnFieldType.STLV, 708)]
        FN_SUMMARY_COUNTERS = 0x0485,
        [FnTagData(FnFieldType.BYTEARRAY, 256)]
        BILL_GOOD_ARTICLE = 0x048a,
        [FnTagData(FnFieldType.BYTE)]
        CORRECTION_TYPE = 0x0495,
        [FnTagData(FnFieldType.STLV, 292)]
        CORRECTION_REASON = 0x0496,
        [FnTagData(FnFieldType.STRING, 256)]
        CORRECTION_REASON_DESCRIPTION = 0x0499,
        [FnTagData(FnFieldType.UNIXTIME)]
        CORRECTION_REASON_DATE = 0x049a,
        [FnTagData(FnFieldType.STRING, 32)]
        CORRECTION_REASON_NUMBER = 0x049b,
        [FnTagData(FnFieldType.STRING, 256)]
        CASHIER_PLACE = 0x04a3,
        [FnTagData(FnFieldType.STRING, 26)]
        KKT_VERSION = 0x04a4,
        [FnTagData(FnFieldType.STLV, 708)]
        SHIFT_SUMMARY_COUNTERS = 0x04aa,
        [FnTagData(FnFieldType.VLN)]
        OPERATION_TOTAL_SUM = 0x04b1,
        [FnTagData(FnFieldType.BITMASK, 4, true)]
        REREGISTRATION_REASON_CODES = 0x04b5,
        [FnTagData(FnFieldType.BYTE)]
        OPERATOR_MESSAGE = 0x04b6,
        [FnTagData(FnFieldType.BYTE)]
        DATA_FORMAT_VERSION = 0x04b9,
        [FnTagData(FnFieldType.STRING, 256)]
        OPERATOR_MESSAGE_TEXT = 0x04ba,
        [FnTagData(FnFieldType.BITMASK, 1, true)]
        BILL_CALC_TYPE = 0x04bc,
        [FnTagData(FnFieldType.UINT32)]
        BILL_SOURCE_FD_NUMBER = 0x0427,
        [FnTagData(FnFieldType.STRING, 32)]
        BILL_SOURCE_FM_NUMBER = 0x0428,
        [FnTagData(FnFieldType.BYTE)]
        BILL_CALC_TYPE_V2 = 0x042b,
        [FnTagData(FnFieldType.BYTE)]
        BILL_PAY_TYPE = 0x04be,
        [FnTagData(FnFieldType.STLV, 144)]
        CORRECTION_INCOME_RETURN_COUNTERS = 0x04d0,
        [FnTagData(FnFieldType.STLV, 144)]
        CORRECTION_EXPENDITURE_RETURN_COUNTERS = 0x04d1,

        // Tags no member above stands for, numbered as in the FFD. FiscalHelper drops the agent
        // and operator tags when it converts a record to the older layout.
        [FnTagData(FnFieldType.STRING, 64)]
        MONEY_TRANSFER_OPERATOR_NAME = 0x0402,
        [FnTagData(FnFieldType.STRING, 24)]
        PAYING_AGENT_OPERATION = 0x0414,
        /// <summary>
        /// Written as a uint (CommonFunctionsHandler puts 1u into the registration record).
        /// </summary>
        [FnTagData(FnFieldType.UINT32)]
        AGENT_TYPE = 0x0421,
        [FnTagData(FnFieldType.STRING, 19)]
        PAYING_AGENT_PHONE = 0x0431,
        [FnTagData(FnFieldType.STRING, 19)]
        RECEIVE_OPERATOR_PHONE = 0x0432,
        [FnTagData(FnFieldType.STRING, 19)]
        MONEY_TRANSFER_OPERATOR_PHONE = 0x0433,

        // Older names of the members above, from the other generations of the code. They carry no
        // FnTagData: the attribute cache is keyed by value and would fail on a repeated one.

        // Names with the tag number in decimal (Esep, ShiftFunctionsHandler).
        VAT_RATE_1010 = BILL_VAT_RATE,
        /// <summary>
        /// Each suffix is the decimal number of its target: BILL_ST_RATE is 0x03F6 = 1014, and
        /// SHIFT_FDS_AMOUNT behind DOCUMENT_NUMBER_TLV_1111 is 0x0457 = 1111.
        /// </summary>
        ST_RATE_1014 = BILL_ST_RATE,
        TOTAL_SUM_1020 = BILL_AMOUNT,
        QUANTITY_1023 = BILL_GOOD_QUANTITY,
        ITEM_NAME_1030 = BILL_GOOD_NAME,
        TOTAL_CASH_SUM_1031 = BILL_CASH_AMOUNT,
        TAX_SYSTEM_1033 = BILL_TAX_SYSTEM_V2,
        REGISTRATION_NUMBER_OF_ECR_1037 = KKT_REGISTER_NUMBER,
        SHIFT_NUMBER_1038 = SHIFT_NUMBER,
        SHIFT_NUMBER_IN_FISCAL_DOCUMENT_1038 = SHIFT_NUMBER,
        DOCUMENT_NUMBER_1040 = FD_NUMBER,
        FN_DOCUMENT_NUMBER_1040 = FD_NUMBER,
        FISCAL_MEMORY_NUMBER_1041 = FN_SERIAL_NUMBER,
        FISCAL_REG_NUMBER_1042 = BILL_NUMBER,
        FULL_COST_1043 = BILL_GOOD_TOTAL,
        CHECK_TYPE_1054 = BILL_REC_TYPE,
        SUPERTLV_DOCUMENT_UNIT_1059 = BILL_GOOD,
        BILL_NUMBER_1063 = BILL_SOURCE_FD_NUMBER,
        CORRECTION_PARAMETER_FD_NUMBER_1063 = BILL_SOURCE_FD_NUMBER,
        CORRECTION_PARAMETER_FN_MANUFACTURING_NUMBER_1064 = BILL_SOURCE_FM_NUMBER,
        CALCULATION_ITEM_ATTRIBUTE_CODE_1067 = BILL_CALC_TYPE_V2,
        UNIT_PRICE_1076 = BILL_GOOD_PRICE_V2,
        DOCUMENT_PRIVATE_SIGN_1077 = DOCUMENT_FISCAL_MARK,
        TOTAL_CASHLESS_SUM_1081 = BILL_CASHLESS_AMOUNT,
        DOCUMENT_NUMBER_TLV_1111 = SHIFT_FDS_AMOUNT,
        AGGREGATE_COUNT_OF_DOCUMENTS_TLV_1118 = SHIFT_BILL_AMOUNT,
        MONEY_INCOME_TLV_1129 = OPERATION_INCOME_COUNTERS,
        MONEY_INCOME_RETURN_TLV_1130 = OPERATION_INCOME_RETURN_COUNTERS,
        MONEY_EXPENDITURE_TLV_1131 = OPERATION_EXPENDITURE_COUNTERS,
        MONEY_EXPENDITURE_RETURN_TLV_1132 = OPERATION_EXPENDITURE_RETURN_COUNTERS,
        AGGREGATE_DOCUMENT_COUNT_1134 = TOTAL_BILLS_AMOUNT,
        COUNT_OF_DOCUMENTS_OF_CURRENT_SHIFT_1135 = OPERATION_TICKETS_AMOUNT,
        INCOME_NUMBER_1135 = OPERATION_TICKETS_AMOUNT,
        MONEY_COUNT_TLV_1136 = OPERATION_CASH_SUM,
        INCOME_CASHLESS_1138 = OPERATION_CASHLESS_SUM,
        NON_CASH_SETTLEMENTS_COUNT_TLV_1138 = OPERATION_CASHLESS_SUM,
        COUNTERS_TLV_1157 = FN_SUMMARY_COUNTERS,
        QR_CODE_DATA_1162 = BILL_GOOD_ARTICLE,
        DOCUMENT_BY_TYPES_TLV_1194 = SHIFT_SUMMARY_COUNTERS,
        STLV_1194 = SHIFT_SUMMARY_COUNTERS,
        INCOME_SUM_1201 = OPERATION_TOTAL_SUM,
        TOTAL_CASH_IN_SHIFT_1201 = OPERATION_TOTAL_SUM,

        // PascalCase names (DocumentTemplates, GlobalCounters, HistoricalDocument,
        // BaseReceiptQueue, FiscalQueue).
        SenderTIN = USER_TIN,
        /// <summary>
        /// Like every alias, these pass FnTagDataAttribute lookups because the cache is keyed by
        /// value, so GetFieldType(FnTag.DocTime) finds the UNIXTIME entry of DATE_TIME.
        /// </summary>
        DateTime = DATE_TIME,
        DocTime = DATE_TIME,
        ShiftDateTime = DATE_TIME,
        TotalAmount = BILL_AMOUNT,
        Designation = CASHIER_NAME,
        TaxSystemList = TAX_SYSTEMS_SET_V2,
        TypeOfObject = BUSINESS_TYPE,
        TypeOfActivity = SERVICE_TYPE,
        UtilityDomain = TAX_DEPARTMENT,
        DeviceNumber = KKT_REGISTER_NUMBER,
        SessionNumber = SHIFT_NUMBER,
        ShiftNumber = SHIFT_NUMBER,
        DocumentNumber = FD_NUMBER,
        FDNumber = FD_NUMBER,
        DocId = FD_NUMBER,
        /// <summary>
        /// SerialNumber names FD_NUMBER, but serialNumber further down names FN_SERIAL_NUMBER. C#
        /// names are case-sensitive, so these are two different tags.
        /// </summary>
        SerialNumber = FD_NUMBER,
        /// <summary>
        /// FiscalQueue files each document under this value with Convert.ToInt64 and loads the
        /// files in numeric order, so it is the sequential FD number: the fiscal mark (1077) is a
        /// byte array that Convert.ToInt64 cannot take.
        /// </summary>
        FiscalSign = FD_NUMBER,
        FMNumber = FN_SERIAL_NUMBER,
        SenderDesignation = USER_NAME,
        FiscalPrintType = BILL_REC_TYPE,
        OperationData = BILL_GOOD,
        FilterFlags = CALC_ITEMS_V2,
        /// <summary>
        /// FiscalSignature is the byte-array fiscal mark, unlike FiscalSign above.
        /// </summary>
        FiscalSignature = DOCUMENT_FISCAL_MARK,
        ZXDocuments = SHIFT_BILL_AMOUNT,
        FDCount = SHIFT_FDS_AMOUNT,
        VatResults = BILL_TAX_SUMMARY,
        VatValue = VAT_SUMMARY,
        TaxItem = ST_SUMMARY,
        VatType = BILL_VAT_RATE,
        VatSum = BILL_VAT_SUM,
        TaxType = BILL_ST_RATE,
        TaxSum = BILL_ST_SUM,
        VatResult = OPERATION_TAX_SUMMARY,
        SaleAmounts = OPERATION_INCOME_COUNTERS,
        IncomeCounters = OPERATION_INCOME_COUNTERS,
        RefundSaleAmounts = OPERATION_INCOME_RETURN_COUNTERS,
        ReturnedEnteredCash = OPERATION_INCOME_RETURN_COUNTERS,
        PurchaseAmounts = OPERATION_EXPENDITURE_COUNTERS,
        OutgoingCash = OPERATION_EXPENDITURE_COUNTERS,
        RefundPurchaseAmounts = OPERATION_EXPENDITURE_RETURN_COUNTERS,
        ReturnedOutgoingCash = OPERATION_EXPENDITURE_RETURN_COUNTERS,
        AllDocumentsCount = TOTAL_BILLS_AMOUNT,
        ReceiptNumber = TOTAL_BILLS_AMOUNT,
        /// <summary>
        /// Count and EnteredReceiptNumber both mean OPERATION_TICKETS_AMOUNT (0x046F, 1135), as do
        /// COUNT_OF_DOCUMENTS_OF_CURRENT_SHIFT_1135 and INCOME_NUMBER_1135.
        /// </summary>
        Count = OPERATION_TICKETS_AMOUNT,
        EnteredReceiptNumber = OPERATION_TICKETS_AMOUNT,
        /// <summary>
        /// Also read by HistoricalDocument at the top of a receipt record, where the cash sum is
        /// BILL_CASH_AMOUNT (1031); one name holds one number, and the X/Z counters use it more.
        /// </summary>
        CashAmount = OPERATION_CASH_SUM,
        EnteredCash = OPERATION_CASH_SUM,
        NoCashAmount = OPERATION_CASHLESS_SUM,
        EnteredCashless = OPERATION_CASHLESS_SUM,
        FnTotalsBlock = FN_SUMMARY_COUNTERS,
        ShiftSummaryCounters = FN_SUMMARY_COUNTERS,
        PlaceOfCalculations = CASHIER_PLACE,
        ZXReportBlock = SHIFT_SUMMARY_COUNTERS,
        ShiftSubTotalsCounters = SHIFT_SUMMARY_COUNTERS,
        /// <summary>
        /// Amount is OPERATION_TOTAL_SUM (0x04B1, 1201), while AMOUNT further down is
        /// BILL_GOOD_PRICE; the two names differ only in case.
        /// </summary>
        Amount = OPERATION_TOTAL_SUM,
        EnteredBonus = OPERATION_TOTAL_SUM,
        SufficientReason = REREGISTRATION_REASON_CODES,
        Advance = OPERATION_PREPAID_SUM,
        EnteredPrepaid = OPERATION_PREPAID_SUM,
        PostpaymentAmount = OPERATION_POSTPAID_SUM,
        EnteredCredit = OPERATION_POSTPAID_SUM,

        // Upper-case names (FiscalHelper, CommonFunctionsHandler, SmartCard, SoftwareFiscal,
        // CashRegister, Bill). In FiscalHelper.ReplaceFieldV1 the first tag of each pair is the
        // newer one and the second the older one it becomes: USER_TAXATION_TYPE to TAXATION_TYPES,
        // QUANTITY_VECTOR to SUBJECT_CALCULATION_SIGN, KEYS_FN to AMOUNT, USER_TAX_MODE to
        // AGENT_FLAG, TAX_IDS to AGENT_SIGN_METHOD; these are the _V2 tags and their older forms.
        USER_ADJUSTMENT = BILL_TAX_SUMMARY,
        ADJUSTMENT_FIELDS = VAT_SUMMARY,
        ADJUSTMENT_MONEY_FIELDS = ST_SUMMARY,
        PAYMENT_ADDRESS = CASHIER_ADDRESS,
        ADJUSTMENT_TAX_RATE = BILL_VAT_RATE,
        ADJUSTMENT_SUM_TAX = BILL_VAT_SUM,
        FD_DATETIME = DATE_TIME,
        DOC_DATETIME = DATE_TIME,
        KKM_SERIAL_NUMBER = KKT_NUMBER,
        ADJUSTMENT_SUM_TAX_PLUS = BILL_ST_RATE,
        ADJUSTMENT_SUM_TAX_PLUS_VALUE = BILL_ST_SUM,
        DOC_PRICE = BILL_AMOUNT,
        BUSINESS_TYPE_CODE = BUSINESS_TYPE,
        BUSINESS_USE_TYPE = SERVICE_TYPE,
        TAX_ORGAN_CODE = TAX_DEPARTMENT,
        /// <summary>
        /// These pairs differ in width: TAX_SYSTEMS_SET_V2 is a 1-byte bitmask read as a byte, and
        /// TAX_SYSTEMS_SET is a 2-byte one read as a ushort.
        /// </summary>
        USER_TAXATION_TYPE = TAX_SYSTEMS_SET_V2,
        SETTINGS_BIT_FLAG = TAX_SYSTEMS_SET_V2,
        USER_TAX_MODE = BILL_TAX_SYSTEM_V2,
        REG_NUMBER = KKT_REGISTER_NUMBER,
        OFD_SHIFT_NUMBER = SHIFT_NUMBER,
        DOC_NUM = FD_NUMBER,
        FN_NUMBER = FN_SERIAL_NUMBER,
        FN_VALID_DATE = FN_EXPIRATION_DATE,
        /// <summary>
        /// AGENT_FLAG is the 2-byte BILL_TAX_SYSTEM, and USER_TAX_MODE is the 1-byte
        /// BILL_TAX_SYSTEM_V2.
        /// </summary>
        AGENT_FLAG = BILL_TAX_SYSTEM,
        SUBJECT_CALCULATION_SIGN = CALC_ITEMS,
        QUANTITY_VECTOR = CALC_ITEMS_V2,
        SELL_OPERATION_TYPE = CALC_ITEMS_V2,
        TAXATION_TYPES = TAX_SYSTEMS_SET,
        CORRECTED_FD_NUMBER = BILL_SOURCE_FD_NUMBER,
        /// <summary>
        /// Holds the FN number of the corrected document (SmartCard puts the FN_NUMBER string in
        /// it), as CORRECTION_PARAMETER_FN_MANUFACTURING_NUMBER_1064 does.
        /// </summary>
        CORRECTED_FD_DATE = BILL_SOURCE_FM_NUMBER,
        TAX_IDS = BILL_CALC_TYPE_V2,
        KEYS_FN = BILL_GOOD_PRICE_V2,
        FISCAL_DOC_ATTRIBUTE = DOCUMENT_FISCAL_MARK,
        FPD = DOCUMENT_FISCAL_MARK,
        AMOUNT = BILL_GOOD_PRICE,
        ENABLE_VAT = VAT_REGISTRATION_MARK,
        CASH = OPERATION_INCOME_COUNTERS,
        BUY_RETURN = OPERATION_INCOME_RETURN_COUNTERS,
        BUY_RETURN_ADJUSTMENT = OPERATION_EXPENDITURE_COUNTERS,
        SELL_RETURN_ADJUSTMENT = OPERATION_EXPENDITURE_RETURN_COUNTERS,
        CASH_AMOUNT_ARRAY = OPERATION_CASH_SUM,
        COUNTERS = FN_SUMMARY_COUNTERS,
        COMPANY_PLACE = CASHIER_PLACE,
        CASH_REGISTER_MODIL_VERSION = KKT_VERSION,
        CORRECT_CASH = SHIFT_SUMMARY_COUNTERS,
        UPDATE_REASON = REREGISTRATION_REASON_CODES,
        OFD_RESPONSE_CODE = OPERATOR_MESSAGE,
        ERROR_MESSAGE = OPERATOR_MESSAGE_TEXT,
        AGENT_SIGN_METHOD = BILL_CALC_TYPE,
        INCOME_COUNTERS = OPERATION_INCOME_COUNTERS,
        INCOME_RETURN_COUNTERS = OPERATION_INCOME_RETURN_COUNTERS,
        OUTCOME_COUNTERS = OPERATION_EXPENDITURE_COUNTERS,
        OUTCOME_RETURN_COUNTERS = OPERATION_EXPENDITURE_RETURN_COUNTERS,

        // Lower-case names (BillFunctionsHandler).
        time = DATE_TIME,
        regnumber = KKT_REGISTER_NUMBER,
        shiftNumber = SHIFT_NUMBER,
        doc_number = FD_NUMBER,
        serialNumber = FN_SERIAL_NUMBER,
        /// <summary>
        /// fiscalSign is the byte-array fiscal mark, not the FD number that FiscalSign (capital F)
        /// names.
        /// </summary>
        fiscalSign = DOCUMENT_FISCAL_MARK
    }

    /// <summary>
    /// MoySklad's names for the tags it reads from shift and receipt records; it casts them to
    /// FnTag, so each value is the FnTag of the same tag.
    /// </summary>
    public enum TLVTagEnum : ushort
    {
        /// <summary>
        /// Both enums use ushort, so casting one of these to FnTag gives back the named tag
        /// exactly. The suffixes are the decimal tag numbers, for example 0x03F4 = 1012.
        /// </summary>
        OperationTime_1012 = (ushort)FnTag.DATE_TIME,
        KktRegNumber_1037 = (ushort)FnTag.KKT_REGISTER_NUMBER,
        ShiftNumber_1038 = (ushort)FnTag.SHIFT_NUMBER,
        OperationNumber_1040 = (ushort)FnTag.FD_NUMBER,
        FnNumber_1041 = (ushort)FnTag.FN_SERIAL_NUMBER,
        FPD_1077 = (ushort)FnTag.DOCUMENT_FISCAL_MARK,
        /// <summary>
        /// The two members without a suffix are the shift counters 0x0457 (1111) and 0x045E (1118).
        /// </summary>
        TOTAL_DOCUMENTS = (ushort)FnTag.SHIFT_FDS_AMOUNT,
        TOTAL_CHEQUES = (ushort)FnTag.SHIFT_BILL_AMOUNT
    }

    public static class FnTagExtensions
    {
        /// <summary>
        /// The encoding type in Esep's names. Every VLN tag of the register is a sum of money,
        /// which Esep reads as MONEY (decimal text); its own VLN case parses a ushort.
        /// </summary>
        public static FnFieldType GetFieldType(this FnTag tag)
        {
            // Uses the attribute lookup, so an unlisted tag throws KeyNotFoundException here too.
            FnFieldType fieldType = FnTagDataAttribute.GetFieldType(tag);
            // Example: BILL_AMOUNT gives VLN from FnTagDataAttribute.GetFieldType but MONEY here.
            // FnRecord and TLVField use the attribute version, so parsing still sees VLN.
            return fieldType == FnFieldType.VLN ? FnFieldType.MONEY : fieldType;
        }
    }
}
