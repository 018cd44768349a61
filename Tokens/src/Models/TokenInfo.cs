using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Common.Models;
using Common.Utils;
using Tokens.Implementations;

namespace Tokens.Models
{
    /// <summary>
    /// What the UI knows of a card: the token, its serial, its holder and its authentication (PIN1) certificates by credential id.
    /// </summary>
    public class TokenInfo
    {
        public TokenInfo(IToken token)
        {
            Token = token;
            TokenSerialNumber = token.GetSerialNumber();
            foreach (X509TokenCertificate certificate in token.GetCertificates(PinType.PIN1))
            {
                CredentialIds[CertUtils.GetCredentialId(certificate)] = certificate;
                PersonDisplayName = PersonDisplayName ?? CertUtils.GetDNComponent(certificate.Subject, "CN");
            }
        }

        public IToken Token { get; }

        public string TokenSerialNumber { get; }

        public string PersonDisplayName { get; }

        public Dictionary<string, X509Certificate2> CredentialIds { get; } = new Dictionary<string, X509Certificate2>();
    }
}
