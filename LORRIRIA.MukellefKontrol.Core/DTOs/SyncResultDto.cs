using System;

namespace LORRIRIA.MukellefKontrol.Core.DTOs
{
    /// <summary>
    /// Result of a full sync operation (download + compare + update).
    /// </summary>
    public class SyncResultDto
    {
        /// <summary>
        /// Success may be false while some rows were already updated.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>Total GIB records downloaded.</summary>
        public int TotalDownloaded { get; set; }

        /// <summary>Total rows updated.</summary>
        public int TotalUpdated { get; set; }

        /// <summary>Rows skipped.</summary>
        public int TotalSkipped { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Set in local time when the object is created, not when the sync finishes.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
    }
}
