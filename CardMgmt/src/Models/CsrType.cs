/*
 * The only CSR format is pkcs10, which as value zero is also the default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace CardMgmt.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CsrType
    {
        [EnumMember(Value = "pkcs10")]
        Pkcs10
    }
}
