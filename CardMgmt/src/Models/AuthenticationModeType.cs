/*
 * Authentication mode written as "card_admin" or "self_service" in JSON; CardAdministrator, value
 * zero, is the default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace CardMgmt.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AuthenticationModeType
    {
        [EnumMember(Value = "card_admin")]
        CardAdministrator,

        [EnumMember(Value = "self_service")]
        SelfService
    }
}
