/*
 * Tests the CMS helpers on the TestCertificates pair: signing and verifying, delayed signing where
 * the signature is made outside CmsUtils, encryption to a recipient certificate, and delayed
 * decryption where the content key is unwrapped outside CmsUtils.
 */
using System.Collections.Generic;
using System.Text;
using Common.Utils;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Xunit;
using static Security.Tests.Common.TestCertificates;

namespace Security.Tests.Common
{
    public class CmsUtilsTests
    {
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("{\"puk\":\"12345678\"}");

        [Fact]
        public void SignCmsData_VerifiesOnlyWithSignersKey()
        {
            var signed = CmsUtils.SignCmsData(Data, HolderCertificate, HolderKey.Private);
            Assert.Equal(Data, CmsUtils.VerifyCmsData(signed, HolderCertificate));
            Assert.Equal(Data, CmsUtils.GetCmsDataContent(signed));
            // Verifying against a certificate that did not sign throws CmsException instead of
            // returning the content.
            Assert.Throws<CmsException>(() => CmsUtils.VerifyCmsData(signed, RootCertificate));
            // Signed data that carries content but no signer must not verify either.
            var unsigned = new CmsSignedDataGenerator().Generate(new CmsProcessableByteArray(Data), true).GetEncoded();
            Assert.Throws<CmsException>(() => CmsUtils.VerifyCmsData(unsigned, HolderCertificate));
        }

        [Fact]
        public void DelaySignedCmsData_Verifies()
        {
            // Prepare gives the bytes to be signed and the signed attributes.
            // GenerateDelaySignCmsData later joins the externally made SHA256WithRSA signature
            // with them and the signer's certificate.
            Assert.True(CmsUtils.PrepareDelaySignCmsData(Data, out var toBeSigned, out var signedAttributes));
            var signer = SignerUtilities.GetSigner("SHA256WithRSA");
            signer.Init(true, HolderKey.Private);
            signer.BlockUpdate(toBeSigned, 0, toBeSigned.Length);

            var signed = CmsUtils.GenerateDelaySignCmsData(signer.GenerateSignature(), Data, signedAttributes, HolderCertificate);

            Assert.Equal(Data, CmsUtils.VerifyCmsData(signed, HolderCertificate));
        }

        [Fact]
        public void EncryptCmsData_DecryptsOnlyWithRecipientsKey()
        {
            var encrypted = CmsUtils.EncryptCmsData(Data, new List<Org.BouncyCastle.X509.X509Certificate> { HolderCertificate });
            Assert.Equal(Data, CmsUtils.DecryptCmsData(encrypted, HolderKey.Private));
            // Decrypting with a key that is not the recipient's gives null rather than an
            // exception.
            Assert.Null(CmsUtils.DecryptCmsData(encrypted, RootKey.Private));
        }

        [Fact]
        public void DelayDecryptedCmsData_GivesPlaintext()
        {
            var encrypted = CmsUtils.EncryptCmsData(Data, new List<Org.BouncyCastle.X509.X509Certificate> { HolderCertificate });
            Assert.True(CmsUtils.PrepareDelayDecryptCmsData(encrypted, out var encryptedData, out var encryptedKey, out var iv));
            var rsa = CipherUtilities.GetCipher("RSA/NONE/PKCS1Padding");
            rsa.Init(false, HolderKey.Private);

            // PKCS#1 decryption of the encrypted key with the holder key gives the content key,
            // which together with the IV opens the content.
            Assert.Equal(Data, CmsUtils.PerformDelayDecryptCmsData(encryptedData, rsa.DoFinal(encryptedKey), iv));
        }
    }
}
