using Newtonsoft.Json;

namespace CardMgmt.Models.Messages.Cms
{
    /// <summary>
    /// Message class that implements the 
    /// <see cref="Models.Message.Header">ActivateUnblockPinReq</see> message sent from the
    /// browser via the client.
    /// </summary>
    public class ProcessActivateTokenReq
    {
        /// <summary>
        /// Control message containing card initialization parameters.
        /// </summary>
        [JsonProperty("cmsPukInfo")]
        public byte[] CmsPukInfo { get; set; }
    }
}
