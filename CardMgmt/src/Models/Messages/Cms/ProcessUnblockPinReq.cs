using Newtonsoft.Json;

namespace CardMgmt.Models.Messages.Cms
{
    /// <summary>
    /// Message class that implements the 
    /// <see cref="Models.Message.Header">ProcessUnblockPinReq</see> message sent from CardMgmtService to the client.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This message class object is serialized to byte array.
    /// </para>
    /// </remarks>
    public class ProcessUnblockPinReq
    {
        /// <summary>
        /// Control message containing card initialization parameters.
        /// </summary>
        [JsonProperty("cmsPukInfo")]
        public byte[] CmsPukInfo { get; set; }
    }
}
