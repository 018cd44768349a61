using Common.Utils;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace Security.Tests.Common
{
    /// <summary>
    /// A root key and self-signed certificate and a holder key with a certificate the root issued,
    /// generated once through CertUtils for the Common tests.
    /// </summary>
    internal static class TestCertificates
    {
        public static readonly AsymmetricCipherKeyPair RootKey = CertUtils.GenerateRsaKeyPair();
        public static readonly BcCertificate RootCertificate = CertUtils.GenerateSelfSignedCertificate(new X509Name("CN=Test Root, O=Test, C=SE"), RootKey);
        public static readonly AsymmetricCipherKeyPair HolderKey = CertUtils.GenerateRsaKeyPair();
        public static readonly BcCertificate HolderCertificate = CertUtils.GenerateSignedCertificate(
            new X509Name("CN=Anna Andersson, O=Test, C=SE"), HolderKey.Public, RootCertificate.SubjectDN, RootKey.Private);
    }
}
