/*
 * Connection status, read and written as the EnumMember strings; a missing field leaves
 * WaitingServerConnection, the zero value, in place.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace CardMgmt.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ConnectionStatusType
    {
        [EnumMember(Value = "waiting_server_connection")]
        WaitingServerConnection,

        [EnumMember(Value = "active")]
        Active,

        [EnumMember(Value = "closed")]
        Closed
    }
}
