using System;

namespace LORRIRIA.MukellefKontrol.Core.DTOs
{
    /// <summary>
    /// Lisans sunucusundan donen heartbeat yaniti.
    /// </summary>
    public class LicenseHeartbeatResponse
    {
        /// <summary>Sunucu heartbeat'i kabul etti mi?</summary>
        public bool Acknowledged { get; set; }

        /// <summary>Geri gonderilen sunucu zamani.</summary>
        public DateTime ServerTime { get; set; }
    }
}
