/*
 * JSON-mapped form of certificate status that holds revocation status data and level of assurance
 * under camelCase names through the JsonData base type.
 */
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;
using Newtonsoft.Json;
using NLog;

namespace Common.Models
{
    public class CertificateStatusData : JsonData<CertificateStatusData>
    {
        [JsonProperty("revocationStatusData")]
        public RevocationStatusData RevocationStatusData { get; set; }

        [JsonProperty("levelOfAssurance")]
        public LevelOfAssuranceType LevelOfAssurance { get; set; }
    }
}
