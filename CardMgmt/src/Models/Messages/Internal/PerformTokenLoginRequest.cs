using System;
using Newtonsoft.Json;

using Tokens.Implementations;

namespace CardMgmt.Models.Messages.Internal
{
    /// <summary>
    /// Message class that implements the 
    /// <see cref="Message.Request">PerformTokenLoginRequest</see> message.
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
    ///
    /// This message must be used like:
    /// <code>
    /// new PerformTokenLoginRequest {
    ///   Token = _targetedToken,
    /// ]);
    /// </code>
    ///
    /// </remarks>
    public class PerformTokenLoginRequest
    {
        /// <summary>
        /// Token the verification is done against.
        /// </summary>
        public IToken Token { get; set; }

        /// <summary>
        /// PIN type the verification is done against.
        /// </summary>
        public Tokens.Models.PinType PinType { get; set; }

        /// <summary>
        /// Generic message that may guide the UI to show additional information if needed.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Callback that is called to notify caller that the verify was successful.
        /// </summary>
        public Action SuccessCallback { get; set; }

        /// <summary>
        /// Callback that is called to notify caller that verify failed.
        /// </summary>
        public Action<string> ErrorCallback { get; set; }

        /// <summary>
        /// Callback that is called to notify caller that verify was cancelled.
        /// </summary>
        public Action CancelCallback { get; set; }
    }
}
