using System.Collections.Generic;

using Common.Models;
using Newtonsoft.Json;

using Tokens.Models;

namespace CardMgmt.Models.Messages.Cms
{
    /// <summary>
    /// Control message containing logout pin parameters.
    /// </summary>
    public class LogoutPinReq : JsonData<LogoutPinReq>
    {
        /// <summary>
        /// Control message containing logout pin parameters.
        /// </summary>
        [JsonProperty("tokenId")]
        public string TokenId { get; set; }

        /// <summary>
        /// Control message containing logout pin parameters.
        /// </summary>
        [JsonProperty("pinIds")]
        public List<PinType> PinTypes { get; set; }
    }
}
