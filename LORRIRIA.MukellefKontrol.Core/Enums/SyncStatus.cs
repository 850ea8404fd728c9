namespace LORRIRIA.MukellefKontrol.Core.Enums
{
    /// <summary>
    /// Senkronizasyon islem sonuc durumu.
    /// </summary>
    public enum SyncStatus
    {
        /// <summary>
        /// The numeric values are persisted, so do not reorder members.
        /// </summary>
        Pending,
        InProgress,
        Completed,
        Failed
    }
}
