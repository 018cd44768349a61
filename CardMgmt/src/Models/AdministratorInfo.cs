using System.Collections.Generic;
using Newtonsoft.Json;

using Common.Models;

namespace CardMgmt.Models
{
    /// <summary>
    /// Model that contains administrator information that is related for authentication.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This information is received in the 
    /// <see cref="Models.Messages.Cms.GetStatusResp">GetStatusResp</see> 
    /// message sent by the CardMgmtService.
    /// </para>
    /// </remarks>
    public class AdministratorInfo : JsonData<AdministratorInfo>
    {
        /// <summary>
        /// The name for the reader.
        /// Must be unique from other readers connected to the system.
        /// </summary>
        [JsonProperty("readerId")]
        public string ReaderId { get; set; }

        /// <summary>
        /// Mode for authentication.
        /// </summary>
        [JsonProperty("mode")]
        public AuthenticationModeType Mode { get; set; }

        /// <summary>
        /// Status of authentication.
        /// </summary>
        [JsonProperty("status")]
        public StatusType Status { get; set; }

        /// <summary>
        /// Message describing error or status.
        /// </summary>
        [JsonProperty("statusMessage")]
        public string StatusMessage { get; set; }

        [JsonProperty("certInfo")]
        public CertificateInfo CertificateInfo { get; set; }

        /// <summary>
        /// A JSON object containing additional attributes and related to the 
        /// administrator connection (i.e. key - value pair).
        /// </summary>
        [JsonProperty("attributes")]
        public List<Attribute> Attributes { get; set; }
    }
}
