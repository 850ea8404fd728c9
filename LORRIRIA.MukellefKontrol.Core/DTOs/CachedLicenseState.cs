using System;

namespace LORRIRIA.MukellefKontrol.Core.DTOs
{
    /// <summary>
    /// Lokal olarak saklanan lisans durumu (offline icin).
    /// </summary>
    public class CachedLicenseState
    {
        /// <summary>
        /// Copy of the last server answer, used to decide licensing while offline.
        /// </summary>
        public bool IsValid { get; set; }
        public string Status { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public int RemainingDays { get; set; }
        public string CustomerName { get; set; }
        /// <summary>
        /// The offline grace period is measured from this time.
        /// </summary>
        public DateTime LastValidatedAt { get; set; }

        /// <summary>Lisans anahtari.</summary>
        public string LicenseKey { get; set; }

        /// <summary>Makine ID.</summary>
        public string MachineId { get; set; }
    }
}
