/*
 * Pairs a service type code with its name and converts it to and from a JSON object keyed "code"
 * and "name".
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.DTO
{
    public class ServiceTypeDTO
    {
        public ServiceTypeDTO(int code, string name)
        {
            Code = code;
            Name = name;
        }

        public int Code { get; set; }

        public string Name { get; set; }

        public JObject ToJSON()
        {
            JObject json = new JObject();
            json["code"] = Code;
            json["name"] = Name;
            return json;
        }

        /// <summary>
        /// Any error while reading the fields yields null, so callers must check for it.
        /// </summary>
        public static ServiceTypeDTO FromJSON(JObject source)
        {
            try
            {
                return new ServiceTypeDTO(Helper.getInt(source, "code"), Helper.getString(source, "name"));
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}
