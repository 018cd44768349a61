/*
 * Pairs a revocation status with a level of assurance for a certificate.
 */
namespace Common.Models
{
    public class CertificateStatus
    {
        public RevocationStatus RevocationStatus { get; set; }

        public LevelOfAssuranceType LevelOfAssurance { get; set; }
    }
}
