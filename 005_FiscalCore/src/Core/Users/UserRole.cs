/*
 * One user role whose type is stored as the enum name, which the USERS LIKE queries match.
 */
using Commons.Users;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FiscalCore.Core.Users
{
    public class UserRole
    {
        [JsonProperty("type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public RoleTypeEnum Type { get; set; }
    }
}
