/*
 * Defines two license result shapes: a raw response with a validity flag and string status, and a
 * result keyed on the LicenseStatus enum whose IsLicensed and IsOfflineGrace flags are computed
 * from Status.
 */
using System;

namespace LORRIRIA.MukellefKontrol.Core.DTOs
{
    public class LicenseValidationResponse
    {
        public bool IsValid { get; set; }
        public string Status { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public int RemainingDays { get; set; }
        public string CustomerName { get; set; }
        public string Message { get; set; }
    }

    public class LicenseValidationResult
    {
        public Enums.LicenseStatus Status { get; set; }
        /// <summary>
        /// Valid and OfflineGrace both count as licensed; every other status, OfflineExpired
        /// included, gives false.
        /// </summary>
        public bool IsLicensed => Status == Enums.LicenseStatus.Valid || Status == Enums.LicenseStatus.OfflineGrace;
        public DateTime? ExpiresAt { get; set; }
        public int RemainingDays { get; set; }
        public string CustomerName { get; set; }
        public string Message { get; set; }
        public bool IsOfflineGrace => Status == Enums.LicenseStatus.OfflineGrace;
        public int GraceRemainingDays { get; set; }
    }
}
