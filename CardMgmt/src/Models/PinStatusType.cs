/*
 * PIN state in JSON as "pin_active", "pin_blocked" or "puk_blocked"; PinActive is the zero
 * default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace CardMgmt.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PinStatusType
    {
        [EnumMember(Value = "pin_active")]
        PinActive,

        [EnumMember(Value = "pin_blocked")]
        PinBlocked,

        [EnumMember(Value = "puk_blocked")]
        PukBlocked
    }
}
