/*
 * Sender side in the message header, written as "browser" or "client"; Browser is the zero
 * default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace CardMgmt.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ProtocolType
    {
        [EnumMember(Value = "browser")]
        Browser,

        [EnumMember(Value = "client")]
        Client
    }
}
