using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Tokens.Implementations;

namespace Tokens.Models
{
    /// <summary>
    /// What the UI knows of a card: the token, its serial, its holder and its certificates by credential id.
    /// </summary>
    public class TokenInfo
    {
        public TokenInfo(IToken token)
        {
            Token = token;
            // TODO(tokens helper): fill TokenSerialNumber, PersonDisplayName, CredentialIds
        }

        public IToken Token { get; }

        public string TokenSerialNumber { get; }

        public string PersonDisplayName { get; }

        public Dictionary<string, X509Certificate2> CredentialIds { get; } = new Dictionary<string, X509Certificate2>();
    }
}
