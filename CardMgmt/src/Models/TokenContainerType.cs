/*
 * Token container kinds are written as JSON strings; HardToken becomes "hard_token".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace CardMgmt.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TokenContainerType
    {
        [EnumMember(Value = "hard_token")]
        HardToken
    }
}
