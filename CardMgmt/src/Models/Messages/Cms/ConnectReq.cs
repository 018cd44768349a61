using Common.Models;
using Newtonsoft.Json;

namespace CardMgmt.Models.Messages.Cms
{
    /// <summary>
    /// Message class that implements the 
    /// <see cref="Models.Message.Header">ConnectReq</see> message.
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
    public class ConnectReq : JsonData<ConnectReq>
    {
        /// <summary>
        /// A base64 encoded string containing challenge from CardMgmtService.
        /// </summary>
        [JsonProperty("challenge")]
        public string Challenge { get; set; }

        /// <summary>
        /// A base64 encoded string containing challenge literal signed by user/process certificate.
        /// </summary>
        [JsonProperty("signature")]
        public byte[] Signature { get; set; }

        /// <summary>
        /// A Base64 encoded string containing public X509 certificate of the user/process that was used to sign 
        /// the challenge.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This is user/process provided certificate that will be checked agains the CA configuration of CardMgmtService.
        /// </para>
        /// </remarks>
        [JsonProperty("certData")]
        public byte[] CertData { get; set; }
    }
}
