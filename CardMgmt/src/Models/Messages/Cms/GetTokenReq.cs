using Common.Models;
using Newtonsoft.Json;

namespace CardMgmt.Models.Messages.Cms
{
    /// <summary>
    /// Control message containing token/card parameters.
    /// </summary>
    public class GetTokenReq : JsonData<GetTokenReq>
    {
        /// <summary>
        /// Control message containing token/card parameters.
        /// </summary>
        [JsonProperty("readerId")]
        public string ReaderId { get; set; }

        /// <summary>
        /// Control message containing token/card parameters.
        /// </summary>
        [JsonProperty("tokenId")]
        public string TokenId { get; set; }
    }
}
