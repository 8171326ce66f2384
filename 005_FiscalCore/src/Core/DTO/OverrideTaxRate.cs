/*
 * A tax rate override made of a tax type, a byte code and an integer calculation type, built only
 * from JSON.
 */
using System;

using FiscalCore.Core.Commons;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Commons.Utils;

namespace FiscalCore.Core.DTO
{
    public class OverrideTaxRate
    {
        public OverrideTaxRate(TaxType type, byte code, int calcType)
        {
            Type = type;
            Code = code;
            CalcType = calcType;
        }

        public TaxType Type { get; set; }
        public byte Code { get; set; }
        public int CalcType { get; set; }
        
        /// <summary>
        /// The type is read as a string and converted with Helper.ToEnum. If that conversion or any
        /// other read throws, the method returns null.
        /// </summary>
        public static OverrideTaxRate FromJSON(JObject source)
        {
            try
            {
                return new OverrideTaxRate(
                    Helper.ToEnum<TaxType>(Helper.getString(source, "type")),
                    Helper.getByte(source, "code"),
                    Helper.getInt(source, "calcType")
                );
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
