using System;
using System.Collections.Generic;
using Newtonsoft.Json;

using Common.Models;

namespace CardMgmt.Models
{
    /// <summary>
    /// Model representing certificate.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This is used by <c>GetStatusResp</c> message. 
    /// </para>
    /// </remarks>
    public class CertificateInfo : JsonData<CertificateInfo>
    {
        public CertificateInfo()
        { }

        public CertificateInfo(X509TokenCertificate certificate, List<Attribute> attributes = null)
        {
            if (certificate == null)
                throw new ArgumentNullException("Cannot create CertificateInfo since no certificate is given.");

            Issuer = certificate.Issuer;
            Subject = certificate.Subject;
            SerialNumber = certificate.SerialNumber;
            CertificateData = certificate.RawData;
            ReadOnly = certificate.ReadOnly;
            Attributes = attributes;
        }

        /// <summary>
        /// Issuer of the certificate i.e. Common Name (CN) of the CA.
        /// </summary>
        [JsonProperty("issuer")]
        public string Issuer { get; set; }

        /// <summary>
        /// Certificate subject i.e. common name.
        /// </summary>
        [JsonProperty("subject")]
        public string Subject { get; set; }

        /// <summary>
        /// Certificate serial number.
        /// </summary>
        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Base64 encoded certificate data in DER format.
        /// </summary>
        [JsonProperty("certData")]
        public byte[] CertificateData { get; set; }

        /// <summary>
        /// Read-only flag for the certificate.
        /// </summary>
        [JsonProperty("readOnly")]
        public bool ReadOnly { get; set; }

        /// <summary>
        /// A JSON object containing additional attributes and related to the 
        /// certificate (i.e. key - value pair).
        /// </summary>
        [JsonProperty("attributes")]
        public List<Attribute> Attributes { get; set; }
    }
}
