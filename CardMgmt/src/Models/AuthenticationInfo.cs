/*
 * Plain holder of a certificate, a token ID and a reader ID, with no JSON property names.
 */
using System.Security.Cryptography.X509Certificates;

namespace CardMgmt.Models
{
    public class AuthenticationInfo
    {
        public X509Certificate2 Certificate { get; set; }

        public string TokenId { get; set; }
        public string ReaderId { get; set; }
    }
}
