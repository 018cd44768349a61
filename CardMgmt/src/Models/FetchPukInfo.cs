using System.Collections.Generic;
using Common.Models;
using Newtonsoft.Json;

namespace CardMgmt.Models
{
    /// <summary>
    /// Model that contains information to fetch PUKs for PINs.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This object is carried as a <see cref="Models.Messages.Cms.InitActivateTokenResp">InitActivateTokenResp</see> 
    /// or <see cref="Models.Messages.Cms.InitUnblockPinResp">InitUnblockPinResp</see> 
    /// message response sent by CardMgmtService.
    /// </para>
    /// </remarks>
    public class FetchPukInfo : JsonData<FetchPukInfo>
    {
        /// <summary>
        /// The ID for the Token. This must be unique from other connected tokens.
        /// </summary>
        [JsonProperty("tokenId")]
        public string TokenId { get; set; }

        /// <summary>
        /// Token information.
        /// </summary>
        [JsonProperty("fetchPukEntries")]
        public List<FetchPukEntry> FetchPukEntries { get; set; }
    }

    /// <summary>
    /// Model that contains detail for each PIN in the token.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This object is carried as a <see cref="Models.Messages.Cms.InitActivateTokenResp">InitActivateTokenResp</see> 
    /// or <see cref="Models.Messages.Cms.InitUnblockPinResp">InitUnblockPinResp</see> 
    /// message response sent by CardMgmtService.
    /// </para>
    /// </remarks>
    public class FetchPukEntry : JsonData<FetchPukEntry>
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
    }
}
