/*
 * A credential's revocation check as JSON: a status, an optional reason, and the credential id
 * they belong to. Each enum is written by its member name, such as "NotExecuted".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Common.Models
{
    public class RevocationStatus
    {
        [JsonProperty("status")]
        public CredentialStatus Status { get; set; }

        /// <summary>
        /// Nullable, so a status with no reason writes reason as null instead of the first enum
        /// member.
        /// </summary>
        [JsonProperty("reason")]
        public RevocationReason? Reason { get; set; }
    }

    /// <summary>
    /// Accepted status of a credential that is still in its grace period.
    /// </summary>
    public class GracePeriodRevocationStatus : RevocationStatus { }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum CredentialStatus
    {
        Accepted,
        Rejected,
        Invalid,
        NotExecuted
    }

    /// <summary>
    /// Member names are written exactly as they stand, for example "EXPIRED".
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum RevocationReason
    {
        EXPIRED,
        DIDENTITY_KEY_CHANGED,
        NOT_IN_ALLOWED_LIST
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum LevelOfAssuranceType
    {
        LOA1,
        LOA2,
        LOA3,
        LOA4
    }

    public class RevocationStatusData
    {
        [JsonProperty("credentialId")]
        public string CredentialId { get; set; }

        [JsonProperty("revocationStatus")]
        public RevocationStatus RevocationStatus { get; set; }
    }
}
