using Newtonsoft.Json;

namespace CardMgmt.Models.Messages.Internal
{
    /// <summary>
    /// Message class that activates the token.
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
    public class PerformActivateTokenRequest : PerformUnblockRequest
    {
    }

    public class PerformActivateTokenResponse : PerformUnblockResponse
    { }
}
