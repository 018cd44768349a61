using System.Collections.Generic;
using Common.Models;
using Newtonsoft.Json;

namespace CardMgmt.Models
{
    /// <summary>
    /// Model that contains token information.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This information is contained by the 
    /// <see cref="Models.Messages.Cms.GetTokenResp">GetTokenResp</see> message.
    /// </para>
    /// </remarks>
    public class TokenInfo : JsonData<TokenInfo>
    {
        /// <summary>
        /// The ID for the Token. This must be unique from other connected tokens.
        /// </summary>
        [JsonProperty("tokenId")]
        public string TokenId { get; set; }

        /// <summary>
        /// Container type for the token.
        /// </summary>
        [JsonProperty("tokenContainer")]
        public TokenContainerType TokenContainer { get; set; }

        /// <summary>
        /// Hardware identifier for the token. 
        /// </summary>
        [JsonProperty("tokenHardwareType")]
        public string TokenHardware { get; set; }

        /// <summary>
        /// A JSON array containing zero or more objects. Each object represents one token certificate.
        /// </summary>
        [JsonProperty("certificates")]
        public List<CertificateInfo> Certificates { get; set; }

        /// <summary>
        /// Information about each PIN for the Token.
        /// </summary>
        [JsonProperty("pinInfos")]
        public List<PinInfo> PinInfos { get; set; }

        /// <summary>
        /// A JSON object containing additional attributes and related to the 
        /// token (i.e. key - value pair).
        /// </summary>
        [JsonProperty("attributes")]
        public List<Attribute> Attributes { get; set; }
    }
}
