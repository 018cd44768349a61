using System.Collections.Generic;
using Newtonsoft.Json;
using Token.Models;

namespace CardMgmt.Models.Messages.Cms
{
    /// <summary>
    /// Message class that implements the 
    /// <see cref="Models.Message.Header">GenCsrReq</see> message
    /// sent by the browser via the client.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This message class object can handle the control message sent from the browser to the client so that the client can 
    /// perform such an action.
    /// </para>
    /// </remarks>
    public class GenCsrReq
    {
        /// <summary>
        /// A unique string that is chosen by the caller of the method. This value 
        /// will be included in the response message.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// A unique ID for the Token given in the GetToken response object.
        /// </summary>
        [JsonProperty("tokenId")]
        public string TokenId { get; set; }

        /// <summary>
        /// The CSR type that will be generated. This value is set to pkcs10 for now.
        /// </summary>
        [JsonProperty("type")]
        public CsrType Type { get; set; }

        /// <summary>
        /// A JSON object containing additional configuration details needed for
        /// CSR generation and key generation. Key spec contains mandatory field
        /// named 'algorithm' and a JSON object named 'attributes' that contains
        /// additional information related to the requested key generation and
        /// methods.
        /// </summary>
        [JsonProperty("keySpec")]
        public KeySpec KeySpecification { get; set; }

        /// <summary>
        /// A string containing RFC 1779 conformant subject field.
        /// </summary>
        [JsonProperty("subject")]
        public string Subject { get; set; }

        /// <summary>
        /// A JSON object containing additional attributes (i.e.key - value pair) that may be passed to the token, or may be specific to the certificate registration
        /// process.
        /// </summary>
        [JsonProperty("attributes")]
        public List<Attribute> Attributes { get; set; }
    }
}
