/*
 * Pairs a bit number with a name and converts the pair to and from JSON under "bitNumber" and
 * "name", the same keys in both directions.
 */
using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace FiscalCore.Core.DTO
{
    public class CalcItemDTO
    {
        public CalcItemDTO(int bitNumber, string name)
        {
            BitNumber = bitNumber;
            Name = name;
        }

        public int BitNumber { get; set; }
        public string Name { get; set; }

        public JObject ToJSON()
        {
            var result = new JObject()
            {
                ["bitNumber"] = BitNumber,
                ["name"] = Name
            };

            return result;
        }
        /// <summary>
        /// A failed read of either key, or a null source, is caught and returns null rather than an
        /// exception.
        /// </summary>
        public static CalcItemDTO? FromJSON(JObject source)
        {
            try
            {
                return new CalcItemDTO(
                        Helper.getInt(source, "bitNumber"),
                        Helper.getString(source, "name")
                    );
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
