using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace CardMgmt.Models
{
    /// <summary>
    /// Enumerator that describes connection mode used by the Client.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ConnectionModeType
    {
        /// <summary>
        /// Client is waiting for connection to CardMgmtService.
        /// </summary>
        [EnumMember(Value = "not_authenticated")]
        NotAuthenticated,

        /// <summary>
        /// Client has created connection to CardMgmtService. Client
        /// may want to re-authenticate so it can act in card_admin 
        /// mode.
        /// </summary>
        [EnumMember(Value = "self_service")]
        SelfService,

        /// <summary>
        /// Client has created connection to CardMgmtService and 
        /// administrator has been authenticated and client is acting
        /// in card_admin mode.
        /// </summary>
        [EnumMember(Value = "card_admin")]
        CardAdministrator
    }
}
