/*
 * Groups the license key, machine ID, product code and app version into one request object.
 */
namespace LORRIRIA.MukellefKontrol.Core.DTOs
{
    public class LicenseValidationRequest
    {
        public string LicenseKey { get; set; }
        public string MachineId { get; set; }
        public string ProductCode { get; set; }
        public string AppVersion { get; set; }
    }
}
