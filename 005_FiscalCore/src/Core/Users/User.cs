/*
 * Cashier account model serialized with Newtonsoft attributes. ToShortJson gives only id and name,
 * and ToJson gives every serialized property except the PIN.
 */
using Commons.Users;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.Users
{
    public class User
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; } = "Кассир";

        [JsonProperty("pin")]
        public string Pin { get; set; }

        /// <summary>
        /// A new User starts with a single role whose type is RoleTypeEnum's default value.
        /// </summary>
        [JsonProperty("roles")]
        public UserRole[] Roles { get; set; } = new UserRole[] { new UserRole { Type = default(RoleTypeEnum) } };
        [JsonIgnore]
        public long UserCheckTime { get; set; }

        public JObject ToShortJson()
        {
            var json = new JObject
            {
                ["id"] = Id,
                ["name"] = Name,
            };

            return json;
        }

        public JObject ToJson()
        {
            var json = JObject.FromObject(this);
            // Removing "pin" keeps the PIN out of full JSON output; UserCheckTime is already
            // excluded by JsonIgnore.
            json.Remove("pin");

            return json;
        }
    }
}
