using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Common.Models;
using Common.Utils;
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
            TokenSerialNumber = token.GetSerialNumber();
            foreach (PinType pinType in token.GetSupportedPINTypes())
            {
                foreach (X509TokenCertificate certificate in token.GetCertificates(pinType))
                {
                    CredentialIds[CertUtils.GetCredentialId(certificate)] = certificate;
                    if (pinType == PinType.PIN1 && PersonDisplayName == null)
                    {
                        PersonDisplayName = CertUtils.GetDNComponent(certificate.Subject, "CN");
                    }
                }
            }
        }

        public IToken Token { get; }

        public string TokenSerialNumber { get; }

        public string PersonDisplayName { get; }

        public Dictionary<string, X509Certificate2> CredentialIds { get; } = new Dictionary<string, X509Certificate2>();
    }
}
