using System;

namespace LORRIRIA.MukellefKontrol.Core.DTOs
{
    /// <summary>
    /// Lisans sunucusuna gonderilen periyodik heartbeat istegi.
    /// </summary>
    public class LicenseHeartbeatRequest
    {
        /// <summary>Lisans anahtari.</summary>
        public string LicenseKey { get; set; }

        /// <summary>Makine ID.</summary>
        public string MachineId { get; set; }

        /// <summary>Urun kodu.</summary>
        public string ProductCode { get; set; }

        /// <summary>Uygulama versiyonu.</summary>
        public string AppVersion { get; set; }

        /// <summary>Heartbeat zamani.</summary>
        public DateTime Timestamp { get; set; }
    }
}
