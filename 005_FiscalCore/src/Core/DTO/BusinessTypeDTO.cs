/*
 * A business type given as an integer code and an optional name, converted to and from JSON under
 * the keys "code" and "name".
 */
using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace FiscalCore.Core.DTO
{
    public class BusinessTypeDTO
    {
        public BusinessTypeDTO(int code, string name)
        {
            Code = code;
            Name = name;
        }

        public int Code { get; set; }
        public string? Name { get; set; }

        public JObject ToJSON()
        {
            var result = new JObject()
            {
                ["code"] = Code,
                ["name"] = Name
            };

            return result;
        }
        /// <summary>
        /// Any exception while reading "code" or "name" is swallowed, and the method returns null.
        /// </summary>
        public static BusinessTypeDTO? FromJSON(JObject source)
        {
            try
            {
                return new BusinessTypeDTO(
                        Helper.getInt(source, "code"),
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
