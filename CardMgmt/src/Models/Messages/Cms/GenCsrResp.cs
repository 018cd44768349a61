using Newtonsoft.Json;

namespace CardMgmt.Models.Messages.Cms
{
    /// <summary>
    /// Message class that implements the 
    /// <see cref="Models.Message.Header">GenCsrResp</see> message response sent by CardMgmtService.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This message class object is received to the client when CSR has been generated.
    /// </para>
    /// </remarks>
    public class GenCsrResp
    {
        /// <summary>
        /// A string that was given by the client in the request message.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// A string containing Base64 encoded CSR.
        /// </summary>
        [JsonProperty("csr")]
        public byte[] Csr { get; set; }

        /// <summary>
        /// CSR type. 
        /// </summary>
        [JsonProperty("type")]
        public CsrType Type { get; set; }

        /// <summary>
        /// The unique ID of the key that has been generated in the hardware.
        /// </summary>
        [JsonProperty("keyId")]
        public string KeyId { get; set; }
    }
}
