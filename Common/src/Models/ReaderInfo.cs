/*
 * A card reader described as JSON. JsonProperty fixes the property names, and the reader type is
 * written as a lower-case string through StringEnumConverter and EnumMember.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Common.Models
{
    /// <summary>
    /// A card reader and the token in it, if any.
    /// </summary>
    public class ReaderInfo
    {
        [JsonProperty("readerId")]
        public string ReaderId { get; set; }

        [JsonProperty("type")]
        public ReaderType Type { get; set; }

        [JsonProperty("hasToken")]
        public bool HasToken { get; set; }

        [JsonProperty("tokenId")]
        public string TokenId { get; set; }
    }

    /// <summary>
    /// Written as "physical" or "card".
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ReaderType
    {
        [EnumMember(Value = "physical")]
        Physical,

        [EnumMember(Value = "card")]
        Card
    }
}
