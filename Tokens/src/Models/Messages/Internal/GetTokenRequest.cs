using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Tokens.Models.Messages.Internal
{
    /// <summary>
    /// Asks the UI for the token with the given serial number.
    /// </summary>
    public class GetTokenRequest : RequestMessage<TokenInfo>
    {
        public string TokenId { get; set; }
    }

    /// <summary>
    /// Asks the UI for the token that is active.
    /// </summary>
    public class GetActiveTokenRequest : RequestMessage<TokenInfo> { }
}
