using System.Collections.Generic;
using System.Threading.Tasks;
using LORRIRIA.MukellefKontrol.Core.DTOs;

namespace LORRIRIA.MukellefKontrol.Core.Interfaces
{
    public interface IEmailService
    {
        /// <summary>
        /// attachReport adds an xlsx sheet of the rows in updates to the mail.
        /// </summary>
        Task<bool> SendSyncResultAsync(SyncResultDto result, List<CustomerMatchDto> updates, bool attachReport);
        Task<bool> SendTestMailAsync();
    }
}
