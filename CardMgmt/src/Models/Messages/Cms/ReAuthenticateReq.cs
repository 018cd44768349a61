using Newtonsoft.Json;

namespace CardMgmt.Models.Messages.Cms
{
    /// <summary>
    /// Message class that implements the 
    /// <see cref="Message.Request">ReAuthenticateReq</see> message.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This message class object initializes the authentication between the client and the 
    /// CardMgmtService. Authentication is done by CardMgmtClient which starts certification
    /// check, performs SSL handshake and signs challenge that is embedded to the message given.
    /// </para>
    /// <para>
    /// Upon failure an exception is thrown to the client and CardMgmtService receives a notification
    /// on the error and that the authentication is terminated.
    /// </para>
    /// </remarks>
    public class ReAuthenticateReq
    {
        /// <summary>
        /// A Base64 encoded string containing the challenge sent by CardMgmtService.
        /// </summary>
        [JsonProperty("challenge")]
        public string Challenge { get; set; }
    }
}
