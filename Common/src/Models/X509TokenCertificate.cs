using System.Security.Cryptography.X509Certificates;

namespace Common.Models
{
    /// <summary>
    /// Certificate read from a token; ReadOnly tells whether the token lets it be replaced.
    /// </summary>
    public class X509TokenCertificate : X509Certificate2
    {
        public X509TokenCertificate(byte[] rawData) : base(rawData) { }

        public bool ReadOnly { get; set; }
    }
}
