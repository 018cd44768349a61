using Common.Models;
using Newtonsoft.Json;

using Tokens.Models;

namespace CardMgmt.Models
{
    /// <summary>
    /// Model that contains information related to certain PIN for token.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This information is contained by the 
    /// <see cref="Models.Messages.Cms.GetTokenResp">GetTokenResp</see> message.
    /// </para>
    /// </remarks>
    public class PinInfo : JsonData<PinInfo>
    {
        /// <summary>
        /// The PIN this information is related.
        /// </summary>
        [JsonProperty("pinId")]
        public PinType PinId { get; set; }

        /// <summary>
        /// Current state of the PIN.
        /// </summary>
        [JsonProperty("status")]
        public PinStatusType Status { get; set; }

        /// <summary>
        /// How many retries left.
        /// </summary>
        [JsonProperty("pinRetries")]
        public int PinRetries { get; set; }

        /// <summary>
        /// Indication whether the PIN can be retried more, or is this the last try before the 
        /// PIN is locked.
        /// </summary>
        [JsonProperty("pinLastTry")]
        public bool PinLastTry { get; set; }

    }
}
