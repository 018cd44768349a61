/*
 * Card operations, most keyed by the PinType whose slot they act on. They cover login state and
 * PIN flags, certificates read, deleted and stored, keys used to make CSRs, sign and decrypt, and
 * resetting the PIN with the PUK.
 */
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Common.Models;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Pkcs;
using Token.Models;
using Tokens.Models;

namespace Tokens.Implementations
{
    /// <summary>
    /// A card: one PKCS#11 slot for each PIN. Card errors surface as Pkcs11Exception with the CKR code.
    /// </summary>
    public interface IToken
    {
        IDictionary<PinType, ISlot> GetTokenSlots();

        string GetSerialNumber();

        List<PinType> GetSupportedPINTypes();

        void Login(PinType pinType, SecureString pin);

        void Logout(PinType pinType);

        bool IsPinBlocked(PinType pinType);

        bool IsPukBlocked(PinType pinType);

        bool IsPinFinalTry(PinType pinType);

        ITokenFlags GetTokenFlags(PinType pinType);

        IEnumerable<X509TokenCertificate> GetCertificates(PinType pinType);

        void DeleteCertificate(X509Certificate2 certificate);

        void DownloadCertificate(X509Certificate2 certificate);

        Pkcs10CertificationRequest GenerateCsr(PinType pinType, string subject, KeySpec keySpec);

        /// <summary>
        /// Uses the private key matching the certificate's public key, with the mechanism the
        /// caller supplies.
        /// </summary>
        byte[] Sign(PinType pinType, X509Certificate2 certificate, byte[] data, IMechanism mechanism);

        byte[] Decrypt(PinType pinType, X509Certificate2 certificate, byte[] data, IMechanism mechanism);

        void UnblockPIN(PinType pinType, SecureString newPin, SecureString puk);
    }
}
