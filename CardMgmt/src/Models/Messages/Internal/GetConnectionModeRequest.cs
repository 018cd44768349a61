using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CardMgmt.Models.Messages.Internal
{
    /// <summary>
    /// Request messages that is used to request current client connection state.
    /// </summary>
    /// <remarks>
    ///
    /// This message must be used like:
    /// <code>
    /// ConnectionMode connectionMode = new GetConnectionModeRequest();
    /// </code>
    ///
    /// <para>
    /// The result is returned and handled in the <c>IAPIManager</c> and it should be
    /// returned by the implementating class i.e.
    /// the actual IORService implementation registers for this method.
    /// </para>
    ///
    /// </remarks>
    public class GetConnectionModeRequest : RequestMessage<ConnectionModeType>
    {
    }
}
