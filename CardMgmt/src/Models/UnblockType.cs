/*
 * Unblock methods are written as lower-case JSON strings; Puk becomes "puk".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace CardMgmt.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum UnblockType
    {
        [EnumMember(Value = "puk")]
        Puk
    }
}
