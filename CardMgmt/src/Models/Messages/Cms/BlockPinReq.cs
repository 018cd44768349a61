using System.Collections.Generic;
using Common.Models;
using Newtonsoft.Json;

namespace CardMgmt.Models.Messages.Cms
{
    /// <summary>
    /// Control message containing block PIN parameters.
    /// </summary>
    public class BlockPinReq : JsonData<BlockPinReq>
    {
        /// <summary>
        /// Control message containing block Pin parameters.
        /// </summary>
        [JsonProperty("tokenId")]
        public string TokenId { get; set; }

        /// <summary>
        /// Control message containing block Pin parameters.
        /// </summary>
        [JsonProperty("pinIds")]
        public List<Tokens.Models.PinType> PinTypes { get; set; }
    }
}
