using Common.Models;
using Newtonsoft.Json;

namespace CardMgmt.Models.Messages.Cms
{
    /// <summary>
    /// Message class that implements the 
    /// <see cref="Message.Request">ConnectionVerifiedReq</see> message.
    /// </summary>
    public class ConnectionVerifiedReq : JsonData<ConnectionVerifiedReq>
    {
        /// <summary>
        /// User authentication mode.
        /// </summary>
        [JsonProperty("mode")]
        public ConnectionModeType Mode { get; set; }
    }
}
