/*
 * Describes a tax rate by its identifier, code and percentage value, and converts it to and from a
 * JSON object with "id", "code" and "rate" keys.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.DTO
{
    public class TaxRateDTO
    {
        public TaxRateDTO(long id, byte code, decimal rate)
        {
            Id = id;
            Code = code;
            Rate = rate;
        }

        /// <summary>
        /// Системный идентификатов ставки
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Код ставки
        /// </summary>
        public byte Code { get; set; }

        /// <summary>
        /// Значение ставки (0, 5, 10, 18, 20 и т.д.)
        /// </summary>
        public decimal Rate { get; set; }

        public JObject ToJSON()
        {
            JObject json = new JObject();
            json["id"] = Id;
            json["code"] = Code;
            json["rate"] = Rate;
            return json;
        }

        /// <summary>
        /// The id is read with getInt and the code with getByte; any failure while reading, as with
        /// the other DTO parsers, yields null instead of an exception.
        /// </summary>
        public static TaxRateDTO FromJSON(JObject source)
        {
            try
            {
                return new TaxRateDTO(Helper.getInt(source, "id"), Helper.getByte(source, "code"), Helper.getDecimal(source, "rate"));
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}
