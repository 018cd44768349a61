using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CardMgmt.Models.Messages.Internal
{
    /// <summary>
    /// Request message that realizes re-reading and re-initializing the tokens in the system.
    /// </summary>
    /// <remarks>
    ///
    /// This message must be used like:
    /// <code>
    /// await new PerformRefreshTokensRequest();
    /// </code>
    ///
    /// <para>
    /// Re-initializes readers and re-reads tokens and updates the token inventory accordingly.
    /// Upon completion returns true or false is something fails badly (i.e. this may indicate
    /// that relations to a necessary service failed.
    /// </para>
    ///
    /// </remarks>
    public class PerformRefreshTokensRequest : RequestMessage<bool>
    {
    }
}
