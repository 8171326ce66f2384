namespace Commons.Utils
{
    /// <summary>
    /// Error code of a FiscalCoreException. The number travels in replies as "status" (0 when
    /// there is no error) and is cast back by FiscalCoreException(JObject), so a value, once
    /// given, stays. Names from the older generations of the code stand below as aliases of the
    /// code they mean.
    /// </summary>
    public enum FiscalErrorEnum
    {
        NO_ERRORS = 0,
        INTERNAL_ERROR = 1,
        INVALID_PARAMETER = 2,
        DEVICE_ERROR = 3,
        UNKNOWN_ERROR = 4,
        INIT_ERROR = 5,
        PAYMENT_ERROR = 6,
        ACCESS_DENIED = 7,
        ARGUMENT_EXCEPTION = 8,
        CLIENT_ERROR = 9,
        CONFIGURATION_ERROR = 10,
        CardProtocol = 11,
        CompiledFilesNotFound = 12,
        DATA = 13,
        DUPLICATE_RECEIPT = 14,
        DocNotFound = 15,
        DocumentApplyErrorUnknown = 16,
        ERR_FM_SETUP = 17,
        ERR_FN_FORMAT = 18,
        ERR_FN_SETUP = 19,
        ERR_FORMAT = 20,
        EXTERNAL_DEVICE_ERROR = 21,
        ErrorDuringProcess = 22,
        Error_409_State_Conflict = 23,
        FISCAL_CORE_ERROR = 24,
        FISCAL_MODULE_ERROR = 25,
        FORMAT_OR_LOGIC_ERROR = 26,
        FR_FAIL = 27,
        INCOMPLETE_DRIVER_RESPONSE = 28,
        INCORRECT_FISCAL_REQUEST = 29,
        INTEGRATION = 30,
        ITEM_NOT_FOUND = 31,
        InvalidOperation = 32,
        NotSpecified = 33,
        OPERATION_VALIDATION_FAILURE = 34,
        OTHER = 35,
        PIN_ERROR = 36,
        PRINTER_ERROR = 37,
        PRINTER_IS_NOT_READY = 38,
        PRINTING_ERROR = 39,
        PROCESS_ERROR = 40,
        SMARTCARD_ERROR = 41,
        SMARTCARD_NOT_CONFIGURED = 42,
        ServerError = 43,
        TIMEOUT = 44,
        UNABLE_TO_CONVERT_MODEL = 45,
        UNEXPECTED_ERROR = 46,
        UNKNOWN_PAYMENT_SYSTEM = 47,
        UNSUPPORTED = 48,
        WARNING = 49,

        // Older names. GENERAL_ERROR, ACCESS_DENIED and NOT_INITIALIZED stand in the older copy
        // of FiscalCore where the newer one has InternalError, AccessError and
        // InitializationError.
        InternalError = INTERNAL_ERROR,
        FISCAL_INTERNAL_ERROR = INTERNAL_ERROR,
        GENERAL_ERROR = INTERNAL_ERROR,
        GENERAL = INTERNAL_ERROR,
        InvalidParameter = INVALID_PARAMETER,
        INVALID_PARAMS = INVALID_PARAMETER,
        ERROR_PARAMETER = INVALID_PARAMETER,
        PARAMS_ERROR = INVALID_PARAMETER,
        DeviceError = DEVICE_ERROR,
        Unknown = UNKNOWN_ERROR,
        INITIALIZATION = INIT_ERROR,
        InitializationError = INIT_ERROR,
        NOT_INITIALIZED = INIT_ERROR,
        ERR_PAYMENT = PAYMENT_ERROR,
        AccessError = ACCESS_DENIED
    }
}
