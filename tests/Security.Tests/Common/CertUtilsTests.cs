/*
 * Tests the certificate helpers in CertUtils on the root and holder pair from TestCertificates: DN
 * lookup, credential ids, chain validation, key ids, PEM wrapping, PKCS#12 signing and conversion
 * from BouncyCastle certificates. Dotnet turns BouncyCastle certificates into .NET ones through
 * their DER encoding. WindowsFactAttribute makes a test skip itself when it runs under Mono.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Common.Utils;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Xunit;
using static Security.Tests.Common.TestCertificates;

namespace Security.Tests.Common
{
    public class CertUtilsTests
    {
        /// <summary>
        /// Rebuilds the certificate from its DER bytes, so the .NET helpers see the same
        /// certificate.
        /// </summary>
        private static X509Certificate2 Dotnet(Org.BouncyCastle.X509.X509Certificate certificate) => new X509Certificate2(certificate.GetEncoded());

        [Fact]
        public void GetDNComponent_FindsExactNameOnly()
        {
            var dn = Dotnet(HolderCertificate).Subject;
            Assert.Equal("Anna Andersson", CertUtils.GetDNComponent(dn, "CN"));
            Assert.Equal("SE", CertUtils.GetDNComponent(dn, "C"));
            // Component names match case-sensitively, and a component absent from the DN gives
            // null.
            Assert.Null(CertUtils.GetDNComponent(dn, "cn"));
            Assert.Null(CertUtils.GetDNComponent(dn, "OU"));
        }

        [Fact]
        public void GetCredentialId_IsBase64UrlOfCertificateHash()
        {
            var certificate = Dotnet(HolderCertificate);
            var hash = SHA256.Create().ComputeHash(certificate.RawData);
            // The expected id is the SHA-256 of the DER in base64, with the padding removed and +
            // and / replaced by - and _.
            Assert.Equal(Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_'), CertUtils.GetCredentialId(certificate));
            Assert.Null(CertUtils.GetCredentialId(null));
        }

        [Fact]
        public void ValidateCertificate_TrustsOnlyPathsToListedRoot()
        {
            var root = Dotnet(RootCertificate);
            // Stranger is self-signed with the holder's own key, so a matching public key alone
            // must not earn trust.
            var stranger = Dotnet(CertUtils.GenerateSelfSignedCertificate(new X509Name("CN=Stranger"), HolderKey));
            Assert.True(CertUtils.ValidateCertificate(Dotnet(HolderCertificate), new List<X509Certificate2> { root }));
            Assert.False(CertUtils.ValidateCertificate(Dotnet(HolderCertificate), new List<X509Certificate2> { stranger }));
            Assert.False(CertUtils.ValidateCertificate(stranger, new List<X509Certificate2> { root }));
            // The holder certificate is not accepted as a trust anchor for Stranger, even though
            // both carry the same public key.
            Assert.False(CertUtils.ValidateCertificate(stranger, new List<X509Certificate2> { Dotnet(HolderCertificate) }));
        }

        [Fact]
        public void GenerateKeyId_IsEqualForCertificateAndRequestOfSameKey()
        {
            var request = new Pkcs10CertificationRequest("SHA256WithRSA", new X509Name("CN=Anna Andersson"), HolderKey.Public, null, HolderKey.Private);
            var keyId = CertUtils.GenerateKeyId(Dotnet(HolderCertificate));
            // The id is 64 uppercase hex digits, that is 32 bytes. Because the request for the
            // same key gives the same id, the id follows from the public key rather than from the
            // whole certificate.
            Assert.Matches("^[0-9A-F]{64}$", keyId);
            Assert.Equal(keyId, CertUtils.GenerateKeyId(request));
            Assert.NotEqual(keyId, CertUtils.GenerateKeyId(Dotnet(RootCertificate)));
        }

        [Fact]
        public void GetPemEncoded_WrapsBase64AtWidth()
        {
            var data = new byte[100];
            new Random(1).NextBytes(data);
            var lines = CertUtils.GetPemEncoded(data, "-----BEGIN X-----", "-----END X-----").Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            var base64 = Convert.ToBase64String(data);
            // 100 bytes give 136 base64 characters, split into lines of 64, 64 and 8. Every line,
            // the footer included, ends in a newline, hence the final empty entry.
            Assert.Equal(new[] { "-----BEGIN X-----", base64.Substring(0, 64), base64.Substring(64, 64), base64.Substring(128), "-----END X-----", "" }, lines);
            var fullLine = CertUtils.GetPemEncoded(new byte[48], "-----BEGIN X-----", "-----END X-----").Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            // 48 zero bytes give exactly 64 'A's, which is one full line with no extra line after
            // it.
            Assert.Equal(new[] { "-----BEGIN X-----", new string('A', 64), "-----END X-----", "" }, fullLine);
        }

        [Fact]
        public void SignData_WithPkcs12_VerifiesWithCertificate()
        {
            var store = new Pkcs12Store();
            store.SetKeyEntry("holder", new AsymmetricKeyEntry(HolderKey.Private), new[] { new X509CertificateEntry(HolderCertificate) });
            byte[] pkcs12;
            using (var ms = new MemoryStream())
            {
                store.Save(ms, "secret".ToCharArray(), new SecureRandom());
                pkcs12 = ms.ToArray();
            }
            var data = Encoding.UTF8.GetBytes("challenge");

            // SignData gets the PKCS#12 bytes and their password and must sign with the holder
            // key. Both a BouncyCastle SHA256WithRSA verifier and CertUtils.VerifySignature must
            // accept the result.
            var signature = CertUtils.SignData(data, pkcs12, "secret");

            var verifier = SignerUtilities.GetSigner("SHA256WithRSA");
            verifier.Init(false, HolderKey.Public);
            verifier.BlockUpdate(data, 0, data.Length);
            Assert.True(verifier.VerifySignature(signature));
            Assert.True(CertUtils.VerifySignature(data, signature, Dotnet(HolderCertificate)));
            // Changing a single character of the data makes verification fail.
            Assert.False(CertUtils.VerifySignature(Encoding.UTF8.GetBytes("challengf"), signature, Dotnet(HolderCertificate)));
        }

        // Mono's PKCS#12 loader refuses the MAC-less PFX that a null password gives (MonoBtlsPkcs12.Import failed).
        [WindowsFact]
        public void ConvertBCX509Certificate_KeepsTheCertificate()
        {
            var certificate = CertUtils.ConvertBCX509Certificate(HolderCertificate);
            Assert.Equal(HolderCertificate.GetEncoded(), certificate.RawData);
            Assert.False(certificate.HasPrivateKey);
        }
    }
}

namespace Security.Tests
{
    /// <summary>A test that runs on the .NET Framework only, not under Mono.</summary>
    public sealed class WindowsFactAttribute : Xunit.FactAttribute
    {
        public WindowsFactAttribute()
        {
            // The Mono.Runtime type exists only under Mono, so finding it skips the test.
            if (System.Type.GetType("Mono.Runtime") != null) Skip = "Platform limit of Mono";
        }
    }
}
