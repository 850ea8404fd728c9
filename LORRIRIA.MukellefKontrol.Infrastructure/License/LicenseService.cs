/*
 * Decides whether the application is licensed. ValidateAsync reads the license key from the saved
 * connection settings and asks the license API client; on a valid answer it saves a snapshot to
 * LicenseCacheStore. When the server cannot be reached or returns nothing, CheckOfflineGrace
 * accepts that snapshot for a fixed number of days after the last successful check. Every
 * validation path stores its result in _currentState, which GetCachedState returns without a
 * network call. ActivateAsync saves a new key and revalidates, and a timer can send periodic
 * heartbeats with the same key and machine ID.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using LORRIRIA.MukellefKontrol.Core.DTOs;
using LORRIRIA.MukellefKontrol.Core.Enums;
using LORRIRIA.MukellefKontrol.Core.Interfaces;
using NLog;

namespace LORRIRIA.MukellefKontrol.Infrastructure.License
{
    /// <summary>
    /// Lisans servisi — CRM API ile iletişim kurar.
    /// Online doğrulama + offline grace period yönetimi.
    /// </summary>
    public class LicenseService : ILicenseService
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private readonly IConnectionManager _connectionManager;
        /// <summary>
        /// Null when no base URL was configured. ValidateAsync and SendHeartbeatAsync both check
        /// this before making any network call.
        /// </summary>
        private readonly LicenseApiClient _apiClient;
        private readonly LicenseCacheStore _cacheStore;
        private readonly string _productCode;
        /// <summary>
        /// Number of days a cached valid result is accepted while offline, counted from its
        /// LastValidatedAt.
        /// </summary>
        private readonly int _gracePeriodDays;
        private readonly string _machineId;

        private System.Timers.Timer _heartbeatTimer;
        /// <summary>
        /// Result of the last validation path that ran. It is null until ValidateAsync, or the
        /// offline fallback it calls, has run.
        /// </summary>
        private LicenseValidationResult _currentState;

        public LicenseService(
            IConnectionManager connectionManager,
            string crmBaseUrl,
            string productCode = "MUKELLEF_KONTROL",
            int gracePeriodDays = 7)
        {
            _connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
            _productCode = productCode;
            _gracePeriodDays = gracePeriodDays;
            // Computed once here and then sent in every validation and heartbeat request. It is
            // also stored in the cache.
            _machineId = MachineIdProvider.GetMachineId();
            _apiClient = !string.IsNullOrWhiteSpace(crmBaseUrl)
                ? new LicenseApiClient(crmBaseUrl) : null;
            _cacheStore = new LicenseCacheStore(null);
        }

        /// <summary>
        /// Settings are reloaded on every call, so a key saved by ActivateAsync is picked up. A
        /// missing key or a missing API client ends with NotFound without looking at the offline
        /// cache.
        /// </summary>
        public async Task<LicenseValidationResult> ValidateAsync()
        {
            // Lisans key'i connection ayarlarından al
            var settings = _connectionManager.Load();
            var licenseKey = settings?.LicenseKey;

            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                _currentState = new LicenseValidationResult
                {
                    Status = LicenseStatus.NotFound,
                    Message = "Lisans anahtarı bulunamadı."
                };
                return _currentState;
            }

            if (_apiClient == null)
            {
                _currentState = new LicenseValidationResult
                {
                    Status = LicenseStatus.NotFound,
                    Message = "CRM API adresi yapılandırılmamış."
                };
                return _currentState;
            }

            // Online doğrulama
            try
            {
                var appVersion = GetAppVersion();
                var request = new LicenseValidationRequest
                {
                    LicenseKey = licenseKey,
                    MachineId = _machineId,
                    ProductCode = _productCode,
                    AppVersion = appVersion
                };

                var response = await _apiClient.ValidateAsync(request);

                // A null response is not treated as an error; it falls through to the offline
                // cache in the same way an exception does.
                if (response != null)
                {
                    _currentState = MapResponse(response);

                    // Başarılı doğrulama — cache'e kaydet
                    if (response.IsValid)
                    {
                        // Only valid answers are cached, and LastValidatedAt starts the grace
                        // window. An Expired or Revoked answer still becomes the current state but
                        // leaves any earlier snapshot unchanged.
                        _cacheStore.Save(new CachedLicenseState
                        {
                            IsValid = true,
                            Status = response.Status,
                            ExpiresAt = response.ExpiresAt,
                            RemainingDays = response.RemainingDays,
                            CustomerName = response.CustomerName,
                            LastValidatedAt = DateTime.UtcNow,
                            LicenseKey = licenseKey,
                            MachineId = _machineId
                        });
                    }

                    Logger.Info("License validated: {Status}, {Days} days remaining",
                        _currentState.Status, _currentState.RemainingDays);

                    return _currentState;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not reach license server, checking offline cache");
            }

            // Offline fallback
            return CheckOfflineGrace(licenseKey);
        }

        /// <summary>
        /// An empty key returns NotFound without saving anything or changing _currentState.
        /// Otherwise the trimmed key is written to the settings before validation, because
        /// ValidateAsync reads the key from there.
        /// </summary>
        public async Task<LicenseValidationResult> ActivateAsync(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return new LicenseValidationResult
                {
                    Status = LicenseStatus.NotFound,
                    Message = "Lisans anahtarı boş olamaz."
                };
            }

            var settings = _connectionManager.Load() ?? new ConnectionSettings();
            settings.LicenseKey = licenseKey.Trim();
            _connectionManager.Save(settings);

            // Yeni key ile doğrula
            _cacheStore.Clear();
            // The cache was cleared just above, so if the server cannot be reached the new key
            // gets OfflineExpired instead of offline grace.
            return await ValidateAsync();
        }

        /// <summary>
        /// Returns true only when the server explicitly acknowledges. A missing client, a missing
        /// key, a null response or any exception all give false.
        /// </summary>
        public async Task<bool> SendHeartbeatAsync()
        {
            if (_apiClient == null) return false;

            try
            {
                var settings = _connectionManager.Load();
                if (string.IsNullOrWhiteSpace(settings?.LicenseKey)) return false;

                var request = new LicenseHeartbeatRequest
                {
                    LicenseKey = settings.LicenseKey,
                    MachineId = _machineId,
                    ProductCode = _productCode,
                    AppVersion = GetAppVersion(),
                    Timestamp = DateTime.UtcNow
                };

                var response = await _apiClient.HeartbeatAsync(request);
                return response?.Acknowledged == true;
            }
            catch (Exception ex)
            {
                Logger.Trace(ex, "Heartbeat failed");
                return false;
            }
        }

        /// <summary>
        /// Stopping first means a second call replaces the timer instead of leaving two running.
        /// The interval is minutes times 60,000 ms, so the default 5 gives 300,000 ms. Zero or
        /// negative values make the Timer constructor throw ArgumentException, and values above
        /// 35,791 overflow the int multiplication.
        /// </summary>
        public void StartHeartbeat(int intervalMinutes = 5)
        {
            StopHeartbeat();

            _heartbeatTimer = new System.Timers.Timer(intervalMinutes * 60 * 1000);
            // Elapsed runs as an async void handler on a thread-pool thread, so any exception must
            // be caught here; an uncaught one would end the process.
            _heartbeatTimer.Elapsed += async (s, e) =>
            {
                try { await SendHeartbeatAsync(); }
                catch (Exception ex) { Logger.Trace(ex, "Heartbeat timer error"); }
            };
            _heartbeatTimer.AutoReset = true;
            _heartbeatTimer.Start();

            Logger.Info("License heartbeat started (every {Minutes} min)", intervalMinutes);
        }

        public void StopHeartbeat()
        {
            if (_heartbeatTimer != null)
            {
                _heartbeatTimer.Stop();
                _heartbeatTimer.Dispose();
                _heartbeatTimer = null;
            }
        }

        /// <summary>
        /// Returns the in-memory result of the last validation, not the disk cache. Before any
        /// validation it returns a new NotFound result each time.
        /// </summary>
        public LicenseValidationResult GetCachedState()
        {
            return _currentState ?? new LicenseValidationResult
            {
                Status = LicenseStatus.NotFound,
                Message = "Lisans henüz doğrulanmadı."
            };
        }

        #region Private Methods

        private LicenseValidationResult CheckOfflineGrace(string licenseKey)
        {
            var cached = _cacheStore.Load();

            // The snapshot counts only if it was valid and belongs to the key now in the settings.
            // A snapshot saved for an earlier key gives OfflineExpired.
            if (cached == null || cached.LicenseKey != licenseKey || !cached.IsValid)
            {
                _currentState = new LicenseValidationResult
                {
                    Status = LicenseStatus.OfflineExpired,
                    Message = "Sunucuya ulaşılamıyor ve geçerli önbellek bulunamadı."
                };
                return _currentState;
            }

            var daysSinceLastValidation = (DateTime.UtcNow - cached.LastValidatedAt).TotalDays;

            if (daysSinceLastValidation <= _gracePeriodDays)
            {
                // With the default 7 days, a last validation 2.5 days ago gives 7 - 2.5 = 4.5,
                // which rounds up to 5 days remaining. At exactly 7.0 days the check above still
                // passes and the result is 0.
                var graceRemaining = (int)Math.Ceiling(_gracePeriodDays - daysSinceLastValidation);
                _currentState = new LicenseValidationResult
                {
                    Status = LicenseStatus.OfflineGrace,
                    ExpiresAt = cached.ExpiresAt,
                    RemainingDays = cached.RemainingDays,
                    CustomerName = cached.CustomerName,
                    GraceRemainingDays = graceRemaining,
                    Message = $"Çevrimdışı mod: {graceRemaining} gün kaldı."
                };

                Logger.Info("Offline grace active: {Days} days remaining", graceRemaining);
            }
            else
            {
                _currentState = new LicenseValidationResult
                {
                    Status = LicenseStatus.OfflineExpired,
                    Message = "Çevrimdışı süre doldu. Lütfen internet bağlantınızı kontrol edin."
                };

                Logger.Warn("Offline grace period expired");
            }

            return _currentState;
        }

        private LicenseValidationResult MapResponse(LicenseValidationResponse response)
        {
            var status = LicenseStatus.NotFound;
            // The status is upper-cased first, so "active" and "Active" both map to Valid. A null
            // or unrecognised status stays NotFound.
            switch (response.Status?.ToUpperInvariant())
            {
                case "ACTIVE": status = LicenseStatus.Valid; break;
                case "EXPIRED": status = LicenseStatus.Expired; break;
                case "REVOKED": status = LicenseStatus.Revoked; break;
                case "MACHINEMISMATCH": status = LicenseStatus.MachineMismatch; break;
                case "NOTFOUND": status = LicenseStatus.NotFound; break;
            }

            // The server's message is used when present; GetDefaultMessage fills in only when it
            // is null.
            return new LicenseValidationResult
            {
                Status = status,
                ExpiresAt = response.ExpiresAt,
                RemainingDays = response.RemainingDays,
                CustomerName = response.CustomerName,
                Message = response.Message ?? GetDefaultMessage(status)
            };
        }

        /// <summary>
        /// Statuses not listed here, such as OfflineGrace or OfflineExpired, get the unknown-status
        /// text.
        /// </summary>
        private string GetDefaultMessage(LicenseStatus status)
        {
            switch (status)
            {
                case LicenseStatus.Valid: return "Lisans geçerli.";
                case LicenseStatus.Expired: return "Lisans süresi dolmuş.";
                case LicenseStatus.Revoked: return "Lisans iptal edilmiş.";
                case LicenseStatus.MachineMismatch: return "Lisans başka bir makineye kayıtlı.";
                case LicenseStatus.NotFound: return "Lisans bulunamadı.";
                default: return "Bilinmeyen lisans durumu.";
            }
        }

        /// <summary>
        /// Looks for version.txt in the application base directory, then goes up to three levels
        /// toward the root with GetDirectoryName, stopping early at the root. Any I/O error, or no
        /// file found, gives "1.0.0".
        /// </summary>
        private string GetAppVersion()
        {
            try
            {
                // Yerel version.txt
                var localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.txt");
                if (File.Exists(localPath))
                    return File.ReadAllText(localPath).Trim();

                // Parent directory'ler
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                for (int i = 0; i < 3; i++)
                {
                    baseDir = Path.GetDirectoryName(baseDir);
                    if (baseDir == null) break;
                    var path = Path.Combine(baseDir, "version.txt");
                    if (File.Exists(path))
                        return File.ReadAllText(path).Trim();
                }
            }
            catch { }

            return "1.0.0";
        }

        #endregion
    }
}
