using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace Commons.Fiscal
{
    /// <summary>
    /// Encoding kind of a tag's value; VLN and FVLN are the variable-length integer and decimal
    /// forms built in TLVField.
    /// </summary>
    public enum FnFieldType
    {
        BYTE,
        UINT16,
        UINT32,
        BITMASK,
        VLN,
        FVLN,
        UNIXTIME,
        STRING,
        BYTEARRAY,
        STLV,
    }

    /// <summary>
    /// Values are not sequential: correction variants use the base type followed by 1, for example
    /// 3 and 31.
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
        DEPOSIT = 1100,
        WITHDRAWAL = 1101
    }

    /// <summary>
    /// Marks each FnTag member with its encoding type and maximum or fixed length.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class FnTagDataAttribute: Attribute
    {
        /// <summary>
        /// Built lazily on first lookup by reflecting over FnTag; a duplicate tag value would make
        /// Add throw there.
        /// </summary>
        private static Dictionary<FnTag, FnTagDataAttribute>? cache;

        /// <summary>
        /// For STLV tags length is the group's size bound; for strings and byte arrays it is the
        /// byte limit used when building fields.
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
                        cache.Add((FnTag)field.GetValue(null)!, attribute);
                    }
                }
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for a tag value with no attribute.
        /// </summary>
        public static FnFieldType GetFieldType(FnTag tag)
        {
            refreshCacheIfNeeded();
            return cache![tag].FieldType;
        }

        public static int GetFieldLength(FnTag tag)
        {
            refreshCacheIfNeeded();
            return cache![tag].Length;
        }
    }

    /// <summary>
    /// Wire tag numbers as 16-bit values; each member needs an FnTagData attribute or lookups on it
    /// fail.
    /// </summary>
    public enum FnTag : ushort
    {
        /// <summary>
        /// Tag 0 ends field parsing, so no real field may use it.
        /// </summary>
        [FnTagData(FnFieldType.BYTE)]
        NONE = 0x0000,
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
        [FnTagData(FnFieldType.STRING, 14, true)]
        OFD_TIN = 0x03f9,
        [FnTagData(FnFieldType.STRING, 14, true)]
        USER_TIN = 0x03fa,
        [FnTagData(FnFieldType.VLN)]
        BILL_AMOUNT = 0x03FC,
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
        /// Two-byte bitmask; the parser reads it as ushort because its length is not 1.
        /// </summary>
        [FnTagData(FnFieldType.BITMASK, 2, true)]
        BILL_TAX_SYSTEM = 0x041f,
        [FnTagData(FnFieldType.BYTE)]
        BILL_TAX_SYSTEM_V2 = 0x0409,
        /// <summary>
        /// One-byte bitmask, read back as a single byte.
        /// </summary>
        [FnTagData(FnFieldType.BITMASK, 1, true)]
        CALC_ITEMS = 0x0422,
        [FnTagData(FnFieldType.BITMASK, 1, true)]
        CALC_ITEMS_V2    = 0x042a,
        [FnTagData(FnFieldType.STLV, 1024)]
        BILL_GOOD = 0x0423,
        [FnTagData(FnFieldType.BITMASK, 1, true)]
        TAX_SYSTEMS_SET_V2 = 0x0408,
        [FnTagData(FnFieldType.BITMASK, 2, true)]
        TAX_SYSTEMS_SET = 0x0426,
        [FnTagData(FnFieldType.BYTEARRAY, 6, true)]
        DOCUMENT_FISCAL_MARK = 0x0435,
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
        CORRECTION_EXPENDITURE_RETURN_COUNTERS = 0x04d1
    }
}
