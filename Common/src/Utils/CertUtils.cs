/*
 * Static certificate and key helpers built on BouncyCastle and the .NET crypto classes, which pass
 * certificates between the two libraries as raw DER bytes. Trust checking builds a PKIX path from
 * the caller's certificate list. Signing and verifying use RSA with SHA-256 and PKCS#1 v1.5
 * padding. Key and credential identifiers are SHA-256 hashes of DER structures, encoded through
 * HexUtils or Base64Utils. One shared random generator feeds key generation, serial numbers and
 * certificate signatures, and several methods log failures and return null or false instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using NLog;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Pkix;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Common.Models;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Common.Utils
{
    public class CertUtils
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Seeded from the Windows CryptoAPI generator and shared by GenerateRsaKeyPair and
        /// GenerateSignedCertificate.
        /// </summary>
        private static readonly SecureRandom Random = new SecureRandom(new CryptoApiRandomGenerator());

        /// <summary>
        /// Splits the DN on ',' and each entry on '='. The first entry whose trimmed name matches
        /// the component exactly, case included, wins, so "CN=host1, O=Example" with "O" gives
        /// "Example". Entries whose value itself holds ',' or '=' do not split into two parts and
        /// are skipped. Null for null input or no match.
        /// </summary>
        public static string GetDNComponent(string dn, string component)
        {
            if (dn != null && component != null)
            {
                var dnEntries = dn.Split(',');
                foreach (var entry in dnEntries)
                {
                    var nameAndValue = entry.Trim().Split('=');
                    if (nameAndValue != null && nameAndValue.Length == 2)
                    {
                        if (nameAndValue[0].Trim() == component)
                        {
                            return nameAndValue[1].Trim();
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The id is the SHA-256 of the whole DER certificate, Base64url-encoded without padding,
        /// so 32 bytes give 43 characters. A null certificate leaves the hash null, and the encoder
        /// then returns null.
        /// </summary>
        public static string GetCredentialId(X509Certificate2 certificate)
        {
            byte[] hash = null;
            if (certificate != null)
            {
                using (var sha256 = new SHA256CryptoServiceProvider())
                {
                    hash = sha256.ComputeHash(certificate.RawData);
                }
            }
            return Base64Utils.Base64UrlEncode(hash);
        }

        /// <summary>
        /// Returns true only if BouncyCastle can build a PKIX path from the target to one of the
        /// self-issued certificates in the list. Revocation checking stays off unless requested.
        /// Path-building errors are logged and give false.
        /// </summary>
        public static bool ValidateCertificate(System.Security.Cryptography.X509Certificates.X509Certificate certificate, List<X509Certificate2> trustedCertificates, bool checkRevocation = false)
        {
            var validated = false;

            var pkixBuilder = new PkixCertPathBuilder();

            var certParser = new X509CertificateParser();
            var intermediateCertificates = new List<X509Certificate>();
            var trustAnchors = new HashSet();
            foreach (var trustedCertificate in trustedCertificates)
            {
                var cert = certParser.ReadCertificate(trustedCertificate.RawData);
                // Only certificates whose subject equals their issuer become anchors. Every other
                // listed certificate can serve only as an intermediate in the path.
                if (cert.SubjectDN.Equivalent(cert.IssuerDN))
                {
                    trustAnchors.Add(new TrustAnchor(cert, null));
                }
                else
                {
                    intermediateCertificates.Add(cert);
                }
            }

            var targetSelector = new X509CertStoreSelector();
            targetSelector.Certificate = certParser.ReadCertificate(certificate.GetRawCertData());

            // Without an anchor no path can be built, and the builder parameters would throw.
            if (trustAnchors.IsEmpty)
            {
                Log.Error("Missing trusted root certificate");
                return validated;
            }

            var builderParams = new PkixBuilderParameters(trustAnchors, targetSelector);
            builderParams.IsRevocationEnabled = checkRevocation;

            // The target goes into the same store because the builder finds it through the
            // selector's search of the stores, not from the selector alone.
            intermediateCertificates.Add(targetSelector.Certificate);
            builderParams.AddStore(X509StoreFactory.Create(
                    "Certificate/Collection",
                    new X509CollectionStoreParameters(intermediateCertificates)));

            try
            {
                pkixBuilder.Build(builderParams);
                validated = true;
            }
            catch (PkixCertPathBuilderException pkixEx)
            {
                Log.Error("PKIX path validation failed: {0}", pkixEx.Message);
            }
            catch (Exception ex)
            {
                Log.Error("Unexpected error during PKIX path validation: {0}", ex.Message);
            }
            return validated;
        }

        /// <summary>
        /// Matches by comparing the issuer name string with each subject name string. If several
        /// entries match, the last one is returned, and null if none do.
        /// </summary>
        public static X509Certificate2 GetIssuerCertificate(X509Certificate2 certificate, List<X509Certificate2> trustedCertificates)
        {
            X509Certificate2 issuerCertificate = null;
            foreach (var trustedCert in trustedCertificates)
            {
                if (certificate.IssuerName.Name == trustedCert.SubjectName.Name)
                {
                    issuerCertificate = trustedCert;
                }
            }
            return issuerCertificate;
        }

        public static Asn1Object GetExtensionValue(X509Certificate certificate, string oid)
        {
            if (certificate == null)
            {
                return null;
            }
            // The extension value arrives as an OCTET STRING wrapping the DER of the actual
            // extension. Its octets are parsed into that inner ASN.1 object. An absent extension
            // gives null.
            var octetStringValue = certificate.GetExtensionValue(new DerObjectIdentifier(oid))?.GetOctets();
            if (octetStringValue != null)
            {
                return new Asn1InputStream(octetStringValue).ReadObject();
            }
            return null;
        }

        /// <summary>
        /// The private key must be exportable, because its parameters are copied into a fresh
        /// provider of type 24 before signing. The PKCS#12 overload opens the key that way.
        /// </summary>
        public static byte[] SignData(byte[] data, X509Certificate2 certificate)
        {
            byte[] sigData = null;
            // these are needed for certificates using the legacy CryptGenRandom-type CSPs (such as RC2)
            var keyProviderInfo = new CspParameters();
            keyProviderInfo.ProviderType = 24; // PROV_RSA_AES
            keyProviderInfo.ProviderName = "Microsoft Enhanced RSA and AES Cryptographic Provider";
            // The provider can be found in the registry: 
            //
            //  HKLM\SOFTWARE\Microsoft\Cryptography\Defaults\Provider 
            //
            // It will look something like "Microsoft Enhanced Cryptographic Provider v1.0"
            using (var csp = new RSACryptoServiceProvider(keyProviderInfo))
            {
                // calculate the hash of the data
                using (SHA256 sha256 = SHA256.Create())
                {
                    // The formatter signs this precomputed digest, so the hash name set below must
                    // match SHA-256.
                    var dataDigestValue = sha256.ComputeHash(data);
                    // copy the private key into the csp 
                    csp.ImportParameters((certificate.PrivateKey as RSACryptoServiceProvider).ExportParameters(true));
                    // create the signature using RSA private key/PKCS#1 15 padding
                    var signatureFormatter = new RSAPKCS1SignatureFormatter(csp);
                    // tell it what form the hash is in
                    signatureFormatter.SetHashAlgorithm("SHA256");
                    // compute the signature
                    sigData = signatureFormatter.CreateSignature(dataDigestValue);
                }
            }
            return sigData;
        }

        /// <summary>
        /// VerifyData hashes the data with SHA-256 itself and checks the PKCS#1 v1.5 signature
        /// against the certificate's RSA public key. A mismatch returns false, and only success is
        /// logged.
        /// </summary>
        public static bool VerifySignature(byte[] data, byte[] signature, X509Certificate2 certificate)
        {
            bool verified = false;
            // these are needed for certificates using the legacy CryptGenRandom-type CSPs
            var keyProviderInfo = new CspParameters();
            keyProviderInfo.ProviderType = 24; // PROV_RSA_AES
            keyProviderInfo.ProviderName = "Microsoft Enhanced RSA and AES Cryptographic Provider";
            // The provider can be found in the registry: 
            // HKLM\SOFTWARE\Microsoft\Cryptography\Defaults\Provider 
            using (var csp = new RSACryptoServiceProvider(keyProviderInfo))
            {
                using (SHA256 sha256 = SHA256.Create())
                {
                    // Hash initialization and update can break up into 
                    // multiple steps.
                    sha256.ComputeHash(data);

                    //Import certificate
                    var publicKey = certificate.GetRSAPublicKey();

                    // Export the public key
                    var rsaParameter = publicKey.ExportParameters(false);

                    // Import it into csp
                    csp.ImportParameters(rsaParameter);
                    verified = csp.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature);
                }
            }

            if (verified)
            {
                Log.Debug("Signature verified successfully");
            }

            return verified;
        }

        public static byte[] SignData(byte[] data, byte[] pkcs12Data, string pkcs12Password)
        {
            // The Exportable flag is what lets the certificate-based SignData export the private
            // key parameters.
            var certificate = new X509Certificate2(pkcs12Data, pkcs12Password, X509KeyStorageFlags.Exportable);
            return SignData(data, certificate);
        }

        /// <summary>
        /// Calcs KeyID = SHA-256 of unpadded public key SubjectPublicKeyInfo (SPKI), encoded as hex
        /// </summary>
        public static string GenerateKeyId(Pkcs10CertificationRequest pkcs10)
        {
            // The request's public key is cast to RSA, so a request carrying another key type
            // throws InvalidCastException here.
            return GenerateKeyId((RsaKeyParameters)pkcs10.GetPublicKey());
        }

        /// <summary>
        /// Calcs KeyID = SHA-256 of unpadded public key SubjectPublicKeyInfo (SPKI), encoded as hex
        /// </summary>
        public static string GenerateKeyId(X509Certificate2 certificate)
        {
            // The .NET RSA public key is converted to BouncyCastle parameters, so certificate and
            // request key ids come out identical for the same key.
            return GenerateKeyId(DotNetUtilities.GetRsaPublicKey(certificate.GetRSAPublicKey().ExportParameters(false)));
        }

        /// <summary>
        /// Calcs KeyID = SHA-256 of unpadded public key SubjectPublicKeyInfo (SPKI), encoded as hex
        /// </summary>
        public static string GenerateKeyId(RsaKeyParameters publicKeyParam)
        {
            string keyId = null;

            if (publicKeyParam != null)
            {
                try
                {
                    // Hashing the DER of the full SubjectPublicKeyInfo, algorithm identifier
                    // included, rather than the bare modulus is what makes this id consistent
                    // across both overloads.
                    SubjectPublicKeyInfo subjectPk = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKeyParam);
                    byte[] hash = null;
                    using (var sha256 = SHA256.Create())
                    {
                        hash = sha256.ComputeHash(subjectPk.GetDerEncoded());
                    }

                    if (hash != null)
                    {
                        keyId = HexUtils.ToHexString(hash);
                        Log.Debug("Generated key ID RSA public key: {0}", keyId);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is logged and leaves the id null, as a null key does.
                    Log.Error("Could not calculate Key ID: {0}", ex.Message);
                }
            }

            return keyId;
        }

        /// <summary>
        /// Writes the header line, then the Base64 text wrapped by the character counter, then a
        /// line break, the footer and a final line break. A null array makes Base64Encode return
        /// null, which then throws on Length.
        /// </summary>
        public static string GetPemEncoded(byte[] data, string header, string footer, int width = 64)
        {
            var pem = new StringBuilder();
            var base64encoded = Base64Utils.Base64Encode(data);
            pem.Append($"{header}{Environment.NewLine}");

            int lineLength = 1;
            for (int i = 0; i < base64encoded.Length; i++)
            {
                pem.Append(base64encoded[i]);
                if (lineLength < width)
                {
                    lineLength++;
                }
                else if (i + 1 < base64encoded.Length)
                {
                    pem.Append(Environment.NewLine);
                    lineLength = 1;
                }
            }

            pem.Append($"{Environment.NewLine}{footer}{Environment.NewLine}");
            return pem.ToString();
        }

        /// <summary>
        /// Reset clears any earlier partial input in a reused digest, so the result covers only
        /// this data. The output buffer is sized by the digest, for example 32 bytes for SHA-256.
        /// </summary>
        public static byte[] ComputeHash(IDigest digest, byte[] data)
        {
            if (digest is null)
            {
                throw new ArgumentNullException(nameof(digest));
            }

            if (data is null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            var hash = new byte[digest.GetDigestSize()];
            digest.Reset();
            digest.BlockUpdate(data, 0, data.Length);
            digest.DoFinal(hash, 0);
            return hash;
        }

        /// <summary>
        /// Key size is in bits. Errors are logged and return null, so callers must check the
        /// result.
        /// </summary>
        public static AsymmetricCipherKeyPair GenerateRsaKeyPair(int keySize = 2048)
        {
            AsymmetricCipherKeyPair keyPair = null;
            try
            {
                var keyGenParam = new KeyGenerationParameters(Random, keySize);
                var keyPairGen = new RsaKeyPairGenerator();
                keyPairGen.Init(keyGenParam);
                keyPair = keyPairGen.GenerateKeyPair();
            }
            catch (Exception ex)
            {
                Log.Error("Failed to generate assymmetric keypair: {0}", ex.Message);
            }

            return keyPair;
        }

        /// <summary>
        /// Places the certificate alone under a fixed alias in a PKCS#12 store saved with a null
        /// password. The resulting bytes are handed to X509TokenCertificate.
        /// </summary>
        public static X509TokenCertificate ConvertBCX509Certificate(X509Certificate bcCertificate)
        {
            X509TokenCertificate certificate;
            var store = new Pkcs12Store();
            var certEntry = new X509CertificateEntry(bcCertificate);

            store.SetCertificateEntry("alias", certEntry);

            using (var ms = new MemoryStream())
            {
                store.Save(ms, null, new SecureRandom());
                ms.Seek(0, SeekOrigin.Begin);
                certificate = new X509TokenCertificate(ms.ToArray());
            }

            return certificate;
        }

        /// <summary>
        /// Passing the subject as issuer and signing with the pair's own private key makes the
        /// certificate self-signed.
        /// </summary>
        public static X509Certificate GenerateSelfSignedCertificate(X509Name subjectDN, AsymmetricCipherKeyPair keyPair, string algorithm = "SHA256WithRSA", int validityInYears = 5)
        {
            return GenerateSignedCertificate(subjectDN, keyPair.Public, subjectDN, keyPair.Private, algorithm, validityInYears);
        }

        /// <summary>
        /// The signature uses the issuer's private key with the given algorithm, while the
        /// certificate carries the subject's public key. Any failure is logged and returns null.
        /// </summary>
        public static X509Certificate GenerateSignedCertificate(X509Name subjectDN, AsymmetricKeyParameter publicKey, X509Name issuerDN, AsymmetricKeyParameter caPrivateKey, string algorithm = "SHA256WithRSA", int validityInYears = 5)
        {
            X509Certificate certificate = null;
            try
            {
                ISignatureFactory signatureFactory = new Asn1SignatureFactory(algorithm, caPrivateKey, Random);

                var keyPurposeIds = new List<DerObjectIdentifier>()
                {
                    KeyPurposeID.IdKPClientAuth
                };

                var certificateGenerator = new X509V3CertificateGenerator();

                // A 128-bit probable prime gives a positive, random serial number.
                var serialNumber = BigInteger.ProbablePrime(128, Random);
                certificateGenerator.SetSerialNumber(serialNumber);
                certificateGenerator.SetSubjectDN(subjectDN);
                certificateGenerator.SetIssuerDN(issuerDN);

                certificateGenerator.SetNotAfter(DateTime.UtcNow.AddYears(validityInYears));
                // Backdating by 15 minutes keeps the certificate valid for a relying party whose
                // clock is slightly behind.
                certificateGenerator.SetNotBefore(DateTime.UtcNow.Subtract(new TimeSpan(0, 15, 0)));
                // Extended key usage allows client authentication only and is marked non-critical.
                certificateGenerator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(keyPurposeIds));

                // The subject key identifier is derived from the subject's public key, so it stays
                // linked to that key.
                SubjectKeyIdentifier subjectKeyIdentifier = new SubjectKeyIdentifier(
                    SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey));
                certificateGenerator.AddExtension(X509Extensions.SubjectKeyIdentifier.Id, false, subjectKeyIdentifier);

                certificateGenerator.SetPublicKey(publicKey);
                certificate = certificateGenerator.Generate(signatureFactory);

                Log.Debug("Generated certificate (subject: {0}, issuer: {1}, notBefore: {2}, notAfter: {3}, algorithm: {4})",
                    subjectDN.ToString(), issuerDN.ToString(), certificate.NotBefore.ToString(), certificate.NotAfter.ToString(),
                    algorithm);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to generate signed certificate: {0}", ex.Message);
            }

            return certificate;
        }
    }
}
