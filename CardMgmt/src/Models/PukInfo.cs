using System.Collections.Generic;
using Common.Models;
using Newtonsoft.Json;

namespace CardMgmt.Models
{
    /// <summary>
    /// Model that contains the unblock code.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This object is received from the CardMgmt Service as 
    /// <see cref="Models.Messages.Cms.ProcessUnblockPinReq">ProcessUnblockPinReq </see> or 
    /// <see cref="Models.Messages.Cms.ProcessActivateTokenReq">ProcessActivateTokenReq </see>.
    /// </para>
    /// </remarks>
    public class PukInfo : JsonData<PukInfo>
    {
        /// <summary>
        /// The ID for the Token. This must be unique from other connected tokens.
        /// </summary>
        [JsonProperty("tokenId")]
        public string TokenId { get; set; }

        /// <summary>
        /// Token information.
        /// </summary>
        [JsonProperty("pukEntries")]
        public List<PukEntry> PukEntries { get; set; }
    }

    /// <summary>
    /// Model that contains detail for each PIN in the token.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This object is received inside the 
    /// <see cref="Models.Messages.Cms.ProcessUnblockPinReq">ProcessUnblockPinReq </see> or 
    /// <see cref="Models.Messages.Cms.ProcessActivateTokenReq">ProcessActivateTokenReq</see> 
    /// message.
    /// </para>
    /// </remarks>
    public class PukEntry : JsonData<PukEntry>
    {
        /// <summary>
        /// Unblock type information.
        /// </summary>
        [JsonProperty("type")]
        public UnblockType Type { get; set; }

        /// <summary>
        /// The PIN this information is related.
        /// </summary>
        [JsonProperty("pinId")]
        public Tokens.Models.PinType PinType { get; set; }

        /// <summary>
        /// Unblock code for the PIN.
        /// </summary>
        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
