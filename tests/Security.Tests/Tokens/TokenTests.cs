// Namespace TokenLayer, not Tokens: a namespace Security.Tests.Tokens would hide the product's Tokens namespace from the other tests.
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Common.Models;
using Common.Utils;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Security;
using PCSC;
using PCSC.Monitoring;
using Token.Models;
using Tokens;
using Tokens.Implementations;
using Tokens.Models;
using Tokens.Models.Exceptions;
using Xunit;

namespace Security.Tests.TokenLayer
{
    /// <summary>
    /// Token-layer tests against SoftHSM cards. Tests that only read or log in use the shared
    /// default card and log out in finally blocks, and a test that blocks PINs makes its own card
    /// so the shared one stays usable.
    /// </summary>
    public class TokenTests
    {
        private static readonly SoftHsmCard Card = SoftHsmCard.Default;

        /// <summary>
        /// Single throws unless the slot holds exactly one certificate, so a test that adds a
        /// certificate must delete it again.
        /// </summary>
        private static X509TokenCertificate Certificate(IToken token, PinType pinType) => token.GetCertificates(pinType).Single();

        /// <summary>
        /// The mechanism factory comes from the PIN1 slot but serves operations on either slot.
        /// </summary>
        private static IMechanism Mechanism(IToken token, CKM type) => token.GetTokenSlots()[PinType.PIN1].Factories.MechanismFactory.Create(type);

        [Fact]
        public void CardIsFoundWithItsSerialPinsAndHolder()
        {
            IToken token = Card.Token;
            var tokenInfo = new TokenInfo(token);

            // The types are sorted before comparing because the token's order of PIN types is not
            // relied on.
            Assert.Equal(new[] { PinType.PIN1, PinType.PIN2 }, token.GetSupportedPINTypes().OrderBy(pinType => pinType).ToArray());
            // Each PIN has its own slot, labelled with the holder name plus " PIN2" for the second
            // one.
            Assert.Equal(Card.Name + " PIN2", token.GetTokenSlots()[PinType.PIN2].GetTokenInfo().Label.Trim());
            Assert.Equal(Card.SerialNumber, tokenInfo.TokenSerialNumber);
            Assert.Equal(Card.Name, tokenInfo.PersonDisplayName);
            // The token info carries one credential id, the one derived from the PIN1 certificate.
            Assert.Equal(CertUtils.GetCredentialId(Certificate(token, PinType.PIN1)), Assert.Single(tokenInfo.CredentialIds).Key);
            Assert.Equal(Card.Name, CertUtils.GetDNComponent(Certificate(token, PinType.PIN2).Subject, "CN"));
            Assert.False(token.IsPinBlocked(PinType.PIN1) || token.IsPukBlocked(PinType.PIN2) || token.IsPinFinalTry(PinType.PIN2));
        }

        [Fact]
        public void WrongPinsBlockThePinAndOnlyThePukUnblocksIt()
        {
            // This test gets a fresh card because it blocks PIN2 and PIN1's PUK for good.
            IToken token = SoftHsmCard.Make().Token;

            for (int tries = 1; tries <= 3; tries++)
            {
                var e = Assert.Throws<Pkcs11Exception>(() => token.Login(PinType.PIN2, StringUtils.ToSecureString("0000")));
                Assert.Equal(CKR.CKR_PIN_INCORRECT, e.RV);
                // With 3 tries, one remains after the second wrong PIN, so the final-try flag is
                // true only when tries is 2. After the third wrong PIN the PIN is blocked, so that
                // flag is true only when tries is 3.
                Assert.Equal(tries == 2, token.IsPinFinalTry(PinType.PIN2));
                Assert.Equal(tries == 3, token.IsPinBlocked(PinType.PIN2));
            }
            // Once PIN2 is blocked, even the right PIN2 is refused with CKR_PIN_LOCKED, while PIN1
            // is unaffected.
            Assert.Equal(CKR.CKR_PIN_LOCKED, Assert.Throws<Pkcs11Exception>(() => token.Login(PinType.PIN2, StringUtils.ToSecureString(SoftHsmCard.Pin2))).RV);
            Assert.False(token.IsPinBlocked(PinType.PIN1));

            // Puk1 belongs to PIN1, so the PIN2 unblock is refused with CKR_PIN_INCORRECT and PIN2
            // stays blocked.
            var wrongPuk = Assert.Throws<Pkcs11Exception>(() => token.UnblockPIN(PinType.PIN2, StringUtils.ToSecureString("4321"), StringUtils.ToSecureString(SoftHsmCard.Puk1)));
            Assert.Equal(CKR.CKR_PIN_INCORRECT, wrongPuk.RV);
            Assert.True(token.IsPinBlocked(PinType.PIN2));

            // The right PUK unblocks PIN2 and sets 4321 as its new PIN, which the login below
            // proves.
            token.UnblockPIN(PinType.PIN2, StringUtils.ToSecureString("4321"), StringUtils.ToSecureString(SoftHsmCard.Puk2));
            Assert.False(token.IsPinBlocked(PinType.PIN2));
            token.Login(PinType.PIN2, StringUtils.ToSecureString("4321"));
            token.Logout(PinType.PIN2);

            for (int tries = 1; tries <= 3; tries++)
            {
                // Three wrong PUKs for PIN1 use up that PUK's 3 tries.
                Assert.Throws<Pkcs11Exception>(() => token.UnblockPIN(PinType.PIN1, StringUtils.ToSecureString("4321"), StringUtils.ToSecureString(SoftHsmCard.Puk2)));
            }
            Assert.True(token.IsPukBlocked(PinType.PIN1));
            Assert.False(token.IsPukBlocked(PinType.PIN2));
            // A blocked PUK refuses even the right Puk1, while PIN2's PUK still works.
            Assert.Equal(CKR.CKR_PIN_LOCKED, Assert.Throws<Pkcs11Exception>(() => token.UnblockPIN(PinType.PIN1, StringUtils.ToSecureString("4321"), StringUtils.ToSecureString(SoftHsmCard.Puk1))).RV);
        }

        [Fact]
        public void LoginLastsUntilLogoutAndSignatureVerifiesWithTheCertificate()
        {
            IToken token = Card.Token;
            X509TokenCertificate certificate = Certificate(token, PinType.PIN1);
            byte[] data = Encoding.UTF8.GetBytes("challenge");

            token.Login(PinType.PIN1, StringUtils.ToSecureString(SoftHsmCard.Pin1));
            // A second login without a logout is refused with CKR_USER_ALREADY_LOGGED_IN.
            Assert.Equal(CKR.CKR_USER_ALREADY_LOGGED_IN, Assert.Throws<Pkcs11Exception>(() => token.Login(PinType.PIN1, StringUtils.ToSecureString(SoftHsmCard.Pin1))).RV);
            byte[] signature;
            using (IMechanism mechanism = Mechanism(token, CKM.CKM_SHA256_RSA_PKCS))
            {
                signature = token.Sign(PinType.PIN1, certificate, data, mechanism);
                token.Logout(PinType.PIN1);
                // After logout, the same mechanism object no longer signs, which shows signing
                // depends on the login and not on the mechanism.
                Assert.Equal(CKR.CKR_USER_NOT_LOGGED_IN, Assert.Throws<Pkcs11Exception>(() => token.Sign(PinType.PIN1, certificate, data, mechanism)).RV);
            }
            // Verification needs only the certificate's public key, so it works after logout.
            Assert.True(CertUtils.VerifySignature(data, signature, certificate));
            token.Logout(PinType.PIN1);
        }

        [Fact]
        public void DecryptOpensWhatWasEncryptedToTheCertificate()
        {
            IToken token = Card.Token;
            X509TokenCertificate certificate = Certificate(token, PinType.PIN1);
            // BouncyCastle PKCS#1 v1.5 encryption with the certificate's public key, the padding
            // that CKM_RSA_PKCS removes on the card.
            var encryption = new Pkcs1Encoding(new RsaEngine());
            encryption.Init(true, DotNetUtilities.FromX509Certificate(certificate).GetPublicKey());
            byte[] key = Encoding.UTF8.GetBytes("content encryption key");

            token.Login(PinType.PIN1, StringUtils.ToSecureString(SoftHsmCard.Pin1));
            try
            {
                using (IMechanism mechanism = Mechanism(token, CKM.CKM_RSA_PKCS))
                {
                    Assert.Equal(key, token.Decrypt(PinType.PIN1, certificate, encryption.ProcessBlock(key, 0, key.Length), mechanism));
                }
            }
            finally
            {
                // The logout in finally leaves the shared card logged out even when the assertion
                // fails.
                token.Logout(PinType.PIN1);
            }
        }

        [Fact]
        public void GenerateCsrSignsARequestForTheKeyOfTheKeyId()
        {
            IToken token = Card.Token;
            // The key id of the PIN2 certificate selects the key whose public part goes into the
            // CSR.
            string keyId = CertUtils.GenerateKeyId(Certificate(token, PinType.PIN2));

            // Generating a CSR needs a PIN2 login.
            Assert.Equal(CKR.CKR_USER_NOT_LOGGED_IN, Assert.Throws<Pkcs11Exception>(() => token.GenerateCsr(PinType.PIN2, "CN=New", new KeySpec { KeyId = keyId })).RV);
            token.Login(PinType.PIN2, StringUtils.ToSecureString(SoftHsmCard.Pin2));
            try
            {
                var csr = token.GenerateCsr(PinType.PIN2, "CN=New, O=Test", new KeySpec { KeyId = keyId });

                Assert.True(csr.Verify());
                Assert.Equal(keyId, CertUtils.GenerateKeyId(csr));
                // BouncyCastle writes the subject without a space after the comma.
                Assert.Equal("CN=New,O=Test", csr.GetCertificationRequestInfo().Subject.ToString());
                // PIN1's key id is not found among the PIN2 slot's keys, so this request throws.
                Assert.Throws<TokenException>(() => token.GenerateCsr(PinType.PIN2, "CN=New", new KeySpec { KeyId = CertUtils.GenerateKeyId(Certificate(token, PinType.PIN1)) }));
            }
            finally
            {
                token.Logout(PinType.PIN2);
            }
        }

        [Fact]
        public void DownloadCertificateStoresItBesideItsKeyAndDeleteCertificateRemovesIt()
        {
            IToken token = Card.Token;
            var issuer = CertUtils.GenerateRsaKeyPair();
            var issuerName = new X509Name("CN=Test CA");
            var publicKey = DotNetUtilities.FromX509Certificate(Certificate(token, PinType.PIN2)).GetPublicKey();
            // A certificate for the card's PIN2 public key, issued by a throwaway test CA.
            var certificate = new X509Certificate2(CertUtils.GenerateSignedCertificate(new X509Name("CN=Renewed"), publicKey, issuerName, issuer.Private).GetEncoded());

            token.DownloadCertificate(certificate);
            Assert.Contains(token.GetCertificates(PinType.PIN2), stored => stored.RawData.SequenceEqual(certificate.RawData));
            // The download lands in the PIN2 slot beside its key, and PIN1 still holds only its
            // own certificate.
            Assert.Single(token.GetCertificates(PinType.PIN1));

            token.DeleteCertificate(certificate);
            Assert.DoesNotContain(token.GetCertificates(PinType.PIN2), stored => stored.RawData.SequenceEqual(certificate.RawData));
            // After deletion, only the card's original PIN2 certificate remains.
            Assert.Single(token.GetCertificates(PinType.PIN2));

            // A self-signed certificate for the CA's own key matches no key on the card, so the
            // download is refused.
            var foreign = new X509Certificate2(CertUtils.GenerateSelfSignedCertificate(issuerName, issuer).GetEncoded());
            Assert.Throws<TokenException>(() => token.DownloadCertificate(foreign));
        }

        [Fact]
        public void ReadersAreThePin1SlotsAndWithoutOnlyProcessableCardsAlsoOtherSlots()
        {
            IToken token = Card.Token;
            // A reader is identified by the description of a card's PIN1 slot.
            string reader = token.GetTokenSlots()[PinType.PIN1].GetSlotInfo().SlotDescription;

            // true asks only for readers with processable cards, and false asks for all slots.
            var processable = TokenManager.Instance.GetAvailableReaders(true);
            var all = TokenManager.Instance.GetAvailableReaders(false);

            ReaderInfo cardReader = processable.Single(info => info.ReaderId == reader);
            Assert.True(cardReader.HasToken);
            Assert.Equal(Card.SerialNumber, cardReader.TokenId);
            Assert.All(processable, info => Assert.NotNull(info.TokenId));
            // The full list also includes readers without a token id, but never a PIN2 slot, and
            // its entries that have tokens match the processable list one for one.
            Assert.Contains(all, info => info.TokenId == null);
            Assert.DoesNotContain(all, info => info.ReaderId == token.GetTokenSlots()[PinType.PIN2].GetSlotInfo().SlotDescription);
            Assert.Equal(processable.Count, all.Count(info => info.TokenId != null));
        }

        [Fact]
        public void RefreshAfterACardIsMadeRaisesTokensChanged()
        {
            // Events are collected in a concurrent queue because the checks below read it while
            // the handler may still be adding to it.
            var changes = new ConcurrentQueue<System.EventArgs>();
            System.EventHandler handler = (sender, args) => changes.Enqueue(args);
            IToken known = Card.Token;
            TokenManager.Instance.TokensChanged += handler;
            try
            {
                SoftHsmCard card = SoftHsmCard.Make();
                string reader = card.Token.GetTokenSlots()[PinType.PIN1].GetSlotInfo().SlotDescription;

                // Waits up to 5 seconds for a Present status on the new card's PIN1 reader.
                Assert.True(SpinWait.SpinUntil(() => changes.OfType<CardStatusEventArgs>().Any(change => change.ReaderName == reader && change.State == SCRState.Present), 5000));
                Assert.Contains(changes.OfType<DeviceChangeEventArgs>(), change => change.AttachedReaders.Contains(reader));
                // After a refresh, the existing card keeps the same IToken object and still has
                // exactly one PIN1 certificate.
                Assert.Same(known, Card.Token);
                Assert.Single(known.GetCertificates(PinType.PIN1));
            }
            finally
            {
                // TokenManager is a singleton, so the handler is removed in finally to keep it
                // from outliving this test.
                TokenManager.Instance.TokensChanged -= handler;
            }
        }
    }
}
