/*
 * Names the operation kinds a sync log can record; values are implicit from 0 in declaration
 * order, so inserting a member shifts every later value.
 */
namespace LORRIRIA.MukellefKontrol.Core.Enums
{
    /// <summary>
    /// Senkronizasyon islem tipleri.
    /// </summary>
    public enum SyncOperationType
    {
        DownloadGbList,
        DownloadPkList,
        CompareAndUpdate,
        CheckGibUser,
        ServiceStarted,
        ServiceStopped,
        FullSyncStarted,
        FullSyncCompleted,
        EmailSent,
        EmailFailed,
        UpdateCheckCompleted
    }
}
