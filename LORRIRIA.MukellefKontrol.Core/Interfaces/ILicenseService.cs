/*
 * Declares license handling: validation, activation with a key, a single heartbeat reporting
 * success, a repeating heartbeat whose interval defaults to 5 minutes, and reading the cached
 * result.
 */
using System.Threading.Tasks;
using LORRIRIA.MukellefKontrol.Core.DTOs;

namespace LORRIRIA.MukellefKontrol.Core.Interfaces
{
    /// <summary>
    /// Lisans dogrulama servisi.
    /// </summary>
    public interface ILicenseService
    {
        Task<LicenseValidationResult> ValidateAsync();
        Task<LicenseValidationResult> ActivateAsync(string licenseKey);
        Task<bool> SendHeartbeatAsync();
        void StartHeartbeat(int intervalMinutes = 5);
        void StopHeartbeat();
        LicenseValidationResult GetCachedState();
    }
}
