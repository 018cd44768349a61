/*
 * Wraps a certificate read from the card with the names the screen shows. Both names are taken
 * once, at construction, from the CN component of the subject and issuer. RevocationStatus is the
 * only settable member and is filled in later.
 */
using System.Security.Cryptography.X509Certificates;
using Common.Models;
using Common.Utils;

namespace AuthenticationClient.Models
{
    /// <summary>
    /// A certificate on the card as the token content screen shows it.
    /// </summary>
    public class CredentialInfo
    {
        public CredentialInfo(X509Certificate2 certificate)
        {
            Certificate = certificate;
            // When GetDNComponent yields null, the whole subject text is shown instead, and the
            // issuer below falls back the same way.
            SubjectName = CertUtils.GetDNComponent(certificate.Subject, "CN") ?? certificate.Subject;
            IssuerName = CertUtils.GetDNComponent(certificate.Issuer, "CN") ?? certificate.Issuer;
        }

        public X509Certificate2 Certificate { get; }

        public string SubjectName { get; }

        public string IssuerName { get; }

        public RevocationStatus RevocationStatus { get; set; }
    }
}
