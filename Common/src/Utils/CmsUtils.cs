/*
 * Builds and reads CMS (PKCS#7) messages with BouncyCastle: signed data, enveloped data, and split
 * flows where the private-key step happens outside this class. For delayed signing,
 * PrepareDelaySignCmsData returns the DER bytes to sign and the signed attribute set. An external
 * signer makes an RSA signature over those bytes, and GenerateDelaySignCmsData builds the final
 * SignedData from that same set. For delayed decryption, PrepareDelayDecryptCmsData extracts the
 * RSA-wrapped key, the IV and the ciphertext; the caller unwraps the key, and
 * PerformDelayDecryptCmsData then runs AES-CBC.
 */
using System;
using System.Collections.Generic;
using System.IO;

using NLog;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace Common.Utils
{
    public class CmsUtils
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public const int DefaultRsaSsaPssTrailerField = 1;
        public const int DefaultRsaSsaPssSaltLength = 32;

        /// <summary>
        /// Dotted OID strings used where the delayed paths build or inspect ASN.1 structures
        /// directly instead of going through the BouncyCastle generators.
        /// </summary>
        public static string Pkcs9ContentTypeOid = "1.2.840.113549.1.9.3";
        public static string Pkcs9MessageDigestOid = "1.2.840.113549.1.9.4";
        public static string Pkcs7DataOid = "1.2.840.113549.1.7.1";
        public static string Pkcs7SignedDataOid = "1.2.840.113549.1.7.2";
        public static string Pkcs7EnvelopedDataOid = "1.2.840.113549.1.7.3";
        public static string Pkcs9SigningTimeOid = "1.2.840.113549.1.9.5";

        public static string Sha256AlgorithmOid = "2.16.840.1.101.3.4.2.1";

        public static string Pkcs1RsassaPssOid = "1.2.840.113549.1.1.10";
        public static string Pkcs1Sha256WithRsaEncryptionOid = "1.2.840.113549.1.1.11";
        public static string Pkcs1RsaEncryptionOid = "1.2.840.113549.1.1.1";
        public static string Pkcs1Mgf1Oid = "1.2.840.113549.1.1.8";

        public static string Aes256CbcOid = "2.16.840.1.101.3.4.1.42";

        /// <summary>
        /// Signs with SHA-256/RSA in one step and embeds both the signer certificate and the
        /// content; the returned DER ContentInfo is the input that VerifyCmsData and
        /// GetCmsDataContent accept.
        /// </summary>
        public static byte[] SignCmsData(byte[] data, X509Certificate certificate, AsymmetricKeyParameter privateKey)
        {
            // Init certificates list
            IX509Store x509Certs = X509StoreFactory.Create(
                "Certificate/Collection",
                new X509CollectionStoreParameters(new List<X509Certificate>{certificate}));

            // Instantiate the CMS SignedData generator
            CmsSignedDataGenerator generator = new CmsSignedDataGenerator();
            generator.AddCertificates(x509Certs);

            // Sign using our certificate and SHA256
            generator.AddSignerInfoGenerator(new SignerInfoGeneratorBuilder()
                .Build(
                    new Asn1SignatureFactory("SHA256WithRSA", privateKey),
                    certificate
                ));

            // Generate the CMS message
            CmsProcessable processableData = new CmsProcessableByteArray(data);
            // Passing true encapsulates the data inside the message, which is why VerifyCmsData
            // can later write SignedContent without needing the original bytes.
            return generator.Generate(
                CmsSignedDataGenerator.Data,
                processableData,
                true).GetEncoded();
        }

        /// <summary>
        /// First half of delayed signing. On any exception it logs the error, sets both outputs to
        /// null and returns false instead of throwing.
        /// </summary>
        public static bool PrepareDelaySignCmsData(byte[] data, out byte[] toBeSigned, out DerSet signedAttributes)
        {
            try
            {
                // The content digest goes into the messageDigest attribute, so the external
                // signature covers the data only through this hash.
                byte[] dataHash = CertUtils.ComputeHash(new Sha256Digest(), data);

                Asn1EncodableVector attributes = new Asn1EncodableVector();

                attributes.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(
                    new DerObjectIdentifier(Pkcs9ContentTypeOid),
                    new DerSet(new DerObjectIdentifier(Pkcs7DataOid))));

                attributes.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(
                    new DerObjectIdentifier(Pkcs9MessageDigestOid),
                    new DerSet(new DerOctetString(dataHash))));

                // The signing time is taken from the clock here, so two calls on the same data
                // give different attributes. The set returned by this call must be the one passed
                // to GenerateDelaySignCmsData, or the signature will not match.
                attributes.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(
                    new DerObjectIdentifier(Pkcs9SigningTimeOid),
                    new DerSet(new Org.BouncyCastle.Asn1.Cms.Time(new DerUtcTime(DateTime.UtcNow)))));

                signedAttributes = DerSet.FromVector(attributes);
                // The signature is computed over the DER encoding of the attribute set itself,
                // which is what CMS verifiers rebuild from the signed attributes.
                toBeSigned = signedAttributes.GetDerEncoded();
            }
            catch (Exception e)
            {
                toBeSigned = null;
                signedAttributes = null;
                
                Log.Error("Failed to prepare CMS data for delayed signing: {0}", e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Second half of delayed signing: wraps a signature made over the toBeSigned bytes into a
        /// SignerInfo that names the signer by issuer and serial number. It returns a DER
        /// ContentInfo with the data embedded, or null, after logging, if any step throws.
        /// </summary>
        public static byte[] GenerateDelaySignCmsData(byte[] signature, byte[] data, DerSet signedAttributes, X509Certificate certificate)
        {
            try
            {
                // Compose the signer info
                SignerInfo signerInfo = new SignerInfo(
                    new SignerIdentifier(new IssuerAndSerialNumber(certificate.IssuerDN, certificate.SerialNumber)),
                    new AlgorithmIdentifier(new DerObjectIdentifier(Sha256AlgorithmOid), DerNull.Instance),
                    signedAttributes,
                    new AlgorithmIdentifier(new DerObjectIdentifier(Pkcs1Sha256WithRsaEncryptionOid)),
                    new DerOctetString(signature), null);
                
                Asn1EncodableVector digestAlgs = new Asn1EncodableVector();
                digestAlgs.Add(new AlgorithmIdentifier(new DerObjectIdentifier(Sha256AlgorithmOid), DerNull.Instance));

                ContentInfo contentInfo = new ContentInfo(new DerObjectIdentifier(Pkcs7DataOid), new DerOctetString(data));

                Asn1EncodableVector x509Certs = new Asn1EncodableVector();
                // Re-parses the certificate's encoding into the ASN.1 certificate structure that
                // SignedData expects in its certificate set.
                x509Certs.Add(X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(certificate.GetEncoded())));

                Asn1EncodableVector signerInfos = new Asn1EncodableVector();
                signerInfos.Add(signerInfo.ToAsn1Object());

                // The null argument leaves out the CRL set, and digestAlgs lists SHA-256 to match
                // the signer's digest algorithm.
                SignedData signedData = new SignedData(
                    new DerSet(digestAlgs),
                    contentInfo,
                    new BerSet(x509Certs),
                    null,
                    new DerSet(signerInfos));

                return new ContentInfo(new DerObjectIdentifier(Pkcs7SignedDataOid), signedData).GetDerEncoded();
            }
            catch (Exception e)
            {
                Log.Error("Failed to perform delayed signed CMS data: {0}", e.Message);
            }
            return null;
        }

        public static byte[] VerifyCmsData(byte[] signedData, X509Certificate certificate)
        {
            return VerifyCmsData(signedData, certificate.GetPublicKey());
        }

        /// <summary>
        /// Throws CmsException when the message has no signer or when any signer fails to verify
        /// with this one key. On success it returns the embedded content.
        /// </summary>
        public static byte[] VerifyCmsData(byte[] signedData, AsymmetricKeyParameter publicKey)
        {
            CmsSignedData cmsSignedData = new CmsSignedData(signedData);

            if (cmsSignedData.GetSignerInfos().Count == 0)
            {
                throw new CmsException("CMS signature verification failed");
            }

            foreach (SignerInformation si in cmsSignedData.GetSignerInfos().GetSigners())
            {
                if (!si.Verify(publicKey))
                { 
                    throw new CmsException("CMS signature verification failed");
                }
            }

            MemoryStream ms = new MemoryStream();
            cmsSignedData.SignedContent.Write(ms);

            return ms.ToArray();
        }

        /// <summary>
        /// Extracts the embedded content without checking any signature; VerifyCmsData returns the
        /// same bytes only after verification.
        /// </summary>
        public static byte[] GetCmsDataContent(byte[] signedData)
        {
            CmsSignedData cmsSignedData = new CmsSignedData(signedData);
            MemoryStream ms = new MemoryStream();
            cmsSignedData.SignedContent.Write(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Adds one key-transport recipient per certificate, so the private key of any listed
        /// recipient can open the result. encryptionOid defaults to AES-256-CBC when it is null.
        /// </summary>
        public static byte[] EncryptCmsData(byte[] data, List<X509Certificate> recipients, string encryptionOid = null)
        {
            CmsEnvelopedDataGenerator generator = new CmsEnvelopedDataGenerator();

            foreach (X509Certificate recipient in recipients)
            {
                generator.AddKeyTransRecipient(recipient);
            }
            CmsProcessable processableData = new CmsProcessableByteArray(data);
            return generator.Generate(processableData, encryptionOid ?? CmsEnvelopedDataGenerator.Aes256Cbc).GetEncoded();
        }

        public static byte[] DecryptCmsData(byte[] encryptedData, AsymmetricKeyParameter privateKey)
        {
            byte[] decrypted = null;
            try
            {
                CmsEnvelopedDataParser p7 = new CmsEnvelopedDataParser(encryptedData);
                // Decrypts only single-recipient messages; for any other recipient count, or if
                // decryption throws, it logs and returns null.
                if (p7.GetRecipientInfos().Count == 1)
                {
                    System.Collections.IEnumerator en = p7.GetRecipientInfos().GetRecipients().GetEnumerator();

                    if (en.MoveNext())
                    {
                        RecipientInformation rec = (RecipientInformation)en.Current;
                        decrypted = rec.GetContent(privateKey);
                    }
                }
                else
                {
                    Log.Error("Invalid number of recipients in CMS data, only one was expected");
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to decrypt CMS data: {0}", e.Message);
            }
            return decrypted;
        }

        /// <summary>
        /// First half of delayed decryption. It accepts exactly one key-transport recipient that
        /// uses RSA encryption, and outputs the ciphertext, the RSA-wrapped content key and the IV.
        /// Any other structure throws inside the try, which ends in false with all outputs null.
        /// </summary>
        public static bool PrepareDelayDecryptCmsData(byte[] encryptedCmsData, out byte[] encryptedData, out byte[] encryptedKey, out byte[] iv)
        {
            try
            {
                EnvelopedData envelopedData = EnvelopedData.GetInstance(ContentInfo.GetInstance(Asn1Object.FromByteArray(encryptedCmsData)).Content);
                Asn1Set recipientInfos = envelopedData.RecipientInfos;

                if (recipientInfos.Count != 1)
                    throw new CmsException("One recipient is expected, and only one.");

                RecipientInfo recipientInfo = RecipientInfo.GetInstance(recipientInfos[0]);
                if (recipientInfo.Info is KeyTransRecipientInfo)
                {
                    KeyTransRecipientInfo ktri = KeyTransRecipientInfo.GetInstance(recipientInfo.Info);
                    if (ktri.KeyEncryptionAlgorithm.Algorithm.Id == Pkcs1RsaEncryptionOid)
                    {
                        // The IV is read from the content-encryption algorithm parameters, which
                        // CBC modes carry as an OCTET STRING; any other parameter type makes the
                        // cast throw, and the method returns false.
                        DerOctetString contentEncryptionAlgorithmParams =
                            (DerOctetString)envelopedData.EncryptedContentInfo.ContentEncryptionAlgorithm.Parameters;
                        iv = contentEncryptionAlgorithmParams.GetOctets();

                        encryptedData = envelopedData.EncryptedContentInfo.EncryptedContent.GetOctets();
                        // This key is still wrapped for the recipient's RSA key; the caller must
                        // unwrap it before calling PerformDelayDecryptCmsData.
                        encryptedKey = ktri.EncryptedKey.GetOctets();
                    }
                    else
                    {
                        throw new CmsException(
                            $"Unsupported algorithm: {ktri.KeyEncryptionAlgorithm.Algorithm.Id}");
                    }
                }
                else
                {
                    throw new CmsException("Unexpected recipient info");
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to prepare delayed decryption of CMS data: {0}", e.Message);
                encryptedKey = null;
                encryptedData = null;
                iv = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Second half of delayed decryption. encryptionKey is the unwrapped content key, and its
        /// length selects the AES variant, for example 32 bytes for AES-256. Returns null, after
        /// logging, on a wrong key length or bad padding, which a wrong key usually causes.
        /// </summary>
        public static byte[] PerformDelayDecryptCmsData(byte[] encryptedData, byte[] encryptionKey, byte[] iv)
        {
            byte[] decrypted = null;
            try
            {
                var keyParam = new KeyParameter(encryptionKey);
                var cipher = CipherUtilities.GetCipher("AES/CBC/PKCS7Padding");
                cipher.Init(false, new ParametersWithIV(keyParam, iv));
                decrypted = cipher.DoFinal(encryptedData);
            }
            catch (Exception e)
            {
                Log.Error("Failed to decrypt CMS data: {0}", e.Message);
            }
            return decrypted;
        }
    }
}
