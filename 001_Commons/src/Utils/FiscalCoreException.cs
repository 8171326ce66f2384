/*
 * Wraps a fiscal error code, an optional message and two optional integer extension codes, either
 * passed in directly or read from a JSON response's "errorMessage", "status", "extCode" and
 * "extCode2" fields.
 */
using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Management;
using System.Net.Http;
using ZXing;

namespace Commons.Utils
{
    public class FiscalCoreException : Exception
    {
        public string Tag { get; set; }

        /// <summary>
        /// The exception message is the enum member's name; ExtCode and ExtCode2 stay 0.
        /// </summary>
        public FiscalCoreException(FiscalErrorEnum code) : base(code.ToString())
        {
            Code = code;
        }

        public FiscalCoreException(FiscalErrorEnum code, string message) : base(message)
        {
            Code = code;
        }

        public FiscalCoreException(FiscalErrorEnum code, string message, int extCode, int extCode2) : base(message)
        {
            Code = code;
            ExtCode = extCode;
            ExtCode2 = extCode2;
        }

        public FiscalCoreException(JObject response) : base(Helper.getString(response, "errorMessage"))
        {
            // An integer status not defined in FiscalErrorEnum still casts, giving a Code with
            // that raw value.
            Code = (FiscalErrorEnum)Helper.getInt(response, "status");
            ExtCode = Helper.getInt(response, "extCode");
            ExtCode2 = Helper.getInt(response, "extCode2");
        }

        public FiscalErrorEnum Code { get; }
        public int ExtCode { get; }
        public int ExtCode2 { get; }
    }
}
