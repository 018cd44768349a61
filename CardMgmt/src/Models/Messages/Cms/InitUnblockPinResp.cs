using Newtonsoft.Json;

namespace CardMgmt.Models.Messages.Cms
{
    /// <summary>
    /// Message class that implements the 
    /// <see cref="Models.Message.Header">InitUnblockPinResp</see> message response sent by CardMgmtService.
    /// </summary>
    public class InitUnblockPinResp
    {
        /// <summary>
        /// Control message containing card initialization parameters.
        /// </summary>
        [JsonProperty("cmsFetchPukInfo")]
        public byte[] CmsFetchPukInfo { get; set; }
    }
}
