using System.Security.Cryptography.X509Certificates;

namespace CardMgmt.Models
{
    /// <summary>
    /// Model representing verified and currently active connection.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This information is required by certain internal messages.
    /// This content is included when:
    /// <list type="bullet">
    ///     <item> sending <c>ConnectionVerifiedReq</c> message </item>
    ///     <item> having <c>ConnectionStatusType.Active</c> in <c>GetStatusResp</c> message </item>
    /// </list>
    /// </para>
    /// </remarks>
    public class ConnectionInfo
    {
        /// <summary>
        /// The user/process certificate, that should be the one used for authentication.
        /// </summary>
        public X509Certificate2 Certificate { get; set; }
    }
}
