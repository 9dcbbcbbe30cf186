/*
 * Holds a certificate's presence, validity window, subject and SHA-256 fingerprint along with
 * expiry flags; nothing here derives DaysUntilExpiry, ExpiresWithin30Days or IsExpired from
 * NotAfter, so whatever fills it must set them together.
 */
using System;
using CalneRel.Models.Database;
using CalneRel.Services;

namespace CalneRel.Services.Interfaces
{
    /// <summary>
    /// Certificate expiry status.
    /// </summary>
    public class CertificateStatus
    {
        public bool HasCertificate { get; set; }
        public DateTime? NotBefore { get; set; }
        public DateTime? NotAfter { get; set; }
        public int? DaysUntilExpiry { get; set; }
        public bool ExpiresWithin30Days { get; set; }
        public bool IsExpired { get; set; }
        public string? Subject { get; set; }
        public string? FingerprintSha256 { get; set; }
    }
}
