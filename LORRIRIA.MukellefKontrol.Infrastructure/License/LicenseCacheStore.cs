/*
 * Keeps the last known license state in a local file so it can be read back without contacting the
 * license server. Save serializes the state to indented JSON, encrypts it with Windows DPAPI under
 * machine scope and writes it. Load reverses those steps, and Clear deletes the file. None of the
 * methods throws: failures are logged, and Load reports them as null. A missing file also gives
 * null, so callers cannot tell the two cases apart.
 */
using LORRIRIA.MukellefKontrol.Core.DTOs;
using Newtonsoft.Json;
using NLog;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LORRIRIA.MukellefKontrol.Infrastructure.License
{
    public class LicenseCacheStore
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        private readonly string _filePath;

        public LicenseCacheStore(string filePath = null)
        {
            // With no path given, the cache is license.cache in the application's base directory.
            _filePath = filePath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license.cache");
        }

        public CachedLicenseState Load()
        {
            if (!File.Exists(_filePath))
                return null;

            try
            {
                var encrypted = File.ReadAllBytes(_filePath);
                // Machine scope lets any account on the same computer decrypt the file. A copy
                // moved to another machine fails here and falls through to the catch, which
                // returns null.
                var bytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.LocalMachine);
                var json = Encoding.UTF8.GetString(bytes);
                return JsonConvert.DeserializeObject<CachedLicenseState>(json);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not load license cache from {FilePath}", _filePath);
                return null;
            }
        }

        public void Save(CachedLicenseState state)
        {
            try
            {
                var json = JsonConvert.SerializeObject(state, Formatting.Indented);
                var bytes = Encoding.UTF8.GetBytes(json);
                var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine);

                var dir = Path.GetDirectoryName(_filePath);
                // A missing parent folder is created first. An empty directory part means a bare
                // file name, which is written relative to the current directory.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                File.WriteAllBytes(_filePath, encrypted);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Could not save license cache to {FilePath}", _filePath);
            }
        }

        public void Clear()
        {
            try
            {
                if (File.Exists(_filePath))
                    File.Delete(_filePath);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not clear license cache at {FilePath}", _filePath);
            }
        }
    }
}
