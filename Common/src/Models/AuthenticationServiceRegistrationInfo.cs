/*
 * Data holder that pairs an authentication service with its related FIDO2 authentication request
 * and the certificates not yet registered, all as settable properties.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Common.Models.Fido2;
using Common.Services;

namespace Common.Models
{
    public class AuthenticationServiceRegistrationInfo
    {
        public IAuthenticationService AuthenticationService { get; set; }

        public PublicKeyCredentialRequestOptions RelatedAuthenticationRequest { get; set; }

        public List<X509Certificate2> UnregisteredCertificates { get; set; }
    }
}
