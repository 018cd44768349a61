/*
 * Key description that Json.NET reads and writes as an object with the keys type, algorithm, spec
 * and keyId; StringEnumConverter makes both enums travel as their EnumMember strings, such as
 * "authentication" or "rsa", rather than as numbers.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Token.Models
{
    /// <summary>
    /// Which key of the card a CSR is made for.
    /// </summary>
    public class KeySpec
    {
        [JsonProperty("type")]
        public KeySpecType Type { get; set; }

        [JsonProperty("algorithm")]
        public AlgorithmType Algorithm { get; set; }

        /// <summary>
        /// Free text: nothing here checks it against Algorithm.
        /// </summary>
        [JsonProperty("spec")]
        public string Specification { get; set; }

        [JsonProperty("keyId")]
        public string KeyId { get; set; }
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum KeySpecType
    {
        [EnumMember(Value = "signature")]
        Signature,

        [EnumMember(Value = "authentication")]
        Authentication
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum AlgorithmType
    {
        [EnumMember(Value = "rsa")]
        Rsa
    }
}
