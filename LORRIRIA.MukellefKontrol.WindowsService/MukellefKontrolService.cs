/*
 * Runs the taxpayer sync as a Windows service. OnStart hands initialization to a background task
 * so the service control manager gets control back at once. Initialization loads settings from
 * connection.dat in the parent of the executable's folder, builds the e-Logo client, repositories,
 * sync, mail and scheduler services over one shared connection store, and starts the scheduler. A
 * timer then checks for updates at the next 02:00 local time and every 24 hours after, applying
 * them into that same parent folder. Start, stop and update outcomes are written as sync log
 * records, and OnStop shuts down the timer first, then the scheduler.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using NLog;
using LORRIRIA.MukellefKontrol.Core.Constants;
using LORRIRIA.MukellefKontrol.Core.Entities;
using LORRIRIA.MukellefKontrol.Infrastructure.Security;
using LORRIRIA.MukellefKontrol.Infrastructure.ELogo;
using LORRIRIA.MukellefKontrol.Infrastructure.Data;
using LORRIRIA.MukellefKontrol.Infrastructure.Mail;
using LORRIRIA.MukellefKontrol.Application.Services;

namespace LORRIRIA.MukellefKontrol.WindowsService
{
    /// <summary>
    /// Windows Service — Logo ERP mükellef sync arka plan servisi.
    /// 
    /// Yapılandırma: connection.dat üzerinden alınır.
    /// Zamanlama: Ayarlarda belirtilen saat aralığına göre çalışır.
    /// 
    /// Servis kurulumu:
    ///   sc create EDevletKontrol binPath="LORRIRIA.MukellefKontrol.WindowsService.exe" start=auto displayname="E-Devlet Kontrol"
    /// </summary>
    public class MukellefKontrolService : ServiceBase
    {
        /// <summary>
        /// Null until InitializeAsync reaches its creation, so OnStop must tolerate a missing
        /// scheduler.
        /// </summary>
        private SchedulerService _scheduler;
        /// <summary>
        /// Kept as a field because WriteUpdateLogAsync and OnStop write to it after initialization
        /// has returned.
        /// </summary>
        private SyncLogRepository _syncLogRepo;
        private static readonly NLog.ILogger Logger = NLog.LogManager.GetCurrentClassLogger();

        private LORRIRIA.MukellefKontrol.Infrastructure.Update.FtpUpdateService _updateService;
        private System.Timers.Timer _updateCheckTimer;
        /// <summary>
        /// Parent of the executable's folder, computed once in InitializeAsync; both connection.dat
        /// and update files use it.
        /// </summary>
        private string _appRootDirectory;

        public MukellefKontrolService()
        {
            ServiceName = AppConstants.ServiceName;
            CanStop = true;
            // Pause is off, so the service only ever starts or stops; AutoLog has ServiceBase
            // record those events in the Windows event log.
            CanPauseAndContinue = false;
            AutoLog = true;
        }

        protected override void OnStart(string[] args)
        {
            // The task started below is not awaited: InitializeAsync catches its own exceptions
            // and calls Stop, so failures surface in the log rather than in OnStart.
            Logger.Info("E-Devlet Kontrol servisi başlatılıyor...");

            // Non-blocking başlatma: SCM'nin 30sn timeout'una takılmamak için
            System.Threading.Tasks.Task.Run(async () => await InitializeAsync());
        }

        private async System.Threading.Tasks.Task InitializeAsync()
        {
            try
            {
                // Config yukarı gitme kodu
                _appRootDirectory = Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/'));
                // The line above trims the trailing separator first, otherwise GetDirectoryName
                // would return the base folder itself; for example "C:\App\Service\" becomes
                // "C:\App\Service" and then "C:\App", so the file is read from
                // "C:\App\connection.dat".
                var configPath = Path.Combine(_appRootDirectory, "connection.dat");
                var connectionStore = new DpapiConnectionStore(configPath);
                var settings = connectionStore.Load();

                // Without settings nothing can be built, so the service stops itself instead of
                // running idle.
                if (settings == null)
                {
                    Logger.Error("Bağlantı ayarları bulunamadı. Servis başlatılamıyor.");
                    Stop();
                    return;
                }

                // connection.dat'daki seçili firmaları say
                int selectedFirmCount = settings.FirmConfigs?.Count(f => f.IsSelected) ?? 0;
                // A null FirmConfigs counts as 0; zero firms only logs a warning and startup still
                // continues.
                if (selectedFirmCount == 0)
                {
                    Logger.Warn("Seçili firma yok. Sync işlemi firma olmadan çalışamaz.");
                }
                else
                {
                    Logger.Info("{Count} seçili firma bulundu.", selectedFirmCount);
                }

                // Servisleri oluştur
                var eLogoClient = new ELogoClient(
                    string.IsNullOrEmpty(settings.ELogoEndpoint)
                        ? "https://pb.elogo.com.tr/PostboxService.svc"
                        : settings.ELogoEndpoint);

                // Every repository and service below shares this one connection store rather than
                // reading the file again.
                var gibUserRepo = new GibUserRepository(connectionStore);
                var gibAliasRepo = new GibAliasRepository(connectionStore);
                var clCardRepo = new ClCardRepository(connectionStore);
                _syncLogRepo = new SyncLogRepository(connectionStore);
                var excludedTaxpayerRepo = new ExcludedTaxpayerRepository(connectionStore);
                var settingsRepo = new SettingsRepository(connectionStore);
                var parser = new GibListXmlParser();

                var syncService = new MukellefSyncService(
                    connectionStore, eLogoClient, gibUserRepo, gibAliasRepo,
                    clCardRepo, _syncLogRepo, excludedTaxpayerRepo, parser);

                var emailService = new SmtpEmailService(connectionStore);

                // The scheduler receives the sync and mail services plus the log and settings
                // repositories; the sync runs it triggers go through it.
                _scheduler = new SchedulerService(syncService, emailService, connectionStore, _syncLogRepo, settingsRepo);

                // Stale InProgress loglarını temizle
                await _syncLogRepo.CleanupStaleInProgressAsync();

                // Default of 6 hours; a value such as "12" gives 12, while "0", "-3", empty, null
                // or non-numeric text all keep 6.
                int intervalHours = 6;
                if (int.TryParse(settings.ServiceIntervalHours, out int h) && h > 0)
                {
                    intervalHours = h;
                }

                // Awaited after the stale-log cleanup above, so the cleanup has finished before
                // the scheduler starts.
                await _scheduler.StartAsync(intervalHours);

                // Auto-update zamanlayıcısını başlat
                _updateService = new LORRIRIA.MukellefKontrol.Infrastructure.Update.FtpUpdateService(connectionStore);
                // _updateService is assigned just above, so the timer handler never sees it null.
                StartUpdateCheckTimer();

                // Servis başlatma logu
                try
                {
                    // Written in its own try so a database failure here is only logged and does
                    // not reach the outer catch, which would stop the service; NextRunTime is read
                    // after StartAsync has set the schedule.
                    await _syncLogRepo.InsertAsync(new SyncLog
                    {
                        OperationType = Core.Enums.SyncOperationType.ServiceStarted,
                        Status = Core.Enums.SyncStatus.Completed,
                        StartedAt = DateTime.Now,
                        CompletedAt = DateTime.Now,
                        Details = $"Servis başlatıldı. Aralık: {intervalHours} saat. Seçili firma: {selectedFirmCount}. İlk sync: {_scheduler.NextRunTime:dd.MM.yyyy HH:mm}"
                    });
                }
                catch (Exception logEx)
                {
                    Logger.Warn(logEx, "Servis başlatma logu DB'ye yazılamadı.");
                }

                Logger.Info("Servis başlatıldı. Aralık: {Hours} saat", intervalHours);
            }
            catch (Exception ex)
            {
                // Any exception during initialization stops the service; parts already created
                // stay referenced and OnStop handles the nulls.
                Logger.Error(ex, "Servis başlatma hatası.");
                Stop();
            }
        }

        /// <summary>
        /// First tick at the next 02:00 local time: at 01:30 that is 30 minutes away, at 14:00 it
        /// is 02:00 tomorrow, 12 hours away.
        /// </summary>
        private void StartUpdateCheckTimer()
        {
            var now = DateTime.Now;
            var nextCheck = now.Date.AddHours(2);
            if (now >= nextCheck)
                nextCheck = nextCheck.AddDays(1);

            // Floor of one second so the timer never gets a zero or near-zero interval.
            var firstInterval = Math.Max(1000, (nextCheck - now).TotalMilliseconds);

            _updateCheckTimer = new System.Timers.Timer(firstInterval);
            // Async lambda: the timer does not wait for it, and CheckForUpdateAsync catches its
            // own exceptions so none escape here.
            _updateCheckTimer.Elapsed += async (s, e) =>
            {
                // After the first, off-schedule tick the period switches to 24 hours, keeping
                // later checks near 02:00.
                _updateCheckTimer.Interval = 86400000; // 24 saat
                await CheckForUpdateAsync();
            };
            // AutoReset keeps the timer firing at every interval instead of only once.
            _updateCheckTimer.AutoReset = true;
            _updateCheckTimer.Start();

            Logger.Info("Güncelleme kontrol zamanlayıcısı başlatıldı. Sonraki kontrol: {Time:dd.MM.yyyy HH:mm}", nextCheck);
        }

        /// <summary>
        /// Three outcomes are logged: no info from FTP (Failed), up to date (Completed), or an
        /// update attempt logged before and after applying; an exception logs its message as
        /// Failed.
        /// </summary>
        private async System.Threading.Tasks.Task CheckForUpdateAsync()
        {
            try
            {
                Logger.Info("Zamanlanmış güncelleme kontrolü başlatıldı...");

                var updateInfo = await _updateService.CheckForUpdateAsync();
                if (updateInfo == null)
                {
                    Logger.Warn("Güncelleme kontrolü: FTP'den bilgi alınamadı.");
                    await WriteUpdateLogAsync(Core.Enums.SyncStatus.Failed, "Güncelleme kontrolü: FTP'den bilgi alınamadı.");
                    return;
                }

                if (updateInfo.IsUpdateAvailable)
                {
                    Logger.Info("Yeni sürüm mevcut: {New} (mevcut: {Current}). Sessiz güncelleme başlatılıyor...",
                        updateInfo.NewVersion, updateInfo.CurrentVersion);
                    
                    await WriteUpdateLogAsync(Core.Enums.SyncStatus.Completed,
                        $"Yeni sürüm mevcut: {updateInfo.NewVersion} (mevcut: {updateInfo.CurrentVersion}). Güncelleme uygulanıyor...");
                    
                    // The update goes into the parent folder found at startup, the same root
                    // connection.dat is read from.
                    var applied = await _updateService.DownloadAndApplyUpdateSilentAsync(updateInfo, _appRootDirectory);
                    if (applied)
                    {
                        Logger.Info("Sessiz güncelleme başlatıldı. Servis yeniden başlatılacak.");
                        await WriteUpdateLogAsync(Core.Enums.SyncStatus.Completed,
                            $"Güncelleme {updateInfo.NewVersion} uygulandı. Servis yeniden başlatılıyor.");
                    }
                    else
                    {
                        Logger.Error("Sessiz güncelleme uygulanamadı.");
                        await WriteUpdateLogAsync(Core.Enums.SyncStatus.Failed,
                            $"Güncelleme {updateInfo.NewVersion} indirme/uygulama hatası.");
                    }
                }
                else
                {
                    var msg = $"Güncel sürüm kullanılıyor ({updateInfo.CurrentVersion}).";
                    Logger.Info(msg);
                    await WriteUpdateLogAsync(Core.Enums.SyncStatus.Completed, msg);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Güncelleme kontrol hatası.");
                await WriteUpdateLogAsync(Core.Enums.SyncStatus.Failed, $"Güncelleme kontrol hatası: {ex.Message}");
            }
        }

        /// <summary>
        /// Update events are stored under UpdateCheckCompleted. A failed write is only logged, never
        /// thrown.
        /// </summary>
        private async System.Threading.Tasks.Task WriteUpdateLogAsync(Core.Enums.SyncStatus status, string details)
        {
            try
            {
                await _syncLogRepo.InsertAsync(new SyncLog
                {
                    OperationType = Core.Enums.SyncOperationType.UpdateCheckCompleted,
                    Status = status,
                    StartedAt = DateTime.Now,
                    CompletedAt = DateTime.Now,
                    Details = details
                });
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Güncelleme kontrol logu DB'ye yazılamadı.");
            }
        }

        /// <summary>
        /// Order matters: the update timer stops before the scheduler so no update check starts
        /// while shutting down.
        /// </summary>
        protected override void OnStop()
        {
            Logger.Info("E-Devlet Kontrol servisi durduruluyor...");

            _updateCheckTimer?.Stop();
            _updateCheckTimer?.Dispose();

            // Blocks until the scheduler has stopped; skipped if initialization never created it.
            _scheduler?.StopAsync().Wait();

            try
            {
                // If the repository was never created the null-conditional skips both the insert
                // and the Wait; any write failure is swallowed so stopping always completes.
                _syncLogRepo?.InsertAsync(new SyncLog
                {
                    OperationType = Core.Enums.SyncOperationType.ServiceStopped,
                    Status = Core.Enums.SyncStatus.Completed,
                    StartedAt = DateTime.Now,
                    CompletedAt = DateTime.Now,
                    Details = "Servis durduruldu."
                }).Wait();
            }
            catch { }

            Logger.Info("Servis durduruldu.");
        }
    }
}
