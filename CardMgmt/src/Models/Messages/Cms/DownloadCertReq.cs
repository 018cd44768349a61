using System.Collections.Generic;

using Common.Models;

using Newtonsoft.Json;

namespace CardMgmt.Models.Messages.Cms
{
    /// <summary>
    /// Message class that implements the 
    /// <see cref="Models.Message.Header">DownloadCertReq</see> message
    /// sent by the browser via the client.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This message class object can handle the control message sent from the browser to the client so that the client can 
    /// perform such an action.
    /// </para>
    /// </remarks>
    public class DownloadCertReq : JsonData<DownloadCertReq>
    {
        /// <summary>
        /// A unique ID for the Token given in the GetToken response object.
        /// </summary>
        [JsonProperty("tokenId")]
        public string TokenId { get; set; }

        /// <summary>
        /// A unique ID for the key pair given in the GetToken response key object.
        /// </summary>
        [JsonProperty("keyId")]
        public string KeyId { get; set; }


        /// <summary>
        /// A string containing Base64 encoded certificate in DER format.
        /// </summary>
        [JsonProperty("certData")]
        public byte[] Certificate { get; set; }

        /// <summary>
        /// A JSON array containing zero or more strings. Each string is a Base64 encoded
        /// certificate in DER format from the GetToken response message.
        /// </summary>
        [JsonProperty("replaces")]
        public List<byte[]> Replaces { get; set; }

        /// <summary>
        /// A JSON object containing additional attributes(i.e.key - value pair)
        /// that may be passed to the token, or may be specific to the certificate registration
        /// process.
        /// </summary>
        [JsonProperty("attributes")]
        public List<Attribute> Attributes { get; set; }
    }
}
