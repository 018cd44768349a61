/*
 * Runs card operations on a PKCS#11 token whose slots are keyed by PinType. Every session-based
 * operation reaches the card through GetSession, which caches one read-write session per slot
 * under the lock on the sessions dictionary. Reconnect swaps the slots and empties that cache
 * under the same lock. Private-key operations first require a logged-in user session, then find
 * the key by the RSA modulus of the certificate's public key. Storing a certificate looks for the
 * public key with that modulus and copies its ID and label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Common.Models;
using Common.Utils;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using NLog;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Token.Models;
using Tokens.Models;
using Tokens.Models.Exceptions;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Tokens.Implementations
{
    /// <summary>
    /// A card behind a PKCS#11 library: one slot per PIN. Each slot keeps one read-write session
    /// open, so that a login lasts until Logout (the login state of PKCS#11 belongs to the token)
    /// or until the library is initialized anew (see Reconnect).
    /// </summary>
    public class Pkcs11Token : IToken
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private IDictionary<PinType, ISlot> slots;

        private readonly Dictionary<PinType, ISession> sessions = new Dictionary<PinType, ISession>();

        private readonly string serialNumber;

        public Pkcs11Token(IDictionary<PinType, ISlot> slots)
        {
            this.slots = slots;
            // Read once from the PIN1 slot, so the slots must hold PIN1. Reconnect leaves it
            // unchanged, and it names the token in each TokenException message.
            serialNumber = slots[PinType.PIN1].GetTokenInfo().SerialNumber;
        }

        /// <summary>
        /// Takes the card's slots from a library initialized anew; the sessions of the former one are gone.
        /// </summary>
        public void Reconnect(IDictionary<PinType, ISlot> slots)
        {
            // Takes the same lock as GetSession, so no caller can pick up a cached session of the
            // old slots between the swap and the clear.
            lock (sessions)
            {
                this.slots = slots;
                // Emptying the cache makes the next GetSession for each PIN open a fresh session
                // on the new slots.
                sessions.Clear();
            }
        }

        public IDictionary<PinType, ISlot> GetTokenSlots() => slots;

        public string GetSerialNumber() => serialNumber;

        public List<PinType> GetSupportedPINTypes() => slots.Keys.ToList();

        public void Login(PinType pinType, SecureString pin)
        {
            // The PIN reaches the card only through the byte callback of
            // StringUtils.ProcessSecureString, logged in as CKU_USER on that slot's cached
            // session.
            StringUtils.ProcessSecureString(pin, pinBytes => GetSession(pinType).Login(CKU.CKU_USER, pinBytes));
        }

        /// <summary>
        /// Logs the PIN out; a PIN that is not logged in is already logged out.
        /// </summary>
        public void Logout(PinType pinType)
        {
            try
            {
                // Opens a session if none is cached yet, so a Logout before any Login ends in the
                // ignored CKR_USER_NOT_LOGGED_IN case.
                GetSession(pinType).Logout();
            }
            catch (Pkcs11Exception e) when (e.RV == CKR.CKR_USER_NOT_LOGGED_IN)
            {
            }
        }

        /// <summary>
        /// The blocked and final-try checks read the token flags fresh on each call, without a
        /// session. UserPinLocked covers the PIN, and SoPinLocked covers the PUK that UnblockPIN
        /// logs in as CKU_SO.
        /// </summary>
        public bool IsPinBlocked(PinType pinType) => GetTokenFlags(pinType).UserPinLocked;

        public bool IsPukBlocked(PinType pinType) => GetTokenFlags(pinType).SoPinLocked;

        public bool IsPinFinalTry(PinType pinType) => GetTokenFlags(pinType).UserPinFinalTry;

        /// <summary>
        /// Goes straight to the current slot's token info; a PinType missing from the slots fails
        /// on the dictionary lookup.
        /// </summary>
        public ITokenFlags GetTokenFlags(PinType pinType) => slots[pinType].GetTokenInfo().TokenFlags;

        public IEnumerable<X509TokenCertificate> GetCertificates(PinType pinType)
        {
            ISession session = GetSession(pinType);
            var certificates = new List<X509TokenCertificate>();
            // Searches by class only, without the login check that guards private keys.
            foreach (IObjectHandle handle in FindObjects(session, CKO.CKO_CERTIFICATE))
            {
                // Values come back in the order requested: index 0 is the DER value, index 1 the
                // modifiable flag.
                var attributes = session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_MODIFIABLE });
                // A certificate whose CKA_MODIFIABLE is false is marked ReadOnly.
                certificates.Add(new X509TokenCertificate(attributes[0].GetValueAsByteArray()) { ReadOnly = !attributes[1].GetValueAsBool() });
            }
            return certificates;
        }

        public void DeleteCertificate(X509Certificate2 certificate)
        {
            // Destroys, in every slot, each certificate object whose CKA_VALUE equals the raw DER
            // bytes, so a copy in two slots goes from both. No match deletes nothing and raises no
            // error.
            foreach (PinType pinType in slots.Keys)
            {
                ISession session = GetSession(pinType);
                foreach (IObjectHandle handle in FindObjects(session, CKO.CKO_CERTIFICATE, session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VALUE, certificate.RawData)))
                {
                    Log.Debug("Deleting certificate {0} from the {1} slot", certificate.Subject, pinType);
                    session.DestroyObject(handle);
                }
            }
        }

        public void DownloadCertificate(X509Certificate2 certificate)
        {
            X509Certificate bcCertificate = DotNetUtilities.FromX509Certificate(certificate);
            // The cast admits only RSA certificates; any other key type throws
            // InvalidCastException here.
            RsaKeyParameters publicKey = (RsaKeyParameters)bcCertificate.GetPublicKey();
            foreach (PinType pinType in slots.Keys)
            {
                ISession session = GetSession(pinType);
                // Matches the public key by its modulus as unsigned big-endian bytes, the form
                // CKA_MODULUS holds. Only the first match in a slot is used.
                IObjectHandle key = FindObjects(session, CKO.CKO_PUBLIC_KEY, session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODULUS, publicKey.Modulus.ToByteArrayUnsigned())).FirstOrDefault();
                if (key != null)
                {
                    // ID and label are copied from that public key so the new certificate object
                    // shares the key pair's CKA_ID.
                    var keyAttributes = session.GetAttributeValue(key, new List<CKA> { CKA.CKA_ID, CKA.CKA_LABEL });
                    var factory = session.Factories.ObjectAttributeFactory;
                    // Creates a persistent (CKA_TOKEN) public (CKA_PRIVATE false) X.509 object,
                    // with subject, issuer and serial number DER-encoded.
                    session.CreateObject(new List<IObjectAttribute>
                    {
                        factory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                        factory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
                        factory.Create(CKA.CKA_TOKEN, true),
                        factory.Create(CKA.CKA_PRIVATE, false),
                        factory.Create(CKA.CKA_ID, keyAttributes[0].GetValueAsByteArray()),
                        factory.Create(CKA.CKA_LABEL, keyAttributes[1].GetValueAsString()),
                        factory.Create(CKA.CKA_SUBJECT, bcCertificate.SubjectDN.GetDerEncoded()),
                        factory.Create(CKA.CKA_ISSUER, bcCertificate.IssuerDN.GetDerEncoded()),
                        factory.Create(CKA.CKA_SERIAL_NUMBER, new DerInteger(bcCertificate.SerialNumber).GetDerEncoded()),
                        factory.Create(CKA.CKA_VALUE, certificate.RawData),
                    });
                    Log.Debug("Stored certificate {0} in the {1} slot", certificate.Subject, pinType);
                    // Stores the certificate only in the first slot, in key order, that holds the
                    // matching key.
                    return;
                }
            }
            // Reached only when no slot holds a public key with the certificate's modulus.
            throw new TokenException(string.Format("No key on token {0} matches the certificate {1}", serialNumber, certificate.Subject));
        }

        public Pkcs10CertificationRequest GenerateCsr(PinType pinType, string subject, KeySpec keySpec)
        {
            ISession session = GetSession(pinType);
            // Throws CKR_USER_NOT_LOGGED_IN, reported for C_SignInit, unless a user is logged in;
            // otherwise tries each private key in turn.
            foreach (IObjectHandle key in FindPrivateKeys(session, "C_SignInit"))
            {
                var keyAttributes = session.GetAttributeValue(key, new List<CKA> { CKA.CKA_MODULUS, CKA.CKA_PUBLIC_EXPONENT });
                // Rebuilds the RSA public key from the key object's modulus and exponent; sign 1
                // reads the bytes as a positive number.
                var publicKey = new RsaKeyParameters(false, new BigInteger(1, keyAttributes[0].GetValueAsByteArray()), new BigInteger(1, keyAttributes[1].GetValueAsByteArray()));
                // Picks the key whose CertUtils.GenerateKeyId equals keySpec.KeyId, ignoring case;
                // the first match wins.
                if (string.Equals(CertUtils.GenerateKeyId(publicKey), keySpec.KeyId, StringComparison.OrdinalIgnoreCase))
                {
                    var requestInfo = new CertificationRequestInfo(new X509Name(subject), SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey), new DerSet());
                    using (IMechanism mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS))
                    {
                        // The card signs the DER request info with CKM_SHA256_RSA_PKCS (SHA-256,
                        // PKCS#1 v1.5), matching the sha256WithRSAEncryption identifier below.
                        byte[] signature = session.Sign(mechanism, key, requestInfo.GetDerEncoded());
                        var algorithm = new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha256WithRsaEncryption, DerNull.Instance);
                        return new Pkcs10CertificationRequest(new CertificationRequest(requestInfo, algorithm, new DerBitString(signature)).GetDerEncoded());
                    }
                }
            }
            // Reached when no private key in the slot yields the requested key ID.
            throw new TokenException(string.Format("No key with key ID {0} in the {1} slot of token {2}", keySpec.KeyId, pinType, serialNumber));
        }

        public byte[] Sign(PinType pinType, X509Certificate2 certificate, byte[] data, IMechanism mechanism)
        {
            ISession session = GetSession(pinType);
            // The caller's mechanism is used as given and is not disposed here.
            return session.Sign(mechanism, FindPrivateKey(session, certificate, "C_SignInit"), data);
        }

        public byte[] Decrypt(PinType pinType, X509Certificate2 certificate, byte[] data, IMechanism mechanism)
        {
            ISession session = GetSession(pinType);
            // Same path as Sign, with C_DecryptInit named in the not-logged-in error.
            return session.Decrypt(mechanism, FindPrivateKey(session, certificate, "C_DecryptInit"), data);
        }

        public void UnblockPIN(PinType pinType, SecureString newPin, SecureString puk)
        {
            ISession session = GetSession(pinType);
            // The PUK logs in as CKU_SO. If that fails, the method throws before the try, so no
            // logout is attempted.
            StringUtils.ProcessSecureString(puk, pukBytes => session.Login(CKU.CKU_SO, pukBytes));
            try
            {
                StringUtils.ProcessSecureString(newPin, pinBytes => session.InitPin(pinBytes));
            }
            finally
            {
                // Logs the SO out whether or not InitPin succeeded, so the session does not stay
                // in SO state.
                session.Logout();
            }
        }

        /// <summary>
        /// The open session of the PIN's slot, opened on first use.
        /// </summary>
        private ISession GetSession(PinType pinType)
        {
            lock (sessions)
            {
                // Read-write is needed because certificates are created and destroyed and the PIN
                // is initialized through these sessions.
                if (!sessions.TryGetValue(pinType, out ISession session))
                {
                    session = slots[pinType].OpenSession(SessionType.ReadWrite);
                    sessions[pinType] = session;
                }
                return session;
            }
        }

        private static List<IObjectHandle> FindObjects(ISession session, CKO objectClass, params IObjectAttribute[] attributes)
        {
            // The class attribute always leads the template; each extra attribute must also match.
            var template = new List<IObjectAttribute> { session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, objectClass) };
            template.AddRange(attributes);
            return session.FindAllObjects(template);
        }

        /// <summary>
        /// The private keys of the session's slot. They show only after a login, so without one this
        /// fails as the card fails an operation on a private key: CKR_USER_NOT_LOGGED_IN.
        /// </summary>
        private static List<IObjectHandle> FindPrivateKeys(ISession session, string method, params IObjectAttribute[] attributes)
        {
            // CKS_RW_USER_FUNCTIONS means a user is logged in on this read-write session; an SO
            // login or no login throws.
            if (session.GetSessionInfo().State != CKS.CKS_RW_USER_FUNCTIONS)
            {
                // The caller's method name makes this read like the error the card returns for
                // that call.
                throw new Pkcs11Exception(method, CKR.CKR_USER_NOT_LOGGED_IN);
            }
            return FindObjects(session, CKO.CKO_PRIVATE_KEY, attributes);
        }

        /// <summary>
        /// The private key whose modulus is that of the certificate's public key.
        /// </summary>
        private IObjectHandle FindPrivateKey(ISession session, X509Certificate2 certificate, string method)
        {
            var publicKey = (RsaKeyParameters)DotNetUtilities.FromX509Certificate(certificate).GetPublicKey();
            IObjectHandle key = FindPrivateKeys(session, method, session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODULUS, publicKey.Modulus.ToByteArrayUnsigned())).FirstOrDefault();
            // Only the first private key with the certificate's modulus is used; none throws
            // TokenException.
            return key ?? throw new TokenException(string.Format("No private key on token {0} matches the certificate {1}", serialNumber, certificate.Subject));
        }
    }
}
