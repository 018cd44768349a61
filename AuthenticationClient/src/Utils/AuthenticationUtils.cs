/*
 * The card's part of the authentication: signatures with a certificate's key on the card (RSA
 * PKCS#1 v1.5 with SHA-256, the card hashes) and the authentication against the authentication
 * service (start, sign the challenge, finish). Touches no WPF type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Common.Models;
using Common.Services;
using Common.Utils;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Tokens.Implementations;
using Tokens.Models;
using Tokens.Models.Exceptions;

namespace AuthenticationClient.Utils
{
    public static class AuthenticationUtils
    {
        /// <summary>
        /// Signs the data with the key of the certificate; the PIN must be logged in.
        /// </summary>
        public static byte[] Sign(IToken token, PinType pinType, X509Certificate2 certificate, byte[] data)
        {
            using (IMechanism mechanism = token.GetTokenSlots()[pinType].Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS))
            {
                return token.Sign(pinType, certificate, data, mechanism);
            }
        }

        /// <summary>
        /// Signs the UTF-8 bytes of a challenge text.
        /// </summary>
        public static byte[] SignChallenge(IToken token, PinType pinType, X509Certificate2 certificate, string challenge)
        {
            return Sign(token, pinType, certificate, Encoding.UTF8.GetBytes(challenge));
        }

        /// <summary>
        /// Authenticates with the card's PIN1 certificate: asks the service for a challenge, signs it
        /// and hands the signature back. PIN1 must be logged in; the service's refusals are thrown.
        /// </summary>
        public static void Authenticate(IToken token, IAuthenticationService authenticationService)
        {
            X509Certificate2 certificate = token.GetCertificates(PinType.PIN1).FirstOrDefault()
                ?? throw new TokenException("The card holds no authentication certificate");
            string credentialId = CertUtils.GetCredentialId(certificate);

            var options = authenticationService.Start(new StartRequest() { CredentialIds = new List<string> { credentialId } });
            byte[] signature = SignChallenge(token, PinType.PIN1, certificate, options.Challenge);
            authenticationService.Finish(credentialId, options.Challenge, signature);
        }
    }
}
