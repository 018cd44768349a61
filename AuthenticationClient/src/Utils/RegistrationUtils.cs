/*
 * Registration of the card's authentication (PIN1) certificates to the authentication service:
 * which of them the service does not know, and registering one with a signature over its DER made
 * with its own key. Touches no WPF type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Common.Models;
using Common.Models.Exceptions;
using Common.Services;
using Common.Utils;
using NLog;
using Tokens.Implementations;
using Tokens.Models;

namespace AuthenticationClient.Utils
{
    public static class RegistrationUtils
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Registers the certificate; PIN1 must be logged in.
        /// </summary>
        /// <returns>The credential id that the service registered, or null after logging why not.</returns>
        public static byte[] RegisterCertificate(X509Certificate2 certificate, IToken token, IAuthenticationService authenticationService)
        {
            try
            {
                byte[] signature = AuthenticationUtils.Sign(token, PinType.PIN1, certificate, certificate.RawData);
                string credentialId = authenticationService.Register(certificate.RawData, signature);
                Log.Info("Certificate registered ({0}): {1}", certificate.Subject, credentialId);
                return Base64Utils.Base64UrlDecode(credentialId);
            }
            catch (Exception e)
            {
                Log.Error("Registration of certificate ({0}) to authentication service ({1}) failed: {2}", certificate.Subject, authenticationService.GetClient()?.BaseUrl, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Asks the service whether it knows the card's authentication certificates.
        /// </summary>
        /// <returns>The registration the card still needs, or none when all are known or the service
        /// could not be asked (logged).</returns>
        public static List<AuthenticationServiceRegistrationInfo> GetPendingRegistrations(TokenInfo tokenInfo, IAuthenticationService authenticationService)
        {
            var pendingRegistrations = new List<AuthenticationServiceRegistrationInfo>();
            Dictionary<string, X509Certificate2> certificates = tokenInfo.CredentialIds;
            if (certificates.Count == 0)
            {
                return pendingRegistrations;
            }

            try
            {
                authenticationService.Start(new StartRequest() { CredentialIds = certificates.Keys.ToList() });
            }
            catch (NotRegisteredException e)
            {
                var unregisteredCertificates = e.UnregisteredCredentialIds
                    .Select(id => certificates.TryGetValue(Base64Utils.Base64UrlEncode(id), out var certificate) ? certificate : null)
                    .Where(certificate => certificate != null).ToList();
                if (unregisteredCertificates.Count > 0)
                {
                    pendingRegistrations.Add(new AuthenticationServiceRegistrationInfo() { AuthenticationService = authenticationService, UnregisteredCertificates = unregisteredCertificates });
                }
            }
            catch (Exception e)
            {
                Log.Error("Could not check the registration with authentication service ({0}): {1}", authenticationService.GetClient()?.BaseUrl, e.Message);
            }
            return pendingRegistrations;
        }
    }
}
