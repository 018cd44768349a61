using Newtonsoft.Json;

namespace CardMgmt.Models.Messages.Internal
{
    /// <summary>
    /// Message class that triggers the unblock procedure for the whole token and perform
    /// unblock for the specific PINs i.e. actual authentication object.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This message must include the user given unblock code.
    /// </para>
    /// <para>
    /// Upon token context is set, this will trigger CardService to inform TokenService
    /// to logout all PINs that were in the authenticated state.
    /// <para>
    /// <para>
    /// This message will result in <see cref="PerformUnblockResponse">PerformActivateTokenResponse</see> message
    /// that wraps the actual response message.
    /// <para>
    /// This is used to internal communication and must be sent using <c>IAPIManager.PerformInternalMessageAsync</c>,
    /// <c>IAPIManager.HandleExternalTaskMessage</c>.
    /// <para>
    /// This message must be used like:
    /// <code>
    /// API.APIManager.Instance.PerformInternalMessageAsync(new PerformActivateTokenRequest {
    ///   PinType = PinType.PIN2,
    /// });
    /// </code>
    ///
    /// </remarks>
    public class PerformUnblockRequest
    {
        /// <summary>
        /// Control message containing card initialization parameters.
        /// </summary>
        public string TokenId { get; set; }

        /// <summary>
        /// Control message containing card initialization parameters.
        /// </summary>
        public Message Request { get; set; }

        /// <summary>
        /// Control message containing card initialization parameters.
        /// </summary>
        public byte[] EncryptedPukInfoCms { get; set; }
    }

    /// <summary>
    /// Response message received when attempting to unblock the PIN using 
    /// <see cref="PerformUnblockRequest">PerformUnblockRequest</see> message.
    /// </summary>
    public class PerformUnblockResponse
    {
        /// <summary>
        /// Control message containing card initialization parameters.
        /// </summary>
        public Message Request { get; set; }

        /// <summary>
        /// Control message containing card initialization parameters.
        /// </summary>
        public string TokenId { get; set; }
    }
}
