using System.Collections.Generic;
using System.Threading.Tasks;
using LORRIRIA.MukellefKontrol.Core.DTOs;

namespace LORRIRIA.MukellefKontrol.Core.Interfaces
{
    public interface IEmailService
    {
        /// <summary>
        /// attachCsv adds a CSV of the rows in updates to the mail.
        /// </summary>
        Task<bool> SendSyncResultAsync(SyncResultDto result, List<CustomerMatchDto> updates, bool attachCsv);
        Task<bool> SendTestMailAsync();
    }
}
