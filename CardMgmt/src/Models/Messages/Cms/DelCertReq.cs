using Newtonsoft.Json;

namespace CardMgmt.Models.Messages.Cms
{
    /// <summary>
    /// Message class that implements the 
    /// <see cref="Models.Message.Header">DelCertReq</see> message
    /// sent by the browser via the client.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This message class object can handle the control message sent from the browser to the client so that the client can 
    /// perform such an action.
    /// </para>
    /// </remarks>
    public class DelCertReq
    {
        /// <summary>
        /// A unique ID for the Token given in the GetToken response object.
        /// </summary>
        [JsonProperty("tokenId")]
        public string TokenId { get; set; }

        /// <summary>
        /// A string containing Base64 encoded certificate in DER format.
        /// </summary>
        [JsonProperty("certData")]
        public byte[] Certificate { get; set; }
    }
}
