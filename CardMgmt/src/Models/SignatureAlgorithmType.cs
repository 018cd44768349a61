/*
 * Enum written to JSON as the XML Signature URI for RSA with SHA-256, through EnumMember.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace CardMgmt.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SignatureAlgorithmType
    {
        [EnumMember(Value = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256")]
        RsaSha256
    }
}
