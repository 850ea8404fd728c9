/*
 * Produces an identifier for the current machine once per process and keeps it in a static field,
 * so WMI is queried only on the first call. GetWmiValue returns an empty string for any failed or
 * empty query, so one missing hardware value still yields a hash rather than the fallback.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using NLog;

namespace LORRIRIA.MukellefKontrol.Infrastructure.License
{
    /// <summary>
    /// Makine benzersiz ID üretici.
    /// CPU ID + Motherboard Serial + BIOS Serial to SHA256.
    /// </summary>
    public static class MachineIdProvider
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Null until the first call has set either the hash or the fallback value.
        /// </summary>
        private static string _cached;

        public static string GetMachineId()
        {
            if (_cached != null)
                return _cached;

            try
            {
                var raw = new StringBuilder();

                raw.Append(GetWmiValue("Win32_Processor", "ProcessorId"));
                raw.Append("|");
                raw.Append(GetWmiValue("Win32_BaseBoard", "SerialNumber"));
                raw.Append("|");
                raw.Append(GetWmiValue("Win32_BIOS", "SerialNumber"));

                using (var sha256 = SHA256.Create())
                {
                    var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(raw.ToString()));
                    // The 32-byte SHA-256 digest becomes 64 uppercase hex characters once the
                    // dashes from BitConverter are removed.
                    _cached = BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not generate machine ID from WMI, using fallback");
                // Reached only when something outside GetWmiValue throws, because that method
                // catches its own errors.
                _cached = "UNKNOWN-" + Environment.MachineName;
            }

            return _cached;
        }

        private static string GetWmiValue(string wmiClass, string propertyName)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher($"SELECT {propertyName} FROM {wmiClass}"))
                {
                    // Returns the value of the first instance that is not blank; later instances,
                    // such as further processors, are ignored.
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        var value = obj[propertyName]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(value))
                            return value;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Trace(ex, "WMI query failed for {Class}.{Property}", wmiClass, propertyName);
            }

            return "";
        }
    }
}
