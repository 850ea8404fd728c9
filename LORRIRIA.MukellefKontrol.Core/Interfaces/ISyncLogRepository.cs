using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LORRIRIA.MukellefKontrol.Core.Entities;
using LORRIRIA.MukellefKontrol.Core.Enums;

namespace LORRIRIA.MukellefKontrol.Core.Interfaces
{
    public interface ISyncLogRepository
    {
        Task<long> InsertAsync(SyncLog log);
        Task UpdateAsync(SyncLog log);
        Task<IEnumerable<SyncLog>> GetRecentAsync(int count);

        /// <summary>
        /// Returns CompletedAt of the latest completed sync.
        /// </summary>
        Task<DateTime?> GetLastCompletedSyncTimeAsync();

        /// <summary>True if any sync log is still in InProgress state.</summary>
        Task<bool> HasInProgressSyncAsync();

        /// <summary>Marks stale InProgress entries as Failed.</summary>
        Task CleanupStaleInProgressAsync();

        /// <summary>
        /// Returns the most recent sync log regardless of status.
        /// </summary>
        Task<SyncLog> GetLatestLogAsync();

        /// <summary>Returns the time of the latest sync attempt.</summary>
        Task<DateTime?> GetLastSyncAttemptTimeAsync();
    }
}
