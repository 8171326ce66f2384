/*
 * Pairs a tax system's bit number with its display name and converts it to and from a JSON object
 * keyed "bitNumber" and "name".
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.DTO
{
    public class TaxSystemDTO
    {
        public TaxSystemDTO(int bitNumber, string name)
        {
            BitNumber = bitNumber;
            Name = name;
        }

        /// <summary>
        /// Номер бита системы налогообложения
        /// </summary>
        public int BitNumber { get; set; }

        /// <summary>
        /// Описание системы налогообложения
        /// </summary>
        public string Name { get; set; }

        public JObject ToJSON()
        {
            JObject json = new JObject();
            json["bitNumber"] = BitNumber;
            json["name"] = Name;
            return json;
        }

        /// <summary>
        /// Any error while reading the two fields turns into a null result, so callers must check
        /// for null before using it.
        /// </summary>
        public static TaxSystemDTO FromJSON(JObject source)
        {
            try
            {
                return new TaxSystemDTO(Helper.getInt(source, "bitNumber"), Helper.getString(source, "name"));
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}
