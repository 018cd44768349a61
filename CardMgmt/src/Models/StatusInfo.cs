using Common.Models;
using Newtonsoft.Json;
using Tokens.Models;

namespace CardMgmt.Models
{
    /// <summary>
    /// Model that contains current state of the connection with the CardManager Service.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This information is contained by the 
    /// <see cref="Models.Messages.Cms.GetStatusResp">GetStatusResp</see> message.
    /// </para>
    /// </remarks>
    public class StatusInfo : JsonData<StatusInfo>
    {
        /// <summary>
        /// Service is waiting to establish client connection or connection is active.
        /// </summary>
        [JsonProperty("connectionStatus")]
        public ConnectionStatusType ConnectionStatus { get; set; }

        /// <summary>
        /// Service is acting in self service mode or is it authenticated with administrator.
        /// </summary>
        [JsonProperty("mode")]
        public AuthenticationModeType Mode { get; set; }

        /// <summary>
        /// Authenticate administrator information, or <c>null</c>
        /// when in SelfService mode.
        /// </summary>
        [JsonProperty("admin")]
        public AdministratorInfo Administrator { get; set; }
    }


}
