using Common.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CardMgmt.Models
{
    /// <summary>
    /// Model that is used to exchange messages between client and server.
    /// </summary>
    public class Message : JsonData<Message>
    {
        /// <summary>
        /// Default version for the protocol that is used, i.e. "1.0".
        /// </summary>
        public const string DefaultVersion = "1.0";

        /// <summary>
        /// Header of the message, which contain general information related to the message.
        /// </summary>
        [JsonProperty("head")]
        public MessageHeader Header { get; set; }

        /// <summary>
        /// Actual data payload of the message.
        /// </summary>
        [JsonProperty("body")]
        public object Body { get; set; }

        /// <summary>
        /// Version of the protocol that is used. Default is 1.0.
        /// </summary>
        [JsonProperty("ver")]
        public string Version { get; set; } = DefaultVersion;

        /// <summary>
        /// Returns the body as the given model (after parsing, the body is a JSON token).
        /// </summary>
        /// <typeparam name="T">Type of the body model.</typeparam>
        /// <returns>The body, or the default of <c>T</c> when there is no body.</returns>
        public T GetBody<T>()
        {
            if (Body is T body)
            {
                return body;
            }

            return Body == null ? default : JToken.FromObject(Body).ToObject<T>();
        }
    }

    /// <summary>
    /// Header of the message, which contain general information related to the message.
    /// </summary>
    public class MessageHeader : JsonData<MessageHeader>
    {
        /// <summary>
        /// Default version for the message body, i.e. "1.0".
        /// </summary>
        private static readonly string DefaultBodyVersion = "1.0";

        /// <summary>
        /// Protocol type flow. Messages are either request, response, event or error messages.
        /// </summary>
        [JsonProperty("type")]
        public MessageType Type { get; set; }

        /// <summary>
        /// Protocol type is describing the entity that transfers these messages, i.e. client or browser.
        /// </summary>
        [JsonProperty("prot")]
        public ProtocolType Protocol { get; set; }

        /// <summary>
        /// Unique name for the message. 
        /// </summary>
        [JsonProperty("name")]
        public MessageNameType Name { get; set; }

        /// <summary>
        /// Id of the message unique.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Response to specific request message.
        /// </summary>
        [JsonProperty("respId")]
        public string ResponseId { get; set; }

        /// <summary>
        /// Message body version, by default this is 1.0.
        /// </summary>
        [JsonProperty("bver")]
        public string BodyVersion { get; set; } = DefaultBodyVersion;
    }
}
