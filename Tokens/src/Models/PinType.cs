using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Tokens.Models
{
    /// <summary>
    /// The two PINs of a card; each PIN is a slot of its own.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PinType
    {
        [EnumMember(Value = "pin1")]
        PIN1,

        [EnumMember(Value = "pin2")]
        PIN2
    }
}
