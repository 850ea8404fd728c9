using System.Collections.Generic;
using System.Threading.Tasks;
using LORRIRIA.MukellefKontrol.Core.DTOs;

namespace LORRIRIA.MukellefKontrol.Core.Interfaces
{
    /// <summary>
    /// Orchestrates the full pipeline: GIB download, compare, CLCARD update.
    /// </summary>
    public interface IMukellefSyncService
    {
        Task<SyncResultDto> DownloadAndStoreGibListAsync();

        Task<SyncResultDto> CompareAndUpdateClCardAsync();

        /// <summary>
        /// Runs the download and then the compare-and-update.
        /// </summary>
        Task<SyncResultDto> RunFullSyncAsync();

        /// <summary>
        /// Scan for new customers of the given firm.
        /// </summary>
        Task<SyncResultDto> CheckNewCustomersAsync(string firmaNo);

        /// <summary>Last comparison results.</summary>
        List<CustomerMatchDto> LastCompareResults { get; }
    }
}
