using Newtonsoft.Json;

namespace CardMgmt.Models.Messages.Internal
{
    /// <summary>
    /// Message class that implements the 
    /// <see cref="Message.Request">ReAuthenticateReq</see> message.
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
    public class PerformReAuthenticationRequest
    {
        /// <summary>
        /// Control message containing authentication parameters.
        /// </summary>
        public Message Request { get; set; }
    }

    /// <summary>
    /// Message class that implements the 
    /// <see cref="Message.Request">ReAuthenticateResp</see> message.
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
    public class PerformReAuthenticationResponse
    {
        /// <summary>
        /// Control message containing authentication parameters.
        /// </summary>
        public Message Request { get; set; }

        /// <summary>
        /// Contains signed challenge as response.
        /// </summary>
        public SignedChallengeInfo SignedChallenge { get; set; }
    }

}
