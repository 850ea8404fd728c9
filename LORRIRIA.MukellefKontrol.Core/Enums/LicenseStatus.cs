namespace LORRIRIA.MukellefKontrol.Core.Enums
{
    /// <summary>
    /// Lisans dogrulama sonucu durumlari.
    /// </summary>
    public enum LicenseStatus
    {
        /// <summary>
        /// Only Valid and OfflineGrace count as licensed.
        /// </summary>
        Valid,
        Expired,
        Revoked,
        MachineMismatch,
        NotFound,
        OfflineGrace,
        OfflineExpired
    }
}
