using Common.Models;
using Newtonsoft.Json;

namespace CardMgmt.Models
{
    /// <summary>
    /// Model that contains information of signed challenge for administrator authentication.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This information is contained by the 
    /// <see cref="Models.Messages.Cms.ReAuthenticateReq">ReAuthenticateReq</see> message.
    /// </para>
    /// </remarks>
    public class SignedChallengeInfo : JsonData<SignedChallengeInfo>
    {
        /// <summary>
        /// Signature algorithm that was used. This value is supported https://www.w3.org/TR/xmldsig-core1/#sec-SignatureAlg.
        /// </summary>
        [JsonProperty("alg")]
        public SignatureAlgorithmType Algorithm { get; set; }

        /// <summary>
        /// Challenge value that was delivered for the client to authorize.
        /// </summary>
        [JsonProperty("challenge")]
        public string Challenge { get; set; }

        /// <summary>
        /// Signature data that is formed by signing the "challenge" value.
        /// </summary>
        [JsonProperty("signature")]
        public byte[] Signature { get; set; }

        /// <summary>
        /// Signing certificate that was used when signing the challenge.
        /// </summary>
        [JsonProperty("certData")]
        public byte[] Certificate { get; set; }
    }
}
