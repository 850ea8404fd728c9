/*
 * Keeps the SQL, eLogo and FTP connection settings in a file encrypted with Windows DPAPI at
 * machine scope, and builds SQL connections from them. Load decrypts and deserializes the file
 * once and caches the result in _cached. Save writes the file and replaces the cache, and
 * ClearCache makes the next Load read the disk again. CreateConnection and both test methods go
 * through Load, so they see whatever is cached. Load turns a missing or unreadable file into an
 * empty ConnectionSettings, while Save lets its errors reach the caller.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using LORRIRIA.MukellefKontrol.Core.DTOs;
using LORRIRIA.MukellefKontrol.Core.Interfaces;
using LORRIRIA.MukellefKontrol.Infrastructure.ELogo;
using Newtonsoft.Json;
using NLog;

namespace LORRIRIA.MukellefKontrol.Infrastructure.Security
{
    public class DpapiConnectionStore : IConnectionManager
    {
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly string _filePath;
        /// <summary>
        /// Settings from the last successful Load or Save; null until then and after ClearCache.
        /// </summary>
        private ConnectionSettings _cached;

        public DpapiConnectionStore(string filePath = null)
        {
            // Without a path, the file lives next to the executable as connection.dat.
            _filePath = filePath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "connection.dat");
        }

        /// <summary>
        /// Returns a new, unopened SqlConnection using SQL Server authentication, which the caller
        /// opens and disposes. MARS lets several readers be open on it at once, and opening gives
        /// up after 15 seconds.
        /// </summary>
        public IDbConnection CreateConnection()
        {
            var settings = Load();
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = settings.SqlServer,
                InitialCatalog = settings.SqlDatabase,
                UserID = settings.SqlUsername,
                Password = settings.SqlPassword,
                MultipleActiveResultSets = true,
                ConnectTimeout = 15
            };
            return new SqlConnection(builder.ConnectionString);
        }

        public ConnectionSettings Load()
        {
            // While a value is cached the file is not read, so later changes to the file on disk
            // go unseen until ClearCache.
            if (_cached != null) return _cached;

            // The empty object returned here is not cached, so each later call checks for the file
            // again.
            if (!File.Exists(_filePath))
                return new ConnectionSettings();

            try
            {
                var encrypted = File.ReadAllBytes(_filePath);
                // LocalMachine scope lets any account on this computer decrypt the file, but a
                // copy taken to another machine fails here and ends in the catch below.
                var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.LocalMachine);
                var json = Encoding.UTF8.GetString(decrypted);
                _cached = JsonConvert.DeserializeObject<ConnectionSettings>(json);
                // A JSON body of null deserializes to null; _cached then stays null and an empty
                // object is returned.
                return _cached ?? new ConnectionSettings();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to load connection settings from {FilePath}", _filePath);
                return new ConnectionSettings();
            }
        }

        /// <summary>
        /// The file is written before the cache is updated, so if serialization, encryption or the
        /// write throws, the exception reaches the caller and the previous settings stay cached.
        /// </summary>
        public void Save(ConnectionSettings settings)
        {
            var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
            var data = Encoding.UTF8.GetBytes(json);
            var encrypted = ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine);
            // A bare file name has no directory part, so creation is skipped.
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllBytes(_filePath, encrypted);
            _cached = settings;
            Logger.Info("Connection settings saved to {FilePath}", _filePath);
        }

        public async Task<bool> TestSqlConnectionAsync()
        {
            try
            {
                // CreateConnection is typed as IDbConnection, so the cast gives access to the
                // async open and command calls.
                using (var conn = (SqlConnection)CreateConnection())
                {
                    await conn.OpenAsync();
                    using (var cmd = conn.CreateCommand())
                    {
                        // A trivial query makes a real round trip, so a connection that opens but
                        // cannot run commands is still caught.
                        cmd.CommandText = "SELECT 1";
                        await cmd.ExecuteScalarAsync();
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "SQL connection test failed");
                return false;
            }
        }

        /// <summary>
        /// Returns false without any network call when the endpoint, username or password is blank.
        /// Otherwise success means both login and logout completed, and an exception from either is
        /// logged and reported as false.
        /// </summary>
        public async Task<bool> TestELogoConnectionAsync()
        {
            try
            {
                var settings = Load();
                if (string.IsNullOrWhiteSpace(settings.ELogoEndpoint) ||
                    string.IsNullOrWhiteSpace(settings.ELogoUsername) ||
                    string.IsNullOrWhiteSpace(settings.ELogoPassword))
                    return false;

                var client = new ELogoClient(settings.ELogoEndpoint);
                var session = await client.LoginAsync(settings.ELogoUsername, settings.ELogoPassword);
                await client.LogoutAsync(session);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "eLogo connection test failed");
                return false;
            }
        }

        /// <summary>
        /// The next Load decrypts the file again.
        /// </summary>
        public void ClearCache()
        {
            _cached = null;
        }
    }
}
