using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using Common.Models;

namespace CardMgmt.Models
{
    /// <summary>
    /// Model that contains error information. This is contained by <c>ErrorEvent</c>.
    /// </summary>
    public class ErrorInfo : JsonData<ErrorInfo>
    {
        /// <summary>
        /// Error name/type.
        /// </summary>
        [JsonProperty("name")]
        public ErrorNameType Name { get; set; }

        /// <summary>
        /// Error message.
        /// </summary>
        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// Optional detailed message relevant to developer/debugger.
        /// </summary>
        [JsonProperty("detailMessage")]
        public string DetailedMessage { get; set; }

        /// <summary>
        /// Optional link to error occurred before this.
        /// </summary>
        [JsonProperty("linkedError")]
        public List<ErrorInfo> LinkedError { get; set; }
    }

    /// <summary>
    /// Error type.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ErrorNameType
    {
        /// <summary>
        /// Error communicating with the web socket API (connection is not working).
        /// </summary>
        [EnumMember(Value = "websocket_error")]
        WebSocketError,

        /// <summary>
        /// General error parsing / validating the message.
        /// </summary>
        [EnumMember(Value = "message_validation")]
        MessageValidation,

        /// <summary>
        /// Session is not valid.
        /// </summary>
        [EnumMember(Value = "invalid_session")]
        InvalidSession,

        /// <summary>
        /// Error received from the server, like 400 Bad Request.
        /// </summary>
        [EnumMember(Value = "server_error")]
        ServerError,

        /// <summary>
        /// Ordering constraints broken.
        /// </summary>
        [EnumMember(Value = "invalid_order")]
        InvalidOrder,

        /// <summary>
        /// Current token not found for responding message.
        /// </summary>
        [EnumMember(Value = "order_not_found")]
        OrderNotFound,

        /// <summary>
        /// Error decoding/parsing certificate.
        /// </summary>
        [EnumMember(Value = "certificate_parse_error")]
        CertificateParseError,

        /// <summary>
        /// Tokens are blocked, user keys cannot be used.
        /// </summary>
        [EnumMember(Value = "token_blocked")]
        TokenBlocked,

        /// <summary>
        /// Invalid token.
        /// </summary>
        [EnumMember(Value = "invalid_token")]
        InvalidToken,

        /// <summary>
        /// Error indicating that the local language configuration is invalid on remote side.
        /// </summary>
        [EnumMember(Value = "invalid_language_conf")]
        InvalidLanguageConf,

        /// <summary>
        /// Message type not supported.
        /// </summary>
        [EnumMember(Value = "unsupported_message")]
        MessageNotSupported,

        /// <summary>
        /// Error from another client.
        /// </summary>
        [EnumMember(Value = "client_error")]
        ClientError,

        /// <summary>
        /// Invalid key specification.
        /// </summary>
        [EnumMember(Value = "invalid_key_spec")]
        InvalidKeySpec,

        /// <summary>
        /// Given token not found.
        /// </summary>
        [EnumMember(Value = "token_not_found")]
        TokenNotFound,

        /// <summary>
        /// The token is reporting itself as an error.
        /// </summary>
        [EnumMember(Value = "token_error")]
        TokenError,

        /// <summary>
        /// Registration of card failed.
        /// </summary>
        [EnumMember(Value = "card_registration_failed")]
        CardRegistrationFailed,

        /// <summary>
        /// Unblocking of card failed.
        /// </summary>
        [EnumMember(Value = "card_unblock_failed")]
        CardUnblockFailed,

        /// <summary>
        /// Activation of card failed.
        /// </summary>
        [EnumMember(Value = "card_activation_failed")]
        CardActivationFailed
    }
}
