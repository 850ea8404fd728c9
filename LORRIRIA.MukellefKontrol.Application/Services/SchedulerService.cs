using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Timers;
using NLog;
using LORRIRIA.MukellefKontrol.Core.DTOs;
using LORRIRIA.MukellefKontrol.Core.Entities;
using LORRIRIA.MukellefKontrol.Core.Enums;
using LORRIRIA.MukellefKontrol.Core.Interfaces;

namespace LORRIRIA.MukellefKontrol.Application.Services
{
    /// <summary>
    /// Keeps a full sync running on a fixed hour interval by polling once a minute. It starts a
    /// sync once the clock reaches NextRunTime, then moves NextRunTime forward. Run times are
    /// written to the settings store so that a restart resumes the same schedule.
    /// </summary>
    public class SchedulerService : ISchedulerService
    {
        /// <summary>
        /// Settings keys for the schedule; their values are always text in DateFormat, written by
        /// PersistScheduleAsync or PersistNextRunTimeAsync and read by TryReadDateAsync.
        /// </summary>
        public const string KeyLastRunTime = "Scheduler.LastRunTime";
        public const string KeyNextRunTime = "Scheduler.NextRunTime";
        /// <summary>
        /// Has no fractional seconds, so a stored time comes back truncated to whole seconds; text
        /// in any other format reads back as null.
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly IMukellefSyncService _syncService;
        private readonly IEmailService _emailService;
        private readonly IConnectionManager _connectionManager;
        private readonly ISyncLogRepository _syncLogRepo;
        private readonly ISettingsRepository _settingsRepo;
        /// <summary>
        /// Created in StartAsync and disposed and nulled in StopAsync, so a stop followed by a
        /// start builds a new timer.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Volatile because timer ticks read these flags on thread-pool threads while StartAsync
        /// and StopAsync write them.
        /// </summary>
        private volatile bool _isRunning;
        private volatile bool _isSyncing; // overlap koruması — aynı anda iki sync çalışmasın

        // İlk tetikleme: uygulama açılışından ne kadar SONRA ilk senkronizasyon çalışsın
        // (NextRunTime saktıysa o tarih bunu override eder — yeniden açılışta drift olmaz).
        private static readonly TimeSpan StartGrace = TimeSpan.FromMinutes(2);

        // Heartbeat: timer bu sabit aralıkta tetiklenir, NextRunTime'a yaklaşınca sync başlar.
        private const double HeartbeatIntervalMs = 60_000; // 60 sn

        public bool IsRunning => _isRunning;
        public DateTime? LastRunTime { get; private set; }
        public DateTime? NextRunTime { get; private set; }
        public int IntervalHours { get; private set; }

        public SchedulerService(
            IMukellefSyncService syncService,
            IEmailService emailService,
            IConnectionManager connectionManager,
            ISyncLogRepository syncLogRepo,
            ISettingsRepository settingsRepo)
        {
            _syncService = syncService;
            _emailService = emailService;
            _connectionManager = connectionManager;
            _syncLogRepo = syncLogRepo;
            _settingsRepo = settingsRepo;
        }

        /// <summary>
        /// A second call while running returns at once and keeps the earlier interval. Example of
        /// the choice below: at 10:00 with a saved next run of 10:01, that is not after 10:02, so
        /// 10:02 is used; a saved 15:00 is kept.
        /// </summary>
        public async Task StartAsync(int intervalHours = 6)
        {
            if (_isRunning) return;
            IntervalHours = intervalHours;

            // Settings DB'den son/yaklaşan çalışma zamanını oku (uygulama kapanıp açılsa bile devam et).
            LastRunTime = await TryReadDateAsync(KeyLastRunTime);
            // Null when the key is missing, empty or unparsable, or when the read throws; the
            // start grace is then used.
            var savedNext = await TryReadDateAsync(KeyNextRunTime);
            var now = DateTime.Now;
            // Saklı NextRunTime geçmişse: şu anki zamandan StartGrace sonraya sar.
            // Saklı NextRunTime gelecekte ise: onu kullan (drift olmaz).
            NextRunTime = savedNext.HasValue && savedNext.Value > now.Add(StartGrace)
                ? savedNext.Value
                : now.Add(StartGrace);

            // Only the next run time is written here; the loaded LastRunTime stays as it is in the
            // store.
            await PersistNextRunTimeAsync(NextRunTime.Value);

            // Sabit 60 sn heartbeat: NextRunTime'a gelince sync tetiklenir.
            _timer = new Timer(HeartbeatIntervalMs);
            // Each tick runs on a thread-pool thread, and OnHeartbeatAsync decides whether the
            // tick does any work.
            _timer.Elapsed += async (s, e) => await OnHeartbeatAsync();
            _timer.AutoReset = true;
            _timer.Start();

            _isRunning = true;

            Logger.Info("Scheduler başlatıldı (heartbeat 60sn). Aralık: {Hours} saat, sıradaki çalışma: {Next}",
                intervalHours, NextRunTime?.ToString("dd.MM.yyyy HH:mm"));
        }

        public Task StartAsync() => StartAsync(6);

        /// <summary>
        /// Only stops future ticks; a sync already in ExecuteSyncAsync continues to the end and
        /// still persists its times.
        /// </summary>
        public Task StopAsync()
        {
            if (!_isRunning) return Task.CompletedTask;

            _timer?.Stop();
            _timer?.Dispose();
            _timer = null;
            _isRunning = false;

            Logger.Info("Scheduler durduruldu.");
            return Task.CompletedTask;
        }

        /// <summary>
        /// A sync starts on the first tick at or after NextRunTime, so it can begin up to one
        /// heartbeat (60 s) late.
        /// </summary>
        private async Task OnHeartbeatAsync()
        {
            if (!_isRunning) return;
            if (_isSyncing) return; // bir önceki bitmedi — bu tick atlanır
            if (!NextRunTime.HasValue) return;
            if (DateTime.Now < NextRunTime.Value) return;

            await ExecuteSyncAsync();
        }

        private async Task ExecuteSyncAsync()
        {
            // This repeats the flag check that OnHeartbeatAsync already made and logs the skip.
            if (_isSyncing)
            {
                Logger.Warn("Önceki senkronizasyon henüz bitmedi, atlanıyor.");
                return;
            }
            _isSyncing = true;
            try
            {
                // Logged with Completed status so WriteLogAsync stamps CompletedAt for this marker
                // entry.
                await WriteLogAsync(SyncOperationType.FullSyncStarted, SyncStatus.Completed,
                    $"Otomatik tam senkronizasyon başladı. Aralık: {IntervalHours} saat.");

                Logger.Info("Otomatik senkronizasyon başlıyor...");
                var result = await _syncService.RunFullSyncAsync();

                LastRunTime = DateTime.Now;
                // Measured from when the sync finishes, not from the planned time, so sync
                // duration shifts the schedule: with a 6-hour interval and a finish at 12:30, the
                // next run is 18:30.
                NextRunTime = DateTime.Now.AddHours(IntervalHours);
                await PersistScheduleAsync();

                await WriteLogAsync(SyncOperationType.FullSyncCompleted,
                    result.Success ? SyncStatus.Completed : SyncStatus.Failed,
                    result.Message);

                Logger.Info("Otomatik senkronizasyon tamamlandı: {Message}", result.Message);

                // E-posta bildirimi
                await SendNotificationAsync(result);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Otomatik senkronizasyon hatası.");

                // The schedule also moves forward on failure; otherwise NextRunTime would stay in
                // the past and every heartbeat would retry the sync.
                LastRunTime = DateTime.Now;
                NextRunTime = DateTime.Now.AddHours(IntervalHours);
                await PersistScheduleAsync();

                await WriteLogAsync(SyncOperationType.FullSyncCompleted, SyncStatus.Failed, "HATA: " + ex.Message);

                // Wraps the exception as a failed result so the notification path is the same as
                // for a normal result.
                var errorResult = new SyncResultDto { Success = false, Message = ex.Message };
                await SendNotificationAsync(errorResult);
            }
            finally
            {
                // Cleared in finally so a thrown sync cannot block all later ticks.
                _isSyncing = false;
            }
        }

        /// <summary>
        /// Catches its own errors, so a mail problem never reaches ExecuteSyncAsync; every outcome
        /// is recorded as a SyncLog entry.
        /// </summary>
        private async Task SendNotificationAsync(SyncResultDto result)
        {
            try
            {
                var settings = _connectionManager.Load();
                // Missing settings count as notifications being turned off.
                if (settings == null || !settings.EmailNotificationEnabled)
                {
                    await WriteLogAsync(SyncOperationType.EmailSent, SyncStatus.Completed,
                        "E-posta bildirimi devre dışı (ayarlardan aktif edilmemiş).");
                    return;
                }

                // Whatever compare results the sync service currently holds; on the exception path
                // these may not belong to this run.
                var compareResults = _syncService.LastCompareResults;
                await _emailService.SendSyncResultAsync(result, compareResults, settings.EmailAttachCsvReport);

                await WriteLogAsync(SyncOperationType.EmailSent, SyncStatus.Completed,
                    "E-posta gönderildi: " + settings.SmtpToAddresses);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "E-posta bildirimi gönderilemedi.");
                await WriteLogAsync(SyncOperationType.EmailFailed, SyncStatus.Failed,
                    "E-posta gönderilemedi: " + ex.Message);
            }
        }

        /// <summary>
        /// Logging must never break a sync or a notification, so failures to insert are only
        /// written to NLog. CompletedAt stays null only for the Pending status.
        /// </summary>
        private async Task WriteLogAsync(SyncOperationType opType, SyncStatus status, string details)
        {
            try
            {
                await _syncLogRepo.InsertAsync(new SyncLog
                {
                    OperationType = opType,
                    Status = status,
                    StartedAt = DateTime.Now,
                    CompletedAt = status == SyncStatus.Pending ? (DateTime?)null : DateTime.Now,
                    Details = details
                });
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "SyncLog DB'ye yazılamadı: {Details}", details);
            }
        }

        // ─── Settings · zaman persistansı (uygulama kapanıp açılınca devam) ───

        private async Task<DateTime?> TryReadDateAsync(string key)
        {
            // Reads one schedule key and returns null instead of throwing, so StartAsync can
            // always fall back to the start grace.
            try
            {
                var value = await _settingsRepo.GetValueAsync(key);
                if (string.IsNullOrEmpty(value)) return null;
                // Uses the exact format with the invariant culture, matching the writers, so the
                // stored text does not depend on machine locale settings.
                return DateTime.TryParseExact(value, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed)
                    ? parsed
                    : (DateTime?)null;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Schedule key '{Key}' okunamadı.", key);
                return null;
            }
        }

        /// <summary>
        /// Both writes share one try block, so if the LastRunTime write throws, NextRunTime is not
        /// written either.
        /// </summary>
        private async Task PersistScheduleAsync()
        {
            try
            {
                if (LastRunTime.HasValue)
                    await _settingsRepo.SetValueAsync(KeyLastRunTime,
                        LastRunTime.Value.ToString(DateFormat, CultureInfo.InvariantCulture));
                if (NextRunTime.HasValue)
                    await _settingsRepo.SetValueAsync(KeyNextRunTime,
                        NextRunTime.Value.ToString(DateFormat, CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Schedule zamanları DB'ye yazılamadı.");
            }
        }

        /// <summary>
        /// Writes only the next run time; StartAsync calls it right after choosing that time, so a
        /// restart finds the rolled-forward value.
        /// </summary>
        private async Task PersistNextRunTimeAsync(DateTime next)
        {
            try
            {
                await _settingsRepo.SetValueAsync(KeyNextRunTime,
                    next.ToString(DateFormat, CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "NextRunTime DB'ye yazılamadı.");
            }
        }
    }
}
