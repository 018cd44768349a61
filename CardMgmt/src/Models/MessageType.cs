/*
 * Header flow type serialized as "req", "resp", "event" or "error"; Request is the zero value and
 * so the default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace CardMgmt.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MessageType
    {
        [EnumMember(Value = "req")]
        Request,

        [EnumMember(Value = "resp")]
        Response,

        [EnumMember(Value = "event")]
        Event,

        [EnumMember(Value = "error")]
        Error
    }
}
